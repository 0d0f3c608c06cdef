/*
 * Creates the routing agents that Exchange transport asks for, and every agent wraps the one
 * transport agent this factory builds. The constructor starts the scan configuration singleton and
 * then creates that agent. If either step throws, it uses a hookE12NullTransportAgent instead.
 * Close disposes the shared agent before the configuration.
 */
using System;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    public class hookE12RoutingAgentFactory : RoutingAgentFactory
    {
        /// <summary>
        /// Both constructor paths assign this, so it is set before CreateAgent or Close can run.
        /// </summary>
        private hookIE12TransportAgent m_TransportAgent;

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // Every agent returned here wraps the same m_TransportAgent, so all of them share its
            // state.
            return new hookE12RoutingAgent(this.m_TransportAgent);
        }

        public hookE12RoutingAgentFactory()
            : base()
        {
            try
            {
                utilDebug.LogFuncCallIn("hookE12RoutingAgentFactory::hookE12RoutingAgentFactory()",
                    "hookE12RoutingAgentFactory::hookE12RoutingAgentFactory()");

                // If Startup throws, the agent is never constructed and the catch installs the
                // null agent.
                utilE12TransportScanConfig.Instance.Startup();
                m_TransportAgent = new hookE12TransportAgent();
                utilDebug.LogFuncCallOut("hookE12RoutingAgentFactory::hookE12RoutingAgentFactory()",
                    "hookE12RoutingAgentFactory::hookE12RoutingAgentFactory()");
            }
            catch (Exception)
            {
                m_TransportAgent = new hookE12NullTransportAgent();
                utilDebug.LogOpFail("hookE12RoutingAgentFactory::CreateAgent()",
                    "Cannot create hookE12TransportAgent object, agent disabled");
            }
        }

        public override void Close()
        {
            try
            {
                utilDebug.LogFuncCallIn("hookE12RoutingAgentFactory::Close()", "hookE12RoutingAgentFactory::Close()");
                // If disposing the agent throws, the configuration is not disposed; the exception
                // is logged and not rethrown.
                m_TransportAgent.Dispose();
                utilE12TransportScanConfig.Instance.Dispose();
                utilDebug.LogFuncCallOut("hookE12RoutingAgentFactory::Close()", "hookE12RoutingAgentFactory::Close()");
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "hookE12RoutingAgentFactory::Close()");
            }
            
        }
    }
}
