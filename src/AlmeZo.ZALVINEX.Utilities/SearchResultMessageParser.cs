using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

using AlmeZo.ZALVINEX.Utilities;
using System.Runtime.InteropServices;
using System.Net.Security;

namespace AlmeZo.ZALVINEX.Utilities
{
    // The interface class for SearchResultMessageParser, with public entry points exposed for COM operations
    [ComVisible(true)]
    [Guid("738B4FE9-5A5C-4248-8A02-1602E6750248")]
    public class SearchResultMessageParser :
        ISearchResultMessageParser

    {
        /// <summary>
        /// Shared by every instance and every COM caller. Each call to Init replaces it, and the
        /// other public methods return Failed without doing anything until an Init has set it.
        /// </summary>
        private static ExchangeService m_service = null;
        /// <summary>
        /// This stop flag is static too, so one SetStopParsingFlag call affects every instance. It
        /// is checked before Init starts, before each message, after each page of messages, and in
        /// every catch block.
        /// </summary>
        private static bool m_stopped = false;

        /// <summary>
        /// These ids are used twice. ParseMessages builds its ExtendedPropertyDefinitions from
        /// them, and later matches the returned properties against the same ids through
        /// PropertyDefinition.Tag. Changing one value changes both the request and the match.
        /// </summary>
        private static int PR_BODY_W_ID = 0x1000;
        private static int PR_SEARCH_KEY_ID = 0x300B;
        private static int PR_SENDER_NAME_W = 0x0C1A;
        private static int PR_SENDER_EMAIL_ADDRESS_W = 0x0C1F;


        /// <summary>
        /// The public methods return these values cast to int, so COM callers see Success=0,
        /// Failed=1, Exception=2, Stopped=3. Reordering or inserting members changes those numbers.
        /// </summary>
        private enum ParseErrorCode
        {
            Success,
            Failed,
            Exception,
            Stopped,
        }

        public int Init(string sUsername, string sDomain, string sPassword, string sUri)
        {
            ParseErrorCode retValue;
            // The flag is not cleared here. After a stop, the caller must call
            // SetStopParsingFlag(false) before Init will run again.
            if (m_stopped)
            {
                utilDebug.LogMsg("SearchResultMessageParser::Init(), Stop init parsing job, because user choose to stop search", "SearchDestroy.cs");
                return (int)ParseErrorCode.Stopped;
            }

            retValue = ParseErrorCode.Failed;
            try
            {
                // This callback is set on ServicePointManager, so it applies to every HTTPS
                // connection in the process, not only to this service.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

                utilDebug.LogFuncCallIn("SearchResultMessageParser::Init", "SearchDestroy.cs");

                utilDebug.LogMsg("sUri: " + sUri, "SearchDestroy.cs");

                // Service the Exchange version as E2010
                m_service = new ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010);
                m_service.Credentials = new WebCredentials(sUsername, sPassword, sDomain);
                m_service.Url = new Uri(sUri);
                retValue = ParseErrorCode.Success;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                // An exception raised while a stop is in progress is reported as Stopped rather
                // than Exception.
                retValue = (true == m_stopped) ? ParseErrorCode.Stopped : ParseErrorCode.Exception;
            }

            utilDebug.LogFuncCallOut("SearchResultMessageParser::Init", "SearchDestroy.cs");

            return (int)retValue;
        }


        /// <summary>
        /// Self-defined callback function to ensure certificate validation is successfully done
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        private static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                utilDebug.LogMsg("Server certificate success, normal SSL certificates", "SearchResultMessageParser::CertificateValidationCallBack()");
                // This is the only branch that accepts a certificate. Every other path below
                // returns false, including self-signed certificates whose only chain error is an
                // untrusted root.
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        // A self-signed certificate with an untrusted root is skipped here. It
                        // still reaches the final return false after the loop.
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // A self-signed certificate with an untrusted root is refused below.
                        }
                        else
                        {
                            // If there are any other errors in the certificate chain, the certificate is invalid,
                            // so the method returns false.
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                utilDebug.LogOpFail("Server certificate failed, certificate failed", "SearchResultMessageParser::CertificateValidationCallBack()");
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are
                // untrusted root errors for self-signed certificates. These certificates are not
                // trusted, so return false.
                utilDebug.LogOpFail("Server certificate failed, self-signed certificates", "SearchResultMessageParser::CertificateValidationCallBack()");
                return false;
            }
            else
            {
                // In all other cases, return false.
                utilDebug.LogOpFail("Server certificate failed, unknown error", "SearchResultMessageParser::CertificateValidationCallBack()");
                return false;
            }
        }


        /// <summary>
        /// Reserved for COM calling, parse specific task, get results 
        /// </summary>
        /// <param name="sTargetMailbox"></param>
        /// <param name="sTaskName"></param>
        /// <param name="sFileName"></param>
        /// <param name="sPathSeparator"></param>
        /// <returns></returns>
        public int ParseResultMessages(string sTargetMailbox, string sTaskName, string sFileName, string sPathSeparator)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageParser::ParseResultMessages", "SearchDestroy.cs");

            ParseErrorCode retValue = ParseErrorCode.Failed;

            // Get service init by Init() method firstly
            if (null != m_service)
            {
                // Init folder used in find items
                Folder folder = new Folder(m_service);

                // Get folder info from sTaskName used in find items
                retValue = GetSearchTaskFolder(sTargetMailbox, sTaskName, ref folder);

                // XmlTextWriter obj used in write results
                XmlTextWriter xmlWriter = new XmlTextWriter(sFileName, System.Text.Encoding.Unicode);

                // The XmlTextWriter constructor has already created the output file. If the folder
                // lookup or the root element fails, the else branch closes the writer and leaves
                // that file without message elements.
                if (ParseErrorCode.Success == retValue && OpenFile(sFileName, ref xmlWriter))
                {
                    retValue = ParseSearchResultMessages(folder, sTaskName, ref xmlWriter, sPathSeparator);

                    // CloseFile writes the end tag of the root element opened in OpenFile.
                    // Skipping it leaves the document unclosed.
                    CloseFile(ref xmlWriter);
                }
                else
                {
                    xmlWriter.Close();
                }
            }

            utilDebug.LogFuncCallOut("SearchResultMessageParser::ParseResultMessages", "SearchDestroy.cs");

            return (int)retValue;
        }

        /// <summary>
        /// Reserved for COM calling, delete a message from Exchange server
        /// </summary>
        /// <param name="sMessageId"></param>
        /// <returns></returns>
        public int DeleteResultMessage(string sMessageId)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageParser::DeleteResultMessage", "SearchDestroy.cs");

            ParseErrorCode retValue = ParseErrorCode.Failed;

            try
            {
                // Get service init by Init() method firstly
                if (null != m_service)
                {
                    // sMessageId is expected in the same string form that ParseMessages writes to
                    // srm_msg_id. The item is hard-deleted, so it does not go to Deleted Items.
                    ItemId id = new ItemId(sMessageId);

                    // Bind gets collects related information from Exchange server
                    Item item = Item.Bind(m_service, id);

                    // Do permanent deletion here
                    item.Delete(DeleteMode.HardDelete);

                    retValue = ParseErrorCode.Success;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                retValue = ParseErrorCode.Exception;
            }

            utilDebug.LogFuncCallOut("SearchResultMessageParser::DeleteResultMessage", "SearchDestroy.cs");

            return (int)retValue;
        }


        /// <summary>
        /// Reserved for COM calling, delete specific task folder from Exchange server
        /// </summary>
        /// <param name="sTargetMailbox"></param>
        /// <param name="sTaskName"></param>
        /// <returns></returns>
        public int DeleteResultFolder(string sTargetMailbox, string sTaskName)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageParser::DeleteResultFolder", "SearchDestroy.cs");

            ParseErrorCode retValue = ParseErrorCode.Failed;

            try
            {
                // Get service init by Init() method firstly
                if (null != m_service)
                {
                    // Init folder used in find items
                    Folder folder = new Folder(m_service);

                    // Get folder info from sTaskName
                    retValue = GetSearchTaskFolder(sTargetMailbox, sTaskName, ref folder);

                    // Delete task folder if successfully get its info
                    if (ParseErrorCode.Success == retValue)
                    {
                        // This hard-deletes the task folder returned by GetSearchTaskFolder,
                        // together with everything beneath it. The stop flag is not checked here.
                        folder.Delete(DeleteMode.HardDelete);
                        retValue = ParseErrorCode.Success;
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                retValue = ParseErrorCode.Exception;
            }

            utilDebug.LogFuncCallOut("SearchResultMessageParser::DeleteResultFolder", "SearchDestroy.cs");

            return (int)retValue;
        }


        /// <summary>
        /// Reserved for COM calling, stop parsing job imediately
        /// </summary>
        /// <param name="stop"></param>
        public void SetStopParsingFlag(bool stop)
        {
            // The value stays as set until the next call. While it is true, Init returns Stopped
            // and running parses end at their next check.
            m_stopped = stop;
        }

        #region private members

        /// <summary>
        /// Get search task folder by its name, and return result info
        /// </summary>
        /// <param name="sTaskName"></param>
        /// <param name="rootFolder"></param>
        private ParseErrorCode GetSearchTaskFolder(string sTargetMailbox, string sTaskName, ref Folder rootFolder)
        {
            try
            {
                utilDebug.LogMsg("SearchResultMessageParser::GetSearchTaskFolder", "SearchDestroy.cs");

                // FolderViw object is used to return search results, with only folder id is needed
                FolderView folderView = new FolderView(10);
                // Deep traversal finds the task folder at any depth below MsgFolderRoot of
                // sTargetMailbox. The display name must match sTaskName exactly. Only the first
                // match is used, even when the view of 10 returns several.
                folderView.Traversal = FolderTraversal.Deep;
                folderView.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName);

                // Start from the mailbox's message folder root
                FolderId popFolderId = new FolderId(WellKnownFolderName.MsgFolderRoot, sTargetMailbox);

                // Search filter object
                SearchFilter searchFilter  = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, sTaskName);

                // Find the task folder
                FindFoldersResults findResults = m_service.FindFolders(popFolderId, searchFilter, folderView);
                // When no folder matches, rootFolder keeps the empty Folder the caller passed in.
                if (findResults.TotalCount <= 0)
                {
                    utilDebug.LogOpFail("cannot find search result folder: " + sTaskName + " in " + sTargetMailbox, "SearchDestroy.cs");
                    return ParseErrorCode.Failed;
                }

                // In current design, there is one folder name with one specific constructure, unique
                rootFolder = findResults.Folders[0];

                return ParseErrorCode.Success;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                return (true == m_stopped) ? ParseErrorCode.Stopped : ParseErrorCode.Exception;
            }
        }


        /// <summary>
        /// Parse specific task, including all subfoders and items
        /// </summary>
        /// <param name="rootFolder"></param>
        /// <param name="sTaskName"></param>
        /// <param name="xmlWriter"></param>
        /// <param name="sPathSeparator"></param>
        /// <returns></returns>
        private ParseErrorCode ParseSearchResultMessages(Folder rootFolder, string sTaskName, ref XmlTextWriter xmlWriter, string sPathSeparator)
        {
            try
            {
                int pageSize = 100;
                int offset = 0;   // offset = offset + pageSize
                int total = 0;  // total found folder count
                ParseErrorCode retValue = ParseErrorCode.Success;
                do
                {
                    //find the result folder 
                    FolderView folderView = new FolderView(pageSize, offset);
                    //search sub folders shallowly
                    folderView.Traversal = FolderTraversal.Shallow;
                    //Only get the folder ID and display name
                    folderView.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName);

                    //Used for find all the folders
                    FindFoldersResults findFolderResults = m_service.FindFolders(rootFolder.Id, folderView);
                    // TotalCount is re-read for every page, so the loop bound follows the server's
                    // current count.
                    total = findFolderResults.TotalCount;

                    //get the real count of this page
                    int validCount = findFolderResults.TotalCount - offset;
                    // Worked example: with 250 folders and pageSize 100, the offsets are 0, 100
                    // and 200, and realCount is 100, 100 and 50. The loop ends when offset reaches
                    // 300. With 0 folders the body still runs once, with realCount 0.
                    int realCount = pageSize < validCount ? pageSize : validCount;
                    for (int i = 0; i < realCount; i++)
                    {
                        // Get target folder "MailboxName.Domain" or "Mailbox-GUID"
                        Folder folder = findFolderResults.Folders[i];
                        string displayName = folder.DisplayName;
                        // The text after the last dash is dropped. For example, "a-b-c" gives
                        // "a-b". A name without a dash is used whole. This value becomes the
                        // mailbox part of every path under this folder.
                        int iDashPos = displayName.LastIndexOf('-');
                        string sPath = (iDashPos < 0) ? displayName : displayName.Substring(0, iDashPos);

                        ParseErrorCode mbxValue = ParseMbxMessagesRecursively(folder, sPath, sTaskName, ref xmlWriter, sPathSeparator);
                        if (ParseErrorCode.Stopped == mbxValue)
                        {
                            utilDebug.LogMsg("SearchResultMessageParser::ParseSearchResultMessages(), Stop parsing messages in any other mailbox, because user choose to stop search", "SearchDestroy.cs");                            
                            return ParseErrorCode.Stopped;
                        }
                        // A mailbox that fails does not stop the others. The method returns the
                        // code of the last failing mailbox, or Success if none failed.
                        if (ParseErrorCode.Success != mbxValue)
                            retValue = mbxValue;
                    }
                    
                    offset += pageSize;
                } while (offset < total);
                
                return retValue;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                return (true == m_stopped) ? ParseErrorCode.Stopped : ParseErrorCode.Exception;
            }
        }


        /// <summary>
        /// Recursively browsing backup/inbox folder
        /// </summary>
        /// <param name="folder">Incoming &apos;folder&apos;</param>
        /// <param name="path">Incoming root &apos;path&apos;</param>
        /// <param name="sTaskName"></param>
        /// <param name="xmlWriter"></param>
        /// <param name="sPathSeparator"></param>
        private ParseErrorCode ParseMbxMessagesRecursively(Folder folder, string path, string sTaskName, ref XmlTextWriter xmlWriter, string sPathSeparator)
        {
            try
            {
                // Browsing all messages in current folder
                ParseErrorCode retValue = ParseMessages(folder, path, sTaskName, ref xmlWriter, sPathSeparator);
                // Messages in this folder are written before any subfolder, so in the file a
                // folder's messages come before its children's messages.
                if (ParseErrorCode.Stopped == retValue)
                {
                    utilDebug.LogMsg("SearchResultMessageParser::ParseMbxMessagesRecursively(), Stop parsing messages in any other folder, because user choose to stop search", "SearchDestroy.cs");
                    return ParseErrorCode.Stopped;
                }

                // Browsing all the subfolders in current folder
                int pageSize = 100;
                int offset = 0;   // offset = offset + pageSize
                int total = 0;    // total found folder count
                
                do
                {
                    //Ready to call FindFolders
                    FolderView folderView = new FolderView(pageSize, offset);
                    
                    //Search all folders shallowly
                    folderView.Traversal = FolderTraversal.Shallow;
                    
                    //Only get the folder ID and display name
                    folderView.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName);

                    // Used for find all the sub folders in current folder
                    FindFoldersResults folderResults = m_service.FindFolders(folder.Id, folderView);
                    total = folderResults.TotalCount;

                    //get the real count in this page
                    int validCount = folderResults.TotalCount - offset;
                    int realCount = pageSize < validCount ? pageSize : validCount;
                    
                    for (int i = 0; i < realCount; i++)
                    {
                        Folder tmpFolder = folderResults.Folders[i];
                        string displayName = tmpFolder.DisplayName;
                        // Worked example: path "mbx" with separator "\" and child "Inbox" gives
                        // "mbx\Inbox". WriteToFile later splits this string at the first
                        // separator.
                        string newPath = path + sPathSeparator + displayName;

                        // Recursively backup contents of the child folders
                        ParseErrorCode subValue = ParseMbxMessagesRecursively(tmpFolder, newPath, sTaskName, ref xmlWriter, sPathSeparator);
                        if (ParseErrorCode.Stopped == subValue)
                        {
                            utilDebug.LogMsg("SearchResultMessageParser::ParseMbxMessagesRecursively(), Stop parsing messages in any other sub folder, because user choose to stop search", "SearchDestroy.cs");
                            return ParseErrorCode.Stopped;
                        }
                        // As in ParseSearchResultMessages, only Stopped ends the walk. Any other
                        // failure is remembered, and the remaining subfolders are still parsed.
                        if (ParseErrorCode.Success != subValue)
                            retValue = subValue;
                    }
                    
                    offset += pageSize;
                } while (offset < total);
                
                return retValue;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                return (true == m_stopped) ? ParseErrorCode.Stopped : ParseErrorCode.Exception;
            }
        }


        /// <summary>
        /// Parse messages item in folder
        /// </summary>
        /// <param name="folder">Incoming &apos;folder&apos;</param>
        /// <param name="path">Incoming root &apos;path&apos;</param>
        /// <param name="sTaskName"></param>
        /// <param name="xmlWriter"></param>
        /// <param name="sPathSeparator"></param>
        private ParseErrorCode ParseMessages(Folder folder, string path, string sTaskName, ref XmlTextWriter xmlWriter, string sPathSeparator)
        {
            try
            {
                int pageSize = 10;
                int offset = 0;	// offset = offset + pageSize
                // Total item count in this folder
                int total = 0;

                do
                {
                    //Define the property used to find items
                    ExtendedPropertyDefinition epdSearchKeyId = new ExtendedPropertyDefinition(PR_SEARCH_KEY_ID, MapiPropertyType.Binary);
                    ExtendedPropertyDefinition epdTxtBodyW = new ExtendedPropertyDefinition(PR_BODY_W_ID, MapiPropertyType.String);
                    ExtendedPropertyDefinition epdSenderNameW = new ExtendedPropertyDefinition(PR_SENDER_NAME_W, MapiPropertyType.String);
                    ExtendedPropertyDefinition epdSenderEmailW = new ExtendedPropertyDefinition(PR_SENDER_EMAIL_ADDRESS_W, MapiPropertyType.String);

                    //Ready to call Item.FindItems
                    ItemView itemView = new ItemView(pageSize, offset);
                    
                    //Only get these properties
                    itemView.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, epdSearchKeyId, epdTxtBodyW, epdSenderNameW, epdSenderEmailW);

                    //Search items shallowly
                    itemView.Traversal = ItemTraversal.Shallow;

                    //Used for find all the messages
                    FindItemsResults<Item> itemResults = folder.FindItems(itemView);
                    total = itemResults.TotalCount;

                    //get the real count in this page
                    int validCount = itemResults.TotalCount - offset;
                    int realCount = pageSize < validCount ? pageSize : validCount;

                    // Checking the flag per message means a stop takes effect within one message,
                    // not one page. The check after the loop then turns it into Stopped.
                    for (int i = 0; i < realCount && !m_stopped; i++)
                    {
                        string msgId = "";

                        string subject = "";
                        string recipient = "";
                        string sender = "";
                        string senderEmail = "";
                        string date = "";
                        string body = "";
                        string searchKey = "";
                        string Str = "";

                        byte[] searchKeyByte = null;


                        // Without an Id, srm_msg_id is written as an empty string.
                        if (null != itemResults.Items[i].Id)
                            msgId = itemResults.Items[i].Id.ToString();
                        subject = itemResults.Items[i].Subject;
                        recipient = itemResults.Items[i].DisplayTo;

                        DateTime msgRecvTime = itemResults.Items[i].DateTimeReceived;
                        // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with no time-zone part.
                        date = msgRecvTime.ToString("s");
                        foreach (ExtendedProperty extendProperty in itemResults.Items[i].ExtendedProperties)
                        {
                            if (PR_SEARCH_KEY_ID == extendProperty.PropertyDefinition.Tag)
                            {
                                // Each byte becomes two lowercase hex digits. For example, the
                                // bytes 0x0A and 0xFF give "0aff". Without the zero padding, keys
                                // of different lengths could produce the same string.
                                foreach (int j in extendProperty.Value as byte[])
                                {
                                    Str = j.ToString("x");
                                    if (1 == Str.Length)
                                    {
                                        Str = "0" + Str;
                                    }

                                    searchKey = searchKey + Str;
                                }
                            }
                            else if (PR_BODY_W_ID == extendProperty.PropertyDefinition.Tag)
                            {
                                body = extendProperty.Value as string;
                            }
                            else if (PR_SENDER_NAME_W == extendProperty.PropertyDefinition.Tag)
                            {
                                sender = extendProperty.Value as string;  
                            }
                            else if (PR_SENDER_EMAIL_ADDRESS_W == extendProperty.PropertyDefinition.Tag)
                            {
                                senderEmail = extendProperty.Value as string; 
                            }
                        }

                        // When the sender name is empty but an address is present, the address is
                        // written as the sender.
                        if (sender.Length == 0 && senderEmail.Length != 0)
                            sender = senderEmail;
                        WriteToFile(sTaskName, msgId, searchKey, path, subject, recipient, sender, date, body, ref xmlWriter, sPathSeparator);
                    }
                    //Here add 1 more checking for ex stage stopping
                    if (m_stopped)
                    {
                        // This is reached either from a stop between pages or from a stop that
                        // ended the message loop early. In both cases the messages already written
                        // stay in the file.
                        utilDebug.LogMsg("SearchResultMessageParser::ParseMessages(), Stop parsing any other message because user choose to stop search", "SearchDestroy.cs");
                        return ParseErrorCode.Stopped;
                    }

                    offset += pageSize;
                } while (offset < total);
                
                return ParseErrorCode.Success;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                return (true == m_stopped) ? ParseErrorCode.Stopped : ParseErrorCode.Exception;
            }
        }

        private void WriteToFile(string taskName, string msgId, string searchKey, string path, string subject, string recipient, string sender, string date, string body, ref XmlTextWriter xmlWriter, string sPathSeparator)
        {
            try
            {
                // Worked example: "mbx\Inbox\Sub" with separator "\" gives srm_orig_mbx "mbx" and
                // srm_orig_folder "Inbox\Sub". A path without a separator is written entirely as
                // the mailbox, with an empty folder.
                int index = path.IndexOf(sPathSeparator);
                string sMbx = (index < 0) ? path : path.Substring(0, index);
                string sFolder = (index < 0) ? "" : path.Substring(index + sPathSeparator.Length);

                xmlWriter.WriteStartElement("message");

                // write task CN + attributes here
                xmlWriter.WriteAttributeString("srm_task_name", taskName);

                // write ID attribute here
                xmlWriter.WriteAttributeString("srm_msg_id", msgId);

                // write PR_SEARCH_KEY attribute here
                xmlWriter.WriteAttributeString("srm_msg_pr_search_key", searchKey);

                // write mbx and folder path attributed here
                xmlWriter.WriteAttributeString("srm_orig_mbx", sMbx);
                xmlWriter.WriteAttributeString("srm_orig_folder", sFolder);

                // write_subject_recipient_body attribute here
                xmlWriter.WriteAttributeString("srm_msg_subject", subject);
                xmlWriter.WriteAttributeString("srm_msg_recipient", recipient);
                xmlWriter.WriteAttributeString("srm_msg_sender", sender);
                xmlWriter.WriteAttributeString("srm_msg_date", date);
                xmlWriter.WriteAttributeString("srm_msg_body", body);

                xmlWriter.WriteEndElement();

                // Flushing after each message keeps every completed element on disk, even if
                // parsing is stopped or fails later.
                xmlWriter.Flush();
            }
            catch (Exception e)
            {
                // A message that fails to write is only logged. It does not change the code
                // returned by ParseMessages.
                utilDebug.LogException(e, "SearchDestroy.cs");
            }
        }

        /// <summary>
        /// Start the XML document by writing its root element
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>true if the root element was written, otherwise false</returns>
        private bool OpenFile(string fileName, ref XmlTextWriter xmlWriter)
        {
            utilDebug.LogFuncCallIn("SearchResultMessageParser::OpenFile", "SearchDestroy.cs");

            bool retValue = false;
            try
            {

                // Every message element is written inside this root element. The document is only
                // well-formed once CloseFile has written its end tag.
                xmlWriter.WriteStartElement("root");
                xmlWriter.Flush();
                retValue = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
            }

            utilDebug.LogFuncCallOut("SearchResultMessageParser::OpenFile", "SearchDestroy.cs");

            return retValue;
        }

        private void CloseFile(ref XmlTextWriter xmlWriter)
        {
            // This closes the root element opened in OpenFile, and then flushes and releases the
            // file.
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();
        }

        #endregion

    }
}
