/*
 * Creates the SMTP receive agents, and each one wraps the single transport agent built when this
 * factory is constructed. Setup matches the routing factory: it starts the scan configuration,
 * creates the agent and falls back to hookE12NullTransportAgent on any exception. Close has no
 * exception handling here, so a disposal failure propagates to the caller.
 */
using System;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    public class hookE12SmtpReceiveAgentFactory : SmtpReceiveAgentFactory
    {
        private hookIE12TransportAgent m_TransportAgent;

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new hookE12SmtpReceiveAgent(this.m_TransportAgent);
        }

        public hookE12SmtpReceiveAgentFactory() : base()
        {
            // Entry and exit logging sit outside the try, so the exit is logged on both the normal
            // and the fallback path.
            utilDebug.LogFuncCallIn(
                "hookE12SmtpReceiveAgentFactory::hookE12SmtpReceiveAgentFactory()",
                "hookE12SmtpReceiveAgentFactory::hookE12SmtpReceiveAgentFactory()");
            try
            {
                utilE12TransportScanConfig.Instance.Startup();
                m_TransportAgent = new hookE12TransportAgent();
            }
            catch (Exception)
            {
                m_TransportAgent = new hookE12NullTransportAgent();
                utilDebug.LogOpFail("hookE12RoutingAgentFactory::CreateAgent()", "Cannot create hookE12TransportAgent object, agent disabled");
            }

            utilDebug.LogFuncCallOut(
                "hookE12SmtpReceiveAgentFactory::hookE12SmtpReceiveAgentFactory()",
                "hookE12SmtpReceiveAgentFactory::hookE12SmtpReceiveAgentFactory()");
        }

        public override void Close()
        {
            utilDebug.LogFuncCallIn("hookE12SmtpReceiveAgentFactory::Close()", "hookE12SmtpReceiveAgentFactory::Close()");
            // If this Dispose throws, the configuration is not disposed and the exit log is
            // skipped.
            m_TransportAgent.Dispose();
            utilE12TransportScanConfig.Instance.Dispose();
            utilDebug.LogFuncCallOut("hookE12SmtpReceiveAgentFactory::Close()", "hookE12SmtpReceiveAgentFactory::Close()");
        }
    }
}
