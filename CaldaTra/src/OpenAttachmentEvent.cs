/*
 * Passes between threads whether an attachment was opened. Wait blocks until AttachmentOpened
 * stores the flag and signals an auto-reset event, then returns that flag.
 */
using System.Threading;
using TC = TallComponents.PDF;
using TCFormsFields = TallComponents.PDF.Forms.Fields;
using TCJsScript = TallComponents.PDF.JavaScript.Scripting;

namespace CaldaTra
{
    public class OpenAttachmentEvent
    {
        private AutoResetEvent attachmentOpened = new AutoResetEvent(false);
        private bool opened = false;

        public bool Wait()
        {
            attachmentOpened.WaitOne();
            return opened;
        }

        public bool AttachmentOpened(bool isOpen)
        {
            opened = isOpen;
            attachmentOpened.Set();
            return opened;
        }
    }
}
