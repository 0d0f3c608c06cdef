// Stand-in for the EWS Managed API: folders, ids, views, property sets and search filters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Root, MsgFolderRoot, Inbox, SentItems, DeletedItems, Drafts, RecoverableItemsRoot, ArchiveRoot, ArchiveMsgFolderRoot }

    public enum FolderTraversal { Shallow, Deep }

    public enum ItemTraversal { Shallow }

    public enum DeleteMode { HardDelete }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public sealed class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
        public string Address { get; private set; }
        public static implicit operator Mailbox(string smtpAddress) { return new Mailbox(smtpAddress); }
    }

    public abstract class ServiceId
    {
        public string UniqueId { get; protected set; }
        public override string ToString() { return UniqueId; }
    }

    /// <summary>A well-known folder of a mailbox (or of the impersonated user), or a folder of
    /// the store by its path.</summary>
    public sealed class FolderId : ServiceId
    {
        readonly WellKnownFolderName? m_name;
        readonly Mailbox m_mailbox;

        public FolderId(WellKnownFolderName folderName) { m_name = folderName; }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) { m_name = folderName; m_mailbox = mailbox; }
        /// <summary>
        /// Ids here are directory paths in the store, while EWS ids are opaque strings issued by
        /// the server.
        /// </summary>
        internal FolderId(string path) { UniqueId = path; }

        public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName); }

        internal string Resolve(ExchangeService service)
        {
            if (UniqueId != null)
            {
                if (!Directory.Exists(UniqueId)) throw new ServiceResponseException("The specified folder could not be found in the store.");
                return UniqueId;
            }
            return MailStore.WellKnownPath(m_mailbox != null ? m_mailbox.Address : service.ActingMailbox, m_name.Value);
        }
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
    }

    public abstract class PropertyDefinitionBase { }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition("DateTimeCreated");
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent");
        public static readonly PropertyDefinition InternetMessageHeaders = new PropertyDefinition("InternetMessageHeaders");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
    }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    /// <summary>The stand-in loads every property, so a property set only names them.</summary>
    public sealed class PropertySet : List<PropertyDefinitionBase>
    {
        public PropertySet() { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties) { }
    }

    public abstract class ViewBase
    {
        public PropertySet PropertySet { get; set; }
    }

    public sealed class FolderView : ViewBase
    {
        public FolderView(int pageSize) : this(pageSize, 0) { }
        public FolderView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    public sealed class ItemView : ViewBase
    {
        public ItemView(int pageSize) : this(pageSize, 0) { }
        public ItemView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public ItemTraversal Traversal { get; set; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Folder folder);
        internal abstract bool Matches(Item item);

        public sealed class IsEqualTo : SearchFilter
        {
            readonly PropertyDefinitionBase m_property;
            readonly object m_value;

            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                m_property = propertyDefinition;
                m_value = value;
            }

            internal override bool Matches(Folder folder)
            {
                // Only FolderSchema.DisplayName can match here, compared without regard to case.
                // EWS evaluates the filter on the server for other folder properties as well.
                return m_property == FolderSchema.DisplayName && string.Equals(folder.DisplayName, Convert.ToString(m_value), StringComparison.OrdinalIgnoreCase);
            }

            internal override bool Matches(Item item)
            {
                // Only extended properties are compared. A filter on a first-class property such
                // as ItemSchema.Subject never matches in this stub, unlike EWS.
                var ext = m_property as ExtendedPropertyDefinition;
                if (ext == null) return false;
                object value = item.GetExtendedValue(ext);
                var bytes = value as byte[];
                // A binary property is compared with its base64 text, as EWS sends it.
                if (bytes != null) return Convert.ToBase64String(bytes) == Convert.ToString(m_value);
                return value != null && string.Equals(value.ToString(), Convert.ToString(m_value), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(int total, IEnumerable<Folder> folders)
        {
            TotalCount = total;
            Folders = new Collection<Folder>(folders.ToList());
        }

        public int TotalCount { get; private set; }
        public Collection<Folder> Folders { get; private set; }
        public IEnumerator<Folder> GetEnumerator() { return Folders.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(int total, IEnumerable<TItem> items, bool moreAvailable)
        {
            TotalCount = total;
            Items = new Collection<TItem>(items.ToList());
            MoreAvailable = moreAvailable;
        }

        public int TotalCount { get; private set; }
        public Collection<TItem> Items { get; private set; }
        public bool MoreAvailable { get; private set; }
        public IEnumerator<TItem> GetEnumerator() { return Items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class Folder
    {
        readonly ExchangeService m_service;
        string m_path;

        public Folder(ExchangeService service) { m_service = service; }
        internal Folder(ExchangeService service, string path) { m_service = service; m_path = path; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            service.Request("GetFolder");
            return new Folder(service, new FolderId(name).Resolve(service));
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            service.Request("GetFolder");
            return new Folder(service, id.Resolve(service));
        }

        public FolderId Id { get { return m_path == null ? null : new FolderId(m_path); } }
        /// <summary>
        /// The display name is the last segment of the directory path, not a stored property as in
        /// EWS.
        /// </summary>
        public string DisplayName { get { return m_path == null ? null : Path.GetFileName(m_path.TrimEnd('/')); } }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            m_service.Request("FindItem");
            return m_service.FindItemsIn(Existing, null, view);
        }

        public void Delete(DeleteMode deleteMode)
        {
            m_service.Request("DeleteFolder");
            Directory.Delete(Existing, true);
            m_path = null;
        }

        string Existing
        {
            get
            {
                if (m_path == null) throw new InvalidOperationException("This operation can't be performed because this service object doesn't have an Id.");
                if (!Directory.Exists(m_path)) throw new ServiceResponseException("The specified folder could not be found in the store.");
                return m_path;
            }
        }
    }
}
