/*
 * Connects the host application to the PDF library's JavaScript engine. The factory gives the
 * engine an XFA host bound to the alert event, and a single CustomJSDoc that it creates on the
 * first request and reuses afterwards. CustomJSDoc overrides attachment import and export. When a
 * script gives no path, it asks the document to request one and blocks until the path event fires.
 * On export it writes the embedded file to the temp folder, asks the document to open it, and
 * blocks until the open event reports the outcome.
 */
using System;
using System.IO;
using TC = TallComponents.PDF;
using TCJsScript = TallComponents.PDF.JavaScript.Scripting;
using TCAnn = TallComponents.PDF.Annotations;
using Serilog;

namespace CaldaTra
{
    public class WelvitorJSFactory : TCJsScript.JavaScriptFactory
    {
        private readonly XfaDocument doc;
        private readonly AlertResultReceivedEvent alertResultReceivedEvent;
        private readonly AttachmentPathReceivedEvent attachmentPathReceivedEvent;
        private readonly OpenAttachmentEvent openAttachmentEvent;
        private CustomJSDoc jsDoc = null;

        public WelvitorJSFactory(XfaDocument doc, AlertResultReceivedEvent alertResultReceivedEvent,
            AttachmentPathReceivedEvent attachmentPathReceivedEvent, OpenAttachmentEvent openAttachmentEvent)
        {
            this.doc = doc;
            this.alertResultReceivedEvent = alertResultReceivedEvent;
            this.attachmentPathReceivedEvent = attachmentPathReceivedEvent;
            this.openAttachmentEvent = openAttachmentEvent;
        }

        protected override TC.JavaScript.Scripting.XFAHost CreateXFAHost()
            => new XfaDocument.CaldaTraHost(doc, alertResultReceivedEvent);

        protected override TC.JavaScript.Scripting.Doc CreateDoc(TC.Document document)
        {
            // Only the first document passed in is used; later calls return the cached jsDoc
            // whatever document they receive.
            if (jsDoc == null)
                jsDoc = new CustomJSDoc(document, doc, attachmentPathReceivedEvent, openAttachmentEvent);
            return jsDoc;
        }

    }

    public class CustomJSDoc : TCJsScript.Doc
    {
        private readonly XfaDocument doc;
        private readonly AttachmentPathReceivedEvent attachmentPathReceivedEvent;
        private readonly OpenAttachmentEvent openAttachmentEvent;

        protected internal CustomJSDoc(TC.Document document, XfaDocument doc,
            AttachmentPathReceivedEvent attachmentPathReceivedEvent, OpenAttachmentEvent openAttachmentEvent)
			: base(document)
		{
			this.doc = doc;
            this.attachmentPathReceivedEvent = attachmentPathReceivedEvent;
            this.openAttachmentEvent = openAttachmentEvent;
        }

        protected override Boolean ImportDataObject(string name, string path, string cryptFilter)
        {
            if (path == null)
            {
                // The wait has no timeout, so this thread stays blocked until PathReceived is
                // called.
                doc.RequestAttachmentPath();
                path = attachmentPathReceivedEvent.Wait();
                // Normalizes the path to forward slashes with no leading slash. Example:
                // "C:\Docs\a.pdf" becomes "C:/Docs/a.pdf", and the drive rule below turns it into
                // "/c/Docs/a.pdf".
                path = path.TrimStart('\\', '/').Replace('\\', '/');
                if (path.Length >= 2 && path[1] == ':')
                {//probably an absolute path on windows
                    string drive = path.Substring(0, 1).ToLower();
                    path = "/" + drive + path.Substring(2);
                }
            }
            // Failures are logged and reported to the script as false instead of being thrown.
            try
            {
                return base.ImportDataObject(name, path, cryptFilter);
            }
            catch (IOException ioException)
            {
                Log.Error(ioException, "File is currently opened: {Filename}", path);
            }
            catch (ArgumentException argException)
            {
                Log.Error(argException, "No file was selected.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Unexpected error. See stacktrace for details:");
            }
            return false;
        }

        protected override void ExportDataObject(TC.EmbeddedFile embeddedFile, bool allowAuthorization, int launchType)
        {
            if (embeddedFile == null)
            {
                Log.Error("ExportDataObject called with null embeddedFile.");
                return;
            }

            // Get file name without path (and handle possible null for safety)
            string fileName = Path.GetFileName(embeddedFile.FileName) ?? "embedded";
            string filePath = Path.Combine(Path.GetTempPath(), fileName);

            try
            {
                // FileShare.None stops other handles from opening the file until it is fully
                // written and closed.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    embeddedFile.Write(fileStream);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred.");
                // The viewer is not asked to open a file that could not be written.
                return;
            }

            doc.OpenAttachment(filePath, allowAuthorization, launchType);

            // This blocks until AttachmentOpened is called; the returned flag only chooses which
            // message is logged.
            if (openAttachmentEvent.Wait())
            {
                Log.Information("Attachment opened: {FilePath}", fileName);
            }
            else
            {
                Log.Warning("Attachment not opened: {FilePath}", fileName);
            }
        }
    }
}
