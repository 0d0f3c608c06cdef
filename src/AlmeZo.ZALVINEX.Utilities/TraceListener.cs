/*
 * Passes each EWS trace type and message to the utilDebug log.
 */
using Microsoft.Exchange.WebServices.Data;

namespace AlmeZo.ZALVINEX.Utilities
{
    internal class TraceListener : ITraceListener
    {
        public TraceListener()
        {
        }

        public void Trace(string traceType, string traceMessage)
        {
            utilDebug.LogMsg("traceType=" + traceType + "\t traceMessage" + traceMessage, "NotificationEWS.cs");
        }
    }
}
