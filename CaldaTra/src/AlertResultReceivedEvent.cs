/*
 * Passes an alert answer between threads: Wait blocks until ResultReceived parses the string into
 * an AlertResult and signals.
 */
using System;
using System.Threading;
using TC = TallComponents.PDF;
using TCFormsFields = TallComponents.PDF.Forms.Fields;
using TCJsScript = TallComponents.PDF.JavaScript.Scripting;

namespace CaldaTra
{
    public class AlertResultReceivedEvent
    {
        private AutoResetEvent resultReceived = new AutoResetEvent(false);

        private TCJsScript.AlertResult result;

        public TCJsScript.AlertResult Wait()
        {
            resultReceived.WaitOne();
            return result;
        }
        public bool ResultReceived(string receivedResult)
        {
            // This signals even when parsing fails, which releases the waiter with the default
            // AlertResult.
            bool res = Enum.TryParse(receivedResult, out result);
            resultReceived.Set();
            return res;
        }
    }
}
