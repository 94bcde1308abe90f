/*
 * Holds a document and its three wait events, so each Create call builds a new WelvitorJSFactory
 * bound to them. Script code can then raise alerts, request attachment paths and open attachments
 * through the same shared signals.
 */
using TC = TallComponents.PDF;
using TCFormsFields = TallComponents.PDF.Forms.Fields;
using TCJsScript = TallComponents.PDF.JavaScript.Scripting;

namespace CaldaTra
{
    public class JavaScriptFactoryProvider
    {
        XfaDocument doc;
        AlertResultReceivedEvent alertResultReceivedEvent;
        AttachmentPathReceivedEvent attachmentPathReceivedEvent;
        OpenAttachmentEvent openAttachmentEvent;

        public JavaScriptFactoryProvider(XfaDocument doc, AlertResultReceivedEvent alertResultReceivedEvent, AttachmentPathReceivedEvent attachmentPathReceivedEvent, OpenAttachmentEvent openAttachmentEvent)
        {
            this.doc = doc;
            this.alertResultReceivedEvent = alertResultReceivedEvent;
            this.attachmentPathReceivedEvent = attachmentPathReceivedEvent;
            this.openAttachmentEvent = openAttachmentEvent;
        }

        /// <summary>
        /// Each call returns a new factory, but every factory uses the same event objects held
        /// here.
        /// </summary>
        public TCJsScript.JavaScriptFactory Create()
        {
            return new WelvitorJSFactory(doc, alertResultReceivedEvent, attachmentPathReceivedEvent, openAttachmentEvent);
        }
    }
}
