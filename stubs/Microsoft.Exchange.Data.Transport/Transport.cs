// Stand-in for Exchange transport's agent API: mail items, envelopes and event sources. The
// host-side members (marked so) are what transport itself does around the agents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.Data.Common
{
    public class ExchangeDataException : Exception
    {
        public ExchangeDataException(string message) : base(message) { }
    }
}

namespace Microsoft.Exchange.Data.Transport
{
    using Microsoft.Exchange.Data.Common;

    public struct RoutingAddress
    {
        readonly string m_address;
        public RoutingAddress(string address) { m_address = address ?? ""; }
        /// <summary>
        /// Only an '@' after the first character is required here, whereas Exchange's
        /// RoutingAddress.IsValid checks the syntax of the whole address.
        /// </summary>
        public bool IsValid { get { return m_address != null && m_address.IndexOf('@') > 0; } }
        public override string ToString() { return m_address ?? ""; }
    }

    public enum DeliveryMethod { Unknown, Smtp, Mailbox, DeliveryAgent, Shadow }

    public class SmtpServer
    {
        public SmtpServer(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class AgentAsyncContext
    {
        /// <summary>
        /// Does nothing in this stub; in Exchange it tells transport that the agent's asynchronous
        /// work for the event is done, so processing of the message resumes.
        /// </summary>
        public void Complete() { }
    }

    public sealed class EnvelopeRecipient
    {
        /// <summary>The property transport sets on a recipient it expanded from a distribution
        /// group: the group's address.</summary>
        public const string ExpandedFromProperty = "Microsoft.Exchange.Transport.ExpandedFrom";

        internal EnvelopeRecipient(string address, DeliveryMethod method)
        {
            Address = new RoutingAddress(address);
            OutboundDeliveryMethod = method;
            Properties = new Dictionary<string, object>();
        }

        public RoutingAddress Address { get; private set; }
        public DeliveryMethod OutboundDeliveryMethod { get; private set; }
        public IDictionary<string, object> Properties { get; private set; }

        internal EnvelopeRecipient Copy()
        {
            var copy = new EnvelopeRecipient(Address.ToString(), OutboundDeliveryMethod);
            foreach (var p in Properties) copy.Properties[p.Key] = p.Value;
            return copy;
        }
    }

    public sealed class EnvelopeRecipientCollection : List<EnvelopeRecipient>
    {
        public void Add(RoutingAddress address) { Add(new EnvelopeRecipient(address.ToString(), DeliveryMethod.Mailbox)); }
    }

    public class MailItem
    {
        byte[] m_mime;

        /// <summary>Host side: a message as transport received it.</summary>
        public MailItem(byte[] mime, string from, IEnumerable<string> recipients)
        {
            m_mime = mime;
            FromAddress = new RoutingAddress(from);
            Recipients = new EnvelopeRecipientCollection();
            foreach (string r in recipients) Recipients.Add(new RoutingAddress(r));
            Properties = new Dictionary<string, object>();
        }

        public RoutingAddress FromAddress { get; set; }
        public EnvelopeRecipientCollection Recipients { get; private set; }
        public IDictionary<string, object> Properties { get; private set; }
        public long MimeStreamLength { get { return m_mime.Length; } }

        public Stream GetMimeReadStream() { return new MemoryStream(m_mime, false); }

        /// <summary>What is written replaces the message's MIME when the stream is closed.</summary>
        public Stream GetMimeWriteStream() { return new MimeWriteStream(this); }

        sealed class MimeWriteStream : MemoryStream
        {
            readonly MailItem m_item;
            public MimeWriteStream(MailItem item) { m_item = item; }
            protected override void Dispose(bool disposing)
            {
                if (disposing) m_item.m_mime = ToArray();
                base.Dispose(disposing);
            }
        }

        /// <summary>Host side: resolution expands a distribution group recipient into its
        /// members, each marked with the group it came from.</summary>
        public void ExpandGroup(string group, IEnumerable<string> members)
        {
            int at = Recipients.FindIndex(r => string.Equals(r.Address.ToString(), group, StringComparison.OrdinalIgnoreCase));
            if (at < 0) throw new ExchangeDataException("The group " + group + " is not a recipient.");
            Recipients.RemoveAt(at);
            foreach (string m in members)
            {
                var recipient = new EnvelopeRecipient(m, DeliveryMethod.Mailbox);
                recipient.Properties[EnvelopeRecipient.ExpandedFromProperty] = group;
                Recipients.Add(recipient);
            }
        }

        internal MailItem Copy(IEnumerable<EnvelopeRecipient> recipients)
        {
            var copy = new MailItem((byte[])m_mime.Clone(), FromAddress.ToString(), new string[0]);
            copy.Recipients.AddRange(recipients);
            foreach (var p in Properties) copy.Properties[p.Key] = p.Value;
            return copy;
        }
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem) { MailItem = mailItem; }
        public MailItem MailItem { get; private set; }
    }

    /// <summary>
    /// Fork: the given recipients stay on this message; all the others leave it now, for a copy
    /// made from this message as it stands when the event ends, which the host sends through the
    /// same events afterwards.
    /// </summary>
    public abstract class QueuedMessageEventSource
    {
        readonly MailItem m_item;
        readonly List<List<EnvelopeRecipient>> m_forks = new List<List<EnvelopeRecipient>>();

        protected QueuedMessageEventSource(MailItem mailItem) { m_item = mailItem; }

        public void Fork(IList<EnvelopeRecipient> recipients)
        {
            if (IsDeleted) throw new InvalidOperationException("The message has been deleted.");
            if (recipients == null || recipients.Count == 0 || recipients.Count >= m_item.Recipients.Count || recipients.Any(r => !m_item.Recipients.Contains(r)))
                throw new ExchangeDataException("A fork takes some, not all, of the message's recipients.");
            var others = m_item.Recipients.Where(r => !recipients.Contains(r)).ToList();
            foreach (var r in others) m_item.Recipients.Remove(r);
            m_forks.Add(others);
        }

        public void Delete() { IsDeleted = true; }

        /// <summary>Host side: whether an agent deleted the message.</summary>
        public bool IsDeleted { get; private set; }

        /// <summary>Host side: the event has ended; the forked copies, to send through the events.</summary>
        public IList<MailItem> CompleteForks()
        {
            var copies = m_forks.Select(f => m_item.Copy(f)).ToList();
            m_forks.Clear();
            return copies;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public sealed class SubmittedMessageEventSource : QueuedMessageEventSource { public SubmittedMessageEventSource(MailItem m) : base(m) { } }
    public sealed class ResolvedMessageEventSource : QueuedMessageEventSource { public ResolvedMessageEventSource(MailItem m) : base(m) { } }
    public sealed class RoutedMessageEventSource : QueuedMessageEventSource { public RoutedMessageEventSource(MailItem m) : base(m) { } }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void ResolvedMessageEventHandler(ResolvedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
        public virtual void Close() { }
    }

    public abstract class RoutingAgent
    {
        /// <summary>
        /// Exchange's RoutingAgent also offers OnCategorizedMessage, which this stub lacks.
        /// </summary>
        protected event SubmittedMessageEventHandler OnSubmittedMessage;
        protected event ResolvedMessageEventHandler OnResolvedMessage;
        protected event RoutedMessageEventHandler OnRoutedMessage;

        /// <summary>Host side: transport raises the agent's events.</summary>
        public void RaiseSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e) { var h = OnSubmittedMessage; if (h != null) h(source, e); }
        public void RaiseResolvedMessage(ResolvedMessageEventSource source, QueuedMessageEventArgs e) { var h = OnResolvedMessage; if (h != null) h(source, e); }
        public void RaiseRoutedMessage(RoutedMessageEventSource source, QueuedMessageEventArgs e) { var h = OnRoutedMessage; if (h != null) h(source, e); }

        /// <summary>Host side: whether the agent listens to any event.</summary>
        public bool HasHandlers { get { return OnSubmittedMessage != null || OnResolvedMessage != null || OnRoutedMessage != null; } }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText)
        {
            StatusCode = statusCode; EnhancedStatusCode = enhancedStatusCode; StatusText = statusText;
        }
        public string StatusCode { get; private set; }
        public string EnhancedStatusCode { get; private set; }
        public string[] StatusText { get; private set; }
        public override string ToString() { return StatusCode + " " + EnhancedStatusCode + " " + string.Join(" ", StatusText ?? new string[0]); }
    }

    public class EndOfDataEventArgs : EventArgs
    {
        public EndOfDataEventArgs(MailItem mailItem) { MailItem = mailItem; }
        public MailItem MailItem { get; private set; }
    }

    public abstract class ReceiveMessageEventSource
    {
        public void RejectMessage(SmtpResponse response) { Rejection = response; IsRejected = true; }

        /// <summary>Host side: whether an agent rejected the message, and how.</summary>
        public bool IsRejected { get; private set; }
        public SmtpResponse Rejection { get; private set; }
    }

    public sealed class EndOfDataEventSource : ReceiveMessageEventSource { }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
        public virtual void Close() { }
    }

    public abstract class SmtpReceiveAgent
    {
        /// <summary>
        /// Only the end-of-data event is here; Exchange's SMTP receive agent also has events for
        /// the connection and for each SMTP command.
        /// </summary>
        protected event EndOfDataEventHandler OnEndOfData;

        /// <summary>Host side: transport raises the agent's events.</summary>
        public void RaiseEndOfData(EndOfDataEventSource source, EndOfDataEventArgs e) { var h = OnEndOfData; if (h != null) h(source, e); }

        /// <summary>Host side: whether the agent listens to any event.</summary>
        public bool HasHandlers { get { return OnEndOfData != null; } }
    }
}
