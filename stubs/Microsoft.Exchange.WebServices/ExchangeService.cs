// Stand-in for the EWS Managed API: the service object, its credentials, impersonation and
// tracing, and the folder and item searches, all done on the mail store (MailStore.cs). The Url
// must be set before an operation, but names no server: nothing goes over the network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }

    [Flags]
    public enum TraceFlags : long { None = 0, EwsRequest = 1, EwsResponse = 2, EwsResponseHttpHeaders = 4, AutodiscoverRequest = 8, AutodiscoverResponse = 16 }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public abstract class ExchangeCredentials { }

    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password, string domain)
        {
            Username = username; Password = password; Domain = domain;
        }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string Domain { get; private set; }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; private set; }
        public string Id { get; private set; }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message) : base(message) { }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    public class ServiceObjectPropertyException : ServiceLocalException
    {
        public ServiceObjectPropertyException(string message) : base(message) { }
    }

    public sealed class ExchangeService
    {
        public ExchangeService(ExchangeVersion version) { RequestedServerVersion = version; }

        public ExchangeVersion RequestedServerVersion { get; private set; }
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }

        /// <summary>Checks that a request can be made, and traces it.</summary>
        internal void Request(string operation)
        {
            if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
            if (TraceEnabled && TraceListener != null && (TraceFlags & TraceFlags.EwsRequest) != 0)
                TraceListener.Trace("EwsRequest", "<" + operation + " Url=\"" + Url + "\" Mailbox=\"" + (ImpersonatedUserId == null ? "" : ImpersonatedUserId.Id) + "\" />");
        }

        internal void Response(string operation, string result)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & TraceFlags.EwsResponse) != 0)
                TraceListener.Trace("EwsResponse", "<" + operation + "Response ResponseClass=\"Success\">" + result + "</" + operation + "Response>");
        }

        /// <summary>The mailbox acted on: the impersonated user's SMTP address.</summary>
        internal string ActingMailbox
        {
            get
            {
                // Unlike EWS, which falls back to the mailbox of the signed-in account, this stub
                // throws when no impersonated user is set. Credentials are never read here.
                if (ImpersonatedUserId == null) throw new ServiceResponseException("No mailbox is given: set ImpersonatedUserId.");
                string address = MailStore.Resolve(ImpersonatedUserId.Id);
                if (address == null) throw new ServiceResponseException("The impersonation principal name is invalid: " + ImpersonatedUserId.Id);
                return address;
            }
        }

        /// <summary>
        /// EWS queries the Autodiscover service over the network. This stub only checks that the
        /// address has a mailbox in the local store, then points Url at the local host's EWS path.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress)
        {
            if (!MailStore.MailboxExists(emailAddress))
                throw new ServiceRequestException("The Autodiscover service couldn't be located for " + emailAddress + ".");
            Url = new Uri("https://" + System.Net.Dns.GetHostName() + "/EWS/Exchange.asmx");
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return FindFolders(parentFolderId, null, view);
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            Request("FindFolder");
            string parent = parentFolderId.Resolve(this);
            var option = view.Traversal == FolderTraversal.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var all = Directory.GetDirectories(parent, "*", option).OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new Folder(this, d)).Where(f => searchFilter == null || searchFilter.Matches(f)).ToList();
            var result = new FindFoldersResults(all.Count, all.Skip(view.Offset).Take(view.PageSize));
            Response("FindFolder", result.Folders.Count + " folders");
            return result;
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ViewBase view)
        {
            return FindItems(parentFolderId, null, view);
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ViewBase view)
        {
            Request("FindItem");
            return FindItemsIn(parentFolderId.Resolve(this), searchFilter, (ItemView)view);
        }

        internal FindItemsResults<Item> FindItemsIn(string folder, SearchFilter searchFilter, ItemView view)
        {
            var all = Directory.GetFiles(folder, "*.eml").OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f, StringComparer.Ordinal)
                .Select(f => (Item)EmailMessage.Load(this, f)).Where(i => searchFilter == null || searchFilter.Matches(i)).ToList();
            var page = all.Skip(view.Offset).Take(view.PageSize).ToList();
            var result = new FindItemsResults<Item>(all.Count, page, view.Offset + page.Count < all.Count);
            Response("FindItem", page.Count + " items");
            return result;
        }

        /// <summary>
        /// The property set is ignored and each item is reread in full from its file, whereas EWS
        /// fetches only the requested properties.
        /// </summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            Request("GetItem");
            foreach (Item item in items) item.Reload();
        }
    }
}
