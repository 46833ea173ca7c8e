/*
 * Counts calls to CheckStatus and writes each call to the console with the local time and the
 * running count.
 */
using System;
using System.Threading;

namespace TelleNo.Architecture.Web.Controllers
{
    internal class StatusChecker
    {
        private int invokeCount;

        public StatusChecker()
        {
            invokeCount = 0;
        }

        public void CheckStatus(Object stateInfo) 
        {
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            // {1,2} right-aligns the count in two characters, so 7 prints as " 7".
            Console.WriteLine("{0} Checking status {1,2}.",
                DateTime.Now.ToString("h:mm:ss.fff"),
                (++invokeCount).ToString());
        }
    }
}
