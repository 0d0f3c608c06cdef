using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    /// <summary>
    /// SMTP receive agent: at end of data the mail goes through the shared scanning agent, and is
    /// rejected when the agent deletes it. With the null agent it subscribes to nothing.
    /// </summary>
    public class hookE12SmtpReceiveAgent : SmtpReceiveAgent
    {
        private hookIE12TransportAgent m_ITransportAgent;

        public hookE12SmtpReceiveAgent(hookIE12TransportAgent ITransportAgent)
        {
            m_ITransportAgent = ITransportAgent;
            if (m_ITransportAgent.GetType() != typeof(hookE12NullTransportAgent))
            {
                OnEndOfData += new EndOfDataEventHandler(EndOfDataEventHandler);
            }
        }

        public void EndOfDataEventHandler(ReceiveMessageEventSource src, EndOfDataEventArgs args)
        {
            utilDebug.LogFuncCallIn("hookE12SmtpReceiveAgent::EndOfDataEventHandler()", "hookE12SmtpReceiveAgent::EndOfDataEventHandler()");
            try
            {
                m_ITransportAgent.IncomingMail(new hookE12MailActionSmtpReceiveAgent(src), new hookE12MailItem(args.MailItem), null);
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12SmtpReceiveAgent::EndOfDataEventHandler()");
            }
            utilDebug.LogFuncCallOut("hookE12SmtpReceiveAgent::EndOfDataEventHandler()", "hookE12SmtpReceiveAgent::EndOfDataEventHandler()");
        }
    }
}
