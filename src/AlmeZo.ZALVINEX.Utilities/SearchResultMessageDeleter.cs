/*
 * Deletes, by hard delete, the Exchange items in one folder whose binary search key matches a
 * given value, using Exchange Web Services. Init resolves the mailbox name to a primary SMTP
 * address through the Get-Mailbox cmdlet, creates the service for the given URL, impersonates that
 * address and stores the names that mark the primary and archive mailboxes; Delete depends on all
 * of that state. Delete turns the hex key into Base64, walks the separated path down from a
 * well-known root folder by display names, then searches and deletes matches page by page.
 * PowerShellLiteral quotes the mailbox name when it is placed in cmdlet text.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

namespace AlmeZo.ZALVINEX.Utilities
{
    // import type library for C++ codes
    [ComVisible(true), Guid("12B38E93-D85A-407f-BBBC-BC9786F293E1")]
    public class SearchResultMessageDeleter : ISearchResultMessageDeleter
    {
        /// <summary>
        /// Returns true only when the SMTP address was found and impersonation was set. The mailbox
        /// names, the certificate callback and m_service are already assigned before that lookup,
        /// so they stay set even when Init returns false.
        /// </summary>
        public bool Init(string uri, string mailboxName, string primaryMailbox, string archiveMailbox)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::Init", "SearchDestroy.cs");
            utilDebug.LogMsg("uri: " + uri, "SearchDestroy.cs");
            utilDebug.LogMsg("mailboxName: " + mailboxName, "SearchDestroy.cs");

            STR_PRIMARY_MAILBOX = primaryMailbox;
            STR_ARCHIVE_MAILBOX = archiveMailbox;

            bool bSuccess = false;
            try
            {
                // The callback goes into a static ServicePointManager property, so it governs
                // certificate checks for every HTTPS connection the process makes through that
                // API, not only this service.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
                
                m_service = new ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010_SP1);
                m_service.Url = (new Uri(uri));

                string primarySmtpAddress = "";
                // Impersonation uses the resolved SMTP address rather than the name passed in,
                // because that name is only given to Get-Mailbox as an identity.
                if (GetPrimarySmtpAddress(mailboxName, out primarySmtpAddress))
                {
                    m_service.ImpersonatedUserId = (new ImpersonatedUserId(ConnectingIdType.SmtpAddress, primarySmtpAddress));
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }

            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::Init result = " + bSuccess, "SearchDestroy.cs");
            return bSuccess;
        }


		/// <summary>
		/// Accepts the server certificate only when there are no policy errors; every other branch
		/// logs a cause and returns false, so the branches differ only in their log text. Chain
		/// errors are checked first, so a certificate with both chain and name errors is logged as
		/// a chain failure.
		/// </summary>
		static bool CertificateValidationCallBack(
			object sender,
			X509Certificate certificate,
			X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// If the certificate is a valid, signed certificate, return true.
			if ( sslPolicyErrors == System.Net.Security.SslPolicyErrors.None )
			{
                utilDebug.LogMsg("Server certificate success, normal SSL certificates", "SearchResultMessageDeleter::CertificateValidationCallBack()");
				return true;
			}

			// If there are errors in the certificate chain, look at each error to determine the cause.
			if ( (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0 )
			{
				if ( chain != null && chain.ChainStatus != null )
				{
					foreach ( X509ChainStatus status in chain.ChainStatus )
					{
						// Skipping this status lets the other chain statuses decide which message
						// is logged; the certificate is refused either way.
						if ( (certificate.Subject == certificate.Issuer) &&  (status.Status == X509ChainStatusFlags.UntrustedRoot) )
						{
							// A self-signed certificate with an untrusted root is refused below.
							continue;
						}
						else
						{
							if ( status.Status != X509ChainStatusFlags.NoError )
							{
								// If there are any other errors in the certificate chain, the certificate is invalid,
								// so the method returns false.
                                utilDebug.LogOpFail("Server certificate failed, certificate failed", "SearchResultMessageDeleter::CertificateValidationCallBack()");
								return false;
							}
						}
					}
				}

                // When processing reaches this line, the only errors in the certificate chain are untrusted root errors for self-signed certificates. 
				// A self-signed certificate is not trusted, so the method returns false.
                utilDebug.LogOpFail("Server certificate failed, self-signed certificates", "SearchResultMessageDeleter::CertificateValidationCallBack()");
				return false;
			}

			if ( (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0 )
            {
                utilDebug.LogOpFail("Server certificate failed, Mismatched Error", "SearchResultMessageDeleter::CertificateValidationCallBack()");
				return false;
			}

			if ( (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != 0 )
			{
                utilDebug.LogOpFail("Server certificate failed, Not Available Error", "SearchResultMessageDeleter::CertificateValidationCallBack()");
				return false;
			}
           
			// In all other cases, return false.
            utilDebug.LogOpFail("Server certificate failed, unknown error", "SearchResultMessageDeleter::CertificateValidationCallBack()");
			return false;
		}

        /// <summary>
        /// Chooses the starting folder from the first path element. The primary mailbox name
        /// selects Root when the second element is Recoverable Items and MsgFolderRoot otherwise;
        /// the archive name selects ArchiveRoot or ArchiveMsgFolderRoot in the same way. Matching
        /// is exact and case-sensitive, and an empty array returns false with rootFolderId left
        /// untouched.
        /// </summary>
        private bool BindRootFolder(string[] pathFolders, ref FolderId rootFolderId )
        {
            if (pathFolders.Length == 0)
                return false;

            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::BindRootFolder", "SearchDestroy.cs");

            bool bSuccess = false;
            Folder folder = null;
            try
            {     
                // bind to the primary mailbox root folder
                // \\Mailbox Database\Primary Mailbox\
                if (pathFolders[0] == STR_PRIMARY_MAILBOX)
                {
                    // bind to the primary mailbox root, which holds the Recoverable Items folder
                    // \\Mailbox Database\Primary Mailbox\Recoverable Items\
                    if (pathFolders.Length > 1 && pathFolders[1] == STR_RECOVERABLE_ITEMS)
                    {
                        folder = Folder.Bind(m_service,WellKnownFolderName.Root);
                    }
                    // The Top of Information Store
                    else
                    {
                        folder = Folder.Bind(m_service,WellKnownFolderName.MsgFolderRoot);
                    }
                }
                // bind to the archive mailbox folder
                // \\Mailbox Database\Archive Mailbox\
                else if (pathFolders[0] == STR_ARCHIVE_MAILBOX)
                {
                    if (pathFolders.Length > 1 && pathFolders[1] == STR_RECOVERABLE_ITEMS)
                    {
                        folder = Folder.Bind(m_service,WellKnownFolderName.ArchiveRoot);
                    }
                    else
                    {
                        folder = Folder.Bind(m_service,WellKnownFolderName.ArchiveMsgFolderRoot);
                    }
                }
                
                // folder stays null when the first element names neither mailbox, which includes
                // the case where Init has not stored the names, since no split part equals null.
                if (folder != null)
                {
				    rootFolderId = folder.Id;
                    bSuccess = true;
                }                                          
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }

            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::BindRootFolder result = " + bSuccess, "SearchDestroy.cs");
            return bSuccess;
        }

        /// <summary>
        /// Splits the path, binds the root, then goes down one level for each remaining element by
        /// a shallow display-name search. Example: with primary mailbox name P, path "P/Recoverable
        /// Items/Purges" and separator "/", the parts are P, Recoverable Items and Purges; Root is
        /// bound, Recoverable Items is found beneath it, then Purges beneath that. The second
        /// element is searched again under the chosen root, which is why that branch binds Root and
        /// not the Recoverable Items folder itself.
        /// </summary>
        private bool OpenFolderByPath(string path, string separator, ref FolderId folderId)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::OpenFolderByPath", "SearchDestroy.cs");


            bool bSuccess = false;
            try
            {
                string[] separatorArray = new string[] { separator };
                // RemoveEmptyEntries drops leading, trailing and doubled separators, so
                // "/P//Inbox/" yields just P and Inbox.
                string[] pathFolders = path.Split(separatorArray, StringSplitOptions.RemoveEmptyEntries);
                FolderId tempFolderId = null;
				
                // bind the root folder according path[0]
                if( BindRootFolder(pathFolders, ref tempFolderId) )
                {
                    for (int i = 1; i < pathFolders.Length; i++)
                    {
						// Only the ID of the first match is used, so a small IdOnly page is
						// enough; when sibling folders share a display name, whichever one the
						// server lists first is taken.
						FolderView folderView = new FolderView(10);
						folderView.Traversal = FolderTraversal.Shallow;
						folderView.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                        SearchFilter.IsEqualTo searchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, pathFolders[i]);

						FindFoldersResults findFoldersResults = m_service.FindFolders(tempFolderId, searchFilter, folderView);

                        // A missing level returns false at once, without the exit log line, and
                        // folderId keeps whatever value it had before.
                        if (findFoldersResults.TotalCount <= 0)
                        {
                            utilDebug.LogMsg("can NOT open folder: " + pathFolders[i], "SearchDestroy.cs");
                            return false;
                        }

						tempFolderId = findFoldersResults.Folders[0].Id;
                    }

					folderId = tempFolderId;
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }

            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::OpenFolderByPath result = " + bSuccess, "SearchDestroy.cs");
            return bSuccess;
        }

        /// <summary>
        /// Repeats the search-key query and hard-deletes each returned item until the server
        /// reports no more matches. The key is compared as a Base64 string against the binary
        /// extended property. Each item is deleted with its own call, so an exception ends the loop
        /// and returns false even if some items were already removed; zero matches returns true.
        /// </summary>
        private bool DeleteMessageBySearchKey(FolderId folderId, string searchKey)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::DeleteMessageBySearchKey", "SearchDestroy.cs");

            bool bSuccess = false;
            try
            {
                int offset = 0;
                const int pageSize = 100;

                FindItemsResults<Item> findResults;

                // Define a search filter that checks search key property of the item.
                do
                {
                    // Request one page of 100 items. The offset stays at 0: the deleted items have
                    // left the folder, so the next matches come first.
                    ItemView view = new ItemView(pageSize, offset);

                    // Identify the Shallow traversal option

                    view.Traversal = ItemTraversal.Shallow;

                    ExtendedPropertyDefinition PR_SEARCH_KEY = new ExtendedPropertyDefinition(PR_SEARCH_KEY_ID, MapiPropertyType.Binary);

                    SearchFilter searchFilter = new SearchFilter.IsEqualTo(PR_SEARCH_KEY, searchKey);

                    // Execute the search.
                    findResults = m_service.FindItems(folderId, searchFilter, view);

                    // Hard delete all the search results
                    foreach (Item item in findResults)
                    {
                        utilDebug.LogMsg("delete message searchKey = " + searchKey, "SearchDestroy.cs");
                        // HardDelete removes the item permanently instead of moving it to Deleted
                        // Items.
                        item.Delete(DeleteMode.HardDelete);
                    }
                }
                while (findResults.MoreAvailable);
                                
                bSuccess = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }

            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::DeleteMessageBySearchKey result = " + bSuccess, "SearchDestroy.cs");
            return bSuccess;
        }

        /// <summary>
        /// Public entry point; returns true only when the folder path resolves and the delete pass
        /// finishes without an exception.
        /// </summary>
        public bool Delete(string path, string separator, string searchKey)
        {
            // Convert a hexadecimal string into a base64 encoded string.
            searchKey = HexStringToBase64(searchKey);

            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::Delete", "SearchDestroy.cs");

            utilDebug.LogMsg("path: " + path, "SearchDestroy.cs");
            utilDebug.LogMsg("separator: " + separator, "SearchDestroy.cs");
            utilDebug.LogMsg("searchKey: " + searchKey, "SearchDestroy.cs");

            // The conversion runs before this check, so an empty searchKey here also covers hex
            // that failed to parse or was a single character long, since one character halves to
            // zero bytes and an empty Base64 string.
            if (path.Length == 0 || separator.Length == 0 || searchKey.Length == 0)
            {
                utilDebug.LogFuncCallOut("SearchResultMessageDeleter::Delete", "SearchDestroy.cs");
                return false;
            }
            bool bSuccess = false;

            FolderId folderId = null;

            if (OpenFolderByPath(path, separator, ref folderId) && folderId != null)
            {
                bSuccess = DeleteMessageBySearchKey(folderId, searchKey);
            }
            
            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::Delete result = " + bSuccess, "SearchDestroy.cs");
            return bSuccess;
        }

        /// <summary>
        /// Pairs hex digits into bytes and Base64-encodes them; for example "0A1B" gives bytes 0x0A
        /// and 0x1B and then "Chs=". An odd final digit is left out by the integer halving, and any
        /// pair that is not hex makes the whole result empty.
        /// </summary>
        private string HexStringToBase64(string hexString)
        {
            string base64String = "";

            try
            {
                byte[] b = new byte[hexString.Length/2];
                for (int i = 0; i < b.Length; i++)
                {
                    string sub = hexString.Substring(i*2, 2);
                    b[i] = byte.Parse(sub, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                }
                base64String = System.Convert.ToBase64String(b);
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }
            return base64String;
        }

        /// <summary>
        /// Runs Get-Mailbox for the name and reads PrimarySmtpAddress from the first result. In
        /// local-call mode the name is escaped into a command string; otherwise it is passed as a
        /// typed Identity parameter, which needs no escaping. An empty result makes rs[0] throw,
        /// which is caught and returns false, and a wrapper that fails to initialise also returns
        /// false.
        /// </summary>
        private bool GetPrimarySmtpAddress(string displayName, out string primarySmtpAddress)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageDeleter::GetPrimarySmtpAddress", "SearchDestroy.cs");

            bool bSuccess = false;
            primarySmtpAddress = "";

            CmdletWrapper cmdletWrapper = new CmdletWrapper();

            bool bCmdletWrapperInited = cmdletWrapper.Init(false);
            if (bCmdletWrapperInited)
            {
                PowerShell shell = PowerShell.Create();
                try
                {
                    string profileCMD = string.Format("Get-Mailbox -Identity '{0}' ", PowerShellLiteral.Escape(displayName));
                    utilDebug.LogMsg("Executing command: " + profileCMD, "SearchDestroy.cs");

                    ICollection<PSObject> results = null;
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        results = CmdletWrapper.Invoke(profileCMD);
                    }
                    else
                    {
                        PSCommand command = new PSCommand();
                        command.AddCommand("Get-Mailbox");
                        command.AddParameter("Identity", displayName);
                        shell.Commands = command;

                        results = CmdletWrapper.Invoke(shell);
                    }

                    PSObject[] rs = new PSObject[results.Count];
                    results.CopyTo(rs, 0);

                    primarySmtpAddress = rs[0].Properties[STR_PRIMARY_SMTP_ADDRESS].Value.ToString();
                    utilDebug.LogMsg("display name = " + displayName + "PrimarySmtpAddress = " + primarySmtpAddress, "SearchDestroy.cs");
                    bSuccess = true;
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    shell.Dispose();
                    shell = null;
                }

                // Uninit sits after the finally block, so the wrapper is released after success
                // and after a caught failure alike.
                cmdletWrapper.Uninit(false);
            }

            utilDebug.LogFuncCallOut("SearchResultMessageDeleter::GetPrimarySmtpAddress", "SearchDestroy.cs");
            return bSuccess;
        }


        /// <summary>
        /// Set by Init and used for every folder bind, search and delete; it stays null until Init
        /// runs.
        /// </summary>
        private ExchangeService m_service = null;
        /// <summary>
        /// MAPI property tag read as a binary extended property in the search filter.
        /// </summary>
        private int PR_SEARCH_KEY_ID = 0x300B;
        /// <summary>
        /// Second path element that switches the bind to the mailbox's Root or ArchiveRoot instead
        /// of its message folder root.
        /// </summary>
        private string STR_RECOVERABLE_ITEMS = "Recoverable Items";
        private string STR_PRIMARY_SMTP_ADDRESS = "PrimarySmtpAddress";

        /// <summary>
        /// Names expected as the first path element for the primary and archive mailbox; Init
        /// supplies them.
        /// </summary>
        private string STR_PRIMARY_MAILBOX = null;
        private string STR_ARCHIVE_MAILBOX = null;
    }

    // escapes a value for use inside a single-quoted PowerShell string
    internal static class PowerShellLiteral
    {
        /// <summary>
        /// Doubles each straight and typographic single quote so the value cannot end the
        /// single-quoted string it is placed in; null becomes an empty string.
        /// </summary>
        public static string Escape(string value)
        {
            if (value == null)
                return "";

            return value.Replace("'", "''")
                        .Replace("\u2018", "\u2018\u2018")
                        .Replace("\u2019", "\u2019\u2019")
                        .Replace("\u201A", "\u201A\u201A")
                        .Replace("\u201B", "\u201B\u201B");
        }
    }
}
