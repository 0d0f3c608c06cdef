// Stand-in for the EWS Managed API: items and messages, addresses, bodies, attachments and
// extended properties. A stored item is read from its .eml file; a message being composed is
// written out as MIME when it is sent, and a copy lands in the Inbox of each recipient that has
// a mailbox.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType { Binary, String }

    public enum DefaultExtendedPropertySet { InternetHeaders }

    public enum BodyType { HTML, Text }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) { Tag = tag; MapiType = mapiType; }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
        {
            PropertySet = propertySet; Name = name; MapiType = mapiType;
        }

        public int? Tag { get; private set; }
        public string Name { get; private set; }
        public DefaultExtendedPropertySet? PropertySet { get; private set; }
        public MapiPropertyType MapiType { get; private set; }

        internal bool SameAs(ExtendedPropertyDefinition other)
        {
            return Tag == other.Tag && PropertySet == other.PropertySet && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition definition, object value) { PropertyDefinition = definition; Value = value; }
        public ExtendedPropertyDefinition PropertyDefinition { get; private set; }
        public object Value { get; internal set; }
    }

    public sealed class ExtendedPropertyCollection : Collection<ExtendedProperty> { }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress) { Address = smtpAddress; }
        public EmailAddress(string name, string smtpAddress) { Name = name; Address = smtpAddress; }
        public string Name { get; set; }
        public string Address { get; set; }
        public static implicit operator EmailAddress(string smtpAddress) { return new EmailAddress(smtpAddress); }
        public override string ToString() { return string.IsNullOrEmpty(Name) ? Address : Name + " <" + Address + ">"; }
    }

    public sealed class EmailAddressCollection : Collection<EmailAddress>
    {
        public EmailAddress Add(string smtpAddress)
        {
            var address = new EmailAddress(smtpAddress);
            Add(address);
            return address;
        }
    }

    public sealed class MessageBody
    {
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
        public override string ToString() { return Text; }
    }

    public sealed class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public abstract class Attachment
    {
        public string Name { get; set; }
        public string ContentId { get; set; }
        public string ContentLocation { get; set; }
        public string ContentType { get; set; }
        internal abstract byte[] Bytes { get; }
    }

    public sealed class FileAttachment : Attachment
    {
        internal FileAttachment(string name, string fileName) { Name = name; FileName = fileName; }
        public string FileName { get; private set; }
        internal override byte[] Bytes { get { return File.ReadAllBytes(FileName); } }
    }

    public sealed class ItemAttachment<TItem> : Attachment where TItem : Item
    {
        internal ItemAttachment(TItem item) { Item = item; ContentType = "message/rfc822"; }
        public TItem Item { get; private set; }
        /// <summary>
        /// Only the attached item's MimeContent is carried. Its Subject, Body and other properties
        /// are not turned into MIME, so an item with no MimeContent goes out as an empty message;
        /// EWS builds the attachment from the item's properties.
        /// </summary>
        internal override byte[] Bytes { get { return Item.MimeContent == null ? new byte[0] : Item.MimeContent.Content; } }
    }

    public sealed class AttachmentCollection : Collection<Attachment>
    {
        public FileAttachment AddFileAttachment(string fileName) { return AddFileAttachment(Path.GetFileName(fileName), fileName); }

        public FileAttachment AddFileAttachment(string name, string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("The attachment file does not exist.", fileName);
            var attachment = new FileAttachment(name, fileName);
            Add(attachment);
            return attachment;
        }

        public ItemAttachment<TItem> AddItemAttachment<TItem>() where TItem : Item
        {
            var attachment = new ItemAttachment<TItem>((TItem)Activator.CreateInstance(typeof(TItem), true));
            Add(attachment);
            return attachment;
        }
    }

    public class Item
    {
        internal ExchangeService m_service;
        internal string m_file;
        readonly ExtendedPropertyCollection m_extended = new ExtendedPropertyCollection();

        internal Item() { }
        internal Item(ExchangeService service) { m_service = service; }

        public ItemId Id { get { return m_file == null ? null : new ItemId(Path.GetFileNameWithoutExtension(m_file)); } }
        public string Subject { get; set; }
        public string DisplayTo { get; internal set; }
        public string ItemClass { get; set; }
        public DateTime DateTimeReceived { get; internal set; }
        public DateTime DateTimeSent { get; internal set; }
        public DateTime DateTimeCreated { get; internal set; }
        public MessageBody Body { get; set; }
        public MimeContent MimeContent { get; set; }
        public ExtendedPropertyCollection ExtendedProperties { get { return m_extended; } }

        public static Item Bind(ExchangeService service, ItemId id)
        {
            service.Request("GetItem");
            string file = MailStore.FindItemFile(id.UniqueId);
            if (file == null) throw new ServiceResponseException("The specified object was not found in the store.");
            return EmailMessage.Load(service, file);
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition definition, object value)
        {
            var existing = m_extended.FirstOrDefault(p => p.PropertyDefinition.SameAs(definition));
            if (existing != null) existing.Value = value;
            else m_extended.Add(new ExtendedProperty(definition, value));
        }

        internal object GetExtendedValue(ExtendedPropertyDefinition definition)
        {
            var p = m_extended.FirstOrDefault(e => e.PropertyDefinition.SameAs(definition));
            return p == null ? null : p.Value;
        }

        /// <summary>EWS refuses to update an item that was never saved.</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            if (m_file == null) throw new InvalidOperationException("This operation can't be performed because this service object doesn't have an Id.");
            m_service.Request("UpdateItem");
            // Only ItemClass is written back, and the conflict mode is ignored. Changes to
            // Subject, Body or extended properties are not persisted, whereas EWS saves every
            // changed property.
            var props = MailStore.ReadProps(m_file);
            props["ItemClass"] = ItemClass;
            MailStore.WriteProps(m_file, props);
        }

        public void Delete(DeleteMode deleteMode)
        {
            if (m_file == null) throw new InvalidOperationException("This operation can't be performed because this service object doesn't have an Id.");
            m_service.Request("DeleteItem");
            if (!File.Exists(m_file)) throw new ServiceResponseException("The specified object was not found in the store.");
            File.Delete(m_file);
            File.Delete(Path.ChangeExtension(m_file, ".props"));
        }

        internal void Reload()
        {
            if (m_file == null) return;
            byte[] mime = File.ReadAllBytes(m_file);
            var message = MimeMessage.Parse(mime);
            var props = MailStore.ReadProps(m_file);
            object value;
            MimeContent = new MimeContent("UTF-8", mime);
            Subject = message.Header("Subject") ?? "";
            var to = MimeMessage.ParseAddressList(message.Header("To"));
            DisplayTo = string.Join("; ", to.Select(a => string.IsNullOrEmpty(a.Name) ? a.Address : a.Name));
            ItemClass = props.TryGetValue("ItemClass", out value) ? (string)value : "IPM.Note";
            DateTime sent;
            DateTimeSent = DateTime.TryParse(message.Header("Date"), out sent) ? sent : File.GetLastWriteTime(m_file);
            DateTimeReceived = props.TryGetValue("DateTimeReceived", out value) ? DateTime.Parse((string)value, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime() : File.GetLastWriteTime(m_file);
            DateTimeCreated = DateTimeReceived;
            // The body is always plain text taken from the MIME text part, while EWS returns it in
            // its stored format, which may be HTML. DateTimeCreated simply copies the received
            // time.
            Body = new MessageBody(BodyType.Text, message.TextBody);
            var from = MimeMessage.ParseAddress(message.Header("From"));
            // Only these tagged properties and the internet headers are filled in, and all of them
            // regardless of any property set. EWS returns only the extended properties that were
            // requested.
            m_extended.Clear();
            m_extended.Add(new ExtendedProperty(new ExtendedPropertyDefinition(0x300B, MapiPropertyType.Binary), MailStore.SearchKey(mime)));
            m_extended.Add(new ExtendedProperty(new ExtendedPropertyDefinition(0x1000, MapiPropertyType.String), message.TextBody));
            m_extended.Add(new ExtendedProperty(new ExtendedPropertyDefinition(0x0C1A, MapiPropertyType.String), string.IsNullOrEmpty(from.Name) ? from.Address : from.Name));
            m_extended.Add(new ExtendedProperty(new ExtendedPropertyDefinition(0x0C1F, MapiPropertyType.String), from.Address));
            foreach (var h in message.Headers)
                m_extended.Add(new ExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, h.Key, MapiPropertyType.String), MimeMessage.DecodeWords(h.Value)));
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage() { ToRecipients = new EmailAddressCollection(); CcRecipients = new EmailAddressCollection(); BccRecipients = new EmailAddressCollection(); Attachments = new AttachmentCollection(); }

        public EmailMessage(ExchangeService service) : this() { m_service = service; ItemClass = "IPM.Note"; }

        public EmailAddress From { get; set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddressCollection BccRecipients { get; private set; }
        public AttachmentCollection Attachments { get; private set; }

        internal static EmailMessage Load(ExchangeService service, string file)
        {
            var message = new EmailMessage(service) { m_file = file };
            message.Reload();
            var mime = MimeMessage.Parse(message.MimeContent.Content);
            message.From = MimeMessage.ParseAddress(mime.Header("From"));
            foreach (var a in MimeMessage.ParseAddressList(mime.Header("To"))) message.ToRecipients.Add(a);
            foreach (var a in MimeMessage.ParseAddressList(mime.Header("Cc"))) message.CcRecipients.Add(a);
            return message;
        }

        /// <summary>Sends as the impersonated user: a MIME copy goes into the Inbox of each
        /// recipient that has a mailbox.</summary>
        public void Send()
        {
            m_service.Request("CreateItem");
            string sender = m_service.ActingMailbox;
            var recipients = ToRecipients.Concat(CcRecipients).Concat(BccRecipients)
                .Select(r => MailStore.Resolve(r.Address)).Where(r => r != null).Distinct().ToList();
            // Recipients with no mailbox in the store are dropped silently, and the send fails
            // only when none is left. EWS would pass external addresses on for delivery.
            if (recipients.Count == 0) throw new ServiceResponseException("At least one recipient isn't valid: no recipient has a mailbox.");
            byte[] mime = Encoding.UTF8.GetBytes(ToMime(sender));
            foreach (string r in recipients)
                MailStore.Deliver(MailStore.WellKnownPath(r, WellKnownFolderName.Inbox), mime, ItemClass);
            m_service.Response("CreateItem", recipients.Count + " recipients");
        }

        string ToMime(string sender)
        {
            var sb = new StringBuilder();
            string boundary = "----=_Part_" + MailStore.NewId();
            EmailAddress from = From ?? new EmailAddress(sender);
            sb.Append("From: ").Append(new EmailAddress(from.Name, from.Address.IndexOf('@') < 0 ? sender : from.Address)).Append("\r\n");
            if (ToRecipients.Count > 0) sb.Append("To: ").Append(string.Join(", ", ToRecipients)).Append("\r\n");
            if (CcRecipients.Count > 0) sb.Append("Cc: ").Append(string.Join(", ", CcRecipients)).Append("\r\n");
            sb.Append("Subject: ").Append(MimeMessage.EncodeWord(Subject ?? "")).Append("\r\n");
            sb.Append("Date: ").Append(DateTime.Now.ToString("r")).Append("\r\n");
            sb.Append("Message-ID: <").Append(MailStore.NewId()).Append("@").Append(sender.Split('@').Last()).Append(">\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            foreach (var p in ExtendedProperties.Where(e => e.PropertyDefinition.PropertySet == DefaultExtendedPropertySet.InternetHeaders))
                sb.Append(p.PropertyDefinition.Name).Append(": ").Append(MimeMessage.EncodeWord(Convert.ToString(p.Value))).Append("\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
            MessageBody body = Body ?? new MessageBody(BodyType.Text, "");
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append("Content-Type: ").Append(body.BodyType == BodyType.HTML ? "text/html" : "text/plain").Append("; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n").Append(MimeMessage.Base64Lines(Encoding.UTF8.GetBytes(body.Text ?? "")));
            foreach (Attachment a in Attachments)
            {
                sb.Append("--").Append(boundary).Append("\r\n");
                if (a.ContentType == "message/rfc822")
                {
                    sb.Append("Content-Type: message/rfc822\r\nContent-Disposition: attachment; filename=\"").Append(a.Name).Append("\"\r\n\r\n");
                    sb.Append(Encoding.UTF8.GetString(a.Bytes).TrimEnd('\r', '\n')).Append("\r\n");
                    continue;
                }
                // A file attachment's ContentType is ignored and its type is guessed from the
                // name's extension, so report.pdf goes out as application/octet-stream. EWS keeps
                // the ContentType the caller sets.
                string ext = Path.GetExtension(a.Name ?? "").TrimStart('.').ToLowerInvariant();
                string type = ext == "gif" || ext == "png" || ext == "bmp" ? "image/" + ext : ext == "jpg" || ext == "jpeg" ? "image/jpeg" : "application/octet-stream";
                sb.Append("Content-Type: ").Append(type).Append("; name=\"").Append(a.Name).Append("\"\r\n");
                sb.Append(a.ContentId != null ? "Content-Disposition: inline" : "Content-Disposition: attachment").Append("; filename=\"").Append(a.Name).Append("\"\r\n");
                if (a.ContentId != null) sb.Append("Content-ID: <").Append(a.ContentId).Append(">\r\n");
                if (a.ContentLocation != null) sb.Append("Content-Location: ").Append(a.ContentLocation).Append("\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n\r\n").Append(MimeMessage.Base64Lines(a.Bytes));
            }
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }
    }
}
