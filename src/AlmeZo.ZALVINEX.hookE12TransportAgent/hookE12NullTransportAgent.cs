/*
 * Implements the hook agent interface with members that do nothing: disposing releases nothing and
 * incoming mail is left untouched.
 */
using System;
using Microsoft.Exchange.Data.Transport;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent {
    /// <summary>
    /// NullObject for Hook transport agent
    /// </summary>
    public class hookE12NullTransportAgent : hookIE12TransportAgent {
        #region IDisposable Members
        public void Dispose() {
        }
        #endregion

        #region hookIE12TransportAgent Members
        /// <summary>
        /// None of the action, the item or the callback is read, so any of them may be null here.
        /// </summary>
        public void IncomingMail(
            hookE12IMailAction mailAction,
            hookE12IMailItem mailItem,
            AgentAsyncContext callback ) {
            return;
        }
        #endregion
    }
}
