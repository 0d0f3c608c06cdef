using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    /// <summary>
    /// What the scanning agent does to a mail, through the event that brought it.
    /// </summary>
    public interface hookE12IMailAction
    {
        void DeleteMail();
    }

    /// <summary>At resolve time an infected mail is deleted from transport.</summary>
    public class hookE12MailActionRoutingAgent : hookE12IMailAction
    {
        private ResolvedMessageEventSource m_Source;

        public hookE12MailActionRoutingAgent(ResolvedMessageEventSource source)
        {
            m_Source = source;
        }

        public void DeleteMail()
        {
            m_Source.Delete();
        }
    }

    /// <summary>At end of data an infected mail, or an over-size one whose action is delete, is
    /// rejected to the sending server.</summary>
    public class hookE12MailActionSmtpReceiveAgent : hookE12IMailAction
    {
        private ReceiveMessageEventSource m_Source;

        public hookE12MailActionSmtpReceiveAgent(ReceiveMessageEventSource source)
        {
            m_Source = source;
        }

        public void DeleteMail()
        {
            m_Source.RejectMessage(new SmtpResponse("550", "5.7.1", "Message rejected by the mail scanning agent"));
        }
    }
}
