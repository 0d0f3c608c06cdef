/*
 * Declares the hook agent contract: a disposable object that takes incoming mail along with a mail
 * action and an async callback context.
 */
using System;
using Microsoft.Exchange.Data.Transport;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent {
    /// <summary>
    /// General interface for hook agent.
    /// </summary>
    public interface hookIE12TransportAgent : IDisposable {
        void IncomingMail(
            hookE12IMailAction mailAction,
            hookE12IMailItem mailItem,
            AgentAsyncContext callback );
    }
}
