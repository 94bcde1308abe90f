/*
 * Passes a chosen attachment path between threads. Wait blocks on an auto-reset signal until
 * PathReceived stores the path and signals, which releases one waiter.
 */
using System.Threading;
using TC = TallComponents.PDF;
using TCFormsFields = TallComponents.PDF.Forms.Fields;
using TCJsScript = TallComponents.PDF.JavaScript.Scripting;

namespace CaldaTra
{
    public class AttachmentPathReceivedEvent
    {
        private AutoResetEvent pathReceived = new AutoResetEvent(false);
        private string path;

        public string Wait()
        {
            pathReceived.WaitOne();
            return path;
        }

        public bool PathReceived(string receivedPath)
        {
            path = receivedPath;
            pathReceived.Set();
            return true;
        }
    }
}
