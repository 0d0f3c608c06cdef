/*
 * Wraps Exchange Management Shell queries about one mailbox or public folder database and about
 * the recipients it holds. An instance is first bound by Open or OpenByGUID, which run
 * Get-MailboxDatabase or Get-PublicFolderDatabase with status and keep the first returned
 * PSObject; the instance getters then read that object's properties and fall back to an empty
 * string or a default status when nothing is bound. The static helpers list a database's
 * mailboxes, classify SMTP addresses and expand distribution groups into mailbox SMTP and GUID
 * pairs. Each query has two forms chosen by CmdletWrapper.m_bConfigureLocalCall: a command string
 * whose quoted values go through EscapeArgument, or a PSCommand with parameters run through a
 * PowerShell instance that is disposed in a finally block. Most static helpers bracket their
 * queries with a new CmdletWrapper's Init(false) and Uninit(false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Exchange.WebServices.Data;

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// The fixed Guid attribute gives the class a stable identifier when it is exposed to COM
    /// through IStoreDB; changing it changes that identity for any COM caller.
    /// </summary>
    [Guid("e204ac05-ac79-31af-b538-9a8cdabdc43f")]
    /// <summary>
    /// StoreDB: management wrapper class of Exchange store DB
    /// </summary>
    public class StoreDB : IStoreDB
    {
        /// <summary>
        /// Server, storage group and database names of the bound database. Open copies them from
        /// its arguments and OpenByGUID overwrites them from the returned object. GetCopyStatus
        /// builds its identity from m_strDBName and m_strExServerName, so both must be set before
        /// it is called.
        /// </summary>
        public string m_strExServerName = null;
        /// <summary>
        /// Decides which identity form Open uses: null means the database name alone, anything
        /// else, even an empty string, means server, group and database joined with backslashes.
        /// </summary>
        public string m_strSGName = null;
        public string m_strDBName = null;
        /// <summary>
        /// Object from the last lookup; every instance getter reads from it, and null means no
        /// database is bound.
        /// </summary>
        PSObject m_StoreDB = null;

        public StoreDB()
        {
        }

        /// <summary>
        /// Binds the instance to one database by name. It stores the three names, queries the
        /// database with its status and keeps the first returned object. Returns true only when an
        /// object was received; errors are logged and never thrown to the caller.
        /// </summary>
        public bool Open(StoreDBType dbType, string strExServerName, string strSGName, string strDBName)
        {
            utilDebug.LogFuncCallIn("StoreDB::Open(), strDBName:" + strDBName, "StoreDB.cs");
            m_strExServerName = strExServerName;
            m_strSGName = strSGName;
            m_strDBName = strDBName;
            // Cleared before the query so a failed or empty lookup leaves the instance unbound
            // instead of still holding an earlier database.
            m_StoreDB = null;

            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                string strCmdletType = "";
                // Only the two database types map to a cmdlet; any other dbType returns false at
                // once, after the names are stored but before any query and without the exit log
                // entry.
                if (dbType == StoreDBType.Mailbox)
                    strCmdletType = "Get-MailboxDatabase";
                else if (dbType == StoreDBType.PublicFolder)
                    strCmdletType = "Get-PublicFolderDatabase";
                else
                    return false;

                try
                {
                    ICollection<PSObject> collectionMailbox;
                    // With no storage group the database name alone is the identity, e.g. DB1;
                    // otherwise the three names are joined, e.g. EX1, SG1 and DB1 give
                    // EX1\SG1\DB1. Each part is escaped on its own before it goes inside the
                    // double quotes.
                    if (m_strSGName == null)
                    {
                        collectionMailbox = CmdletWrapper.Invoke(strCmdletType + " -Identity \"" + EscapeArgument(m_strDBName) + "\" -status");
                    }
                    else
                    {
                        collectionMailbox = CmdletWrapper.Invoke(strCmdletType + " -Identity \"" + EscapeArgument(m_strExServerName) + "\\" + EscapeArgument(m_strSGName) + "\\" + EscapeArgument(m_strDBName) + "\" -status");
                    }
                    // Only the first object returned is kept. If the result set is empty,
                    // m_StoreDB stays null and Open fails.
                    foreach (PSObject pso in collectionMailbox)
                    {
                        m_StoreDB = pso;
                        break;
                    }
                }
                catch (Exception errMsg)
                {
                    // Any exception counts as unbound; it is logged and the method goes on to
                    // return false.
                    m_StoreDB = null;
                    utilDebug.LogException(errMsg, "StoreDB::Open()");
                }
            }
            else
            {
                // On this path values are passed as parameter values rather than command text, so
                // they are not escaped; the identity forms are the same as on the string path.
                PSCommand command = new PSCommand();
                if (dbType == StoreDBType.Mailbox)
                    command.AddCommand("Get-MailboxDatabase");
                else if (dbType == StoreDBType.PublicFolder)
                    command.AddCommand("Get-PublicFolderDatabase");
                else
                    return false;

                // Created after the dbType check, so the early return for an unsupported type has
                // no instance to dispose.
                PowerShell powerShellInstance = PowerShell.Create();
                try
                {
                    if (m_strSGName == null)
                    {
                        command.AddParameter("Identity", m_strDBName);
                        // status is added as a switch with no value, matching -status on the
                        // string path.
                        command.AddParameter("status");
                    }
                    else
                    {
                        command.AddParameter("Identity", m_strExServerName + "\\" + m_strSGName + "\\" + m_strDBName);
                        command.AddParameter("status");
                    }

                    powerShellInstance.Commands = command;
                    ICollection<PSObject> collectionMailbox = CmdletWrapper.Invoke(powerShellInstance);
                    // As on the string path, only the first returned object is kept.
                    foreach (PSObject pso in collectionMailbox)
                    {
                        m_StoreDB = pso;
                        break;
                    }
                }
                catch (Exception errMsg)
                {
                    m_StoreDB = null;
                    utilDebug.LogException(errMsg, "StoreDB::Open()");
                }
                finally
                {
                    // Runs whether or not the query threw, so every call on this path releases its
                    // PowerShell instance.
                    powerShellInstance.Dispose();
                    powerShellInstance = null;
                }
            }

            utilDebug.LogFuncCallOut("StoreDB::Open()", "StoreDB.cs");
            // E.g. an identity that matches nothing yields an empty collection, m_StoreDB stays
            // null and the result is false.
            return m_StoreDB != null;
        }

        /// <summary>
        /// Binds by GUID with the same query as Open, using the GUID as the identity, then copies
        /// the server, storage group and database names from the result into the fields so later
        /// calls use the server's names.
        /// </summary>
        public bool OpenByGUID(StoreDBType dbType, string strGUID)
        {
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                try
                {
                    string strCmdletType = "";
                    if (dbType == StoreDBType.Mailbox)
                        strCmdletType = "Get-MailboxDatabase";
                    else if (dbType == StoreDBType.PublicFolder)
                        strCmdletType = "Get-PublicFolderDatabase";
                    else
                        return false;

                    // The GUID is passed as the identity on its own; no server or storage group
                    // name is needed.
                    ICollection<PSObject> collectionMailbox = CmdletWrapper.Invoke(strCmdletType + " -Identity \"" + EscapeArgument(strGUID) + "\" -status");
                    foreach (PSObject pso in collectionMailbox)
                    {
                        m_StoreDB = pso;
                        break;
                    }

                    // GetStringProperty returns an empty string for a missing property, so a
                    // database object without StorageGroupName leaves m_strSGName empty rather
                    // than null.
                    m_strExServerName = GetStringProperty("ServerName");
                    m_strSGName = GetStringProperty("StorageGroupName");
                    m_strDBName = GetStringProperty("Name");
                }
                catch (System.Exception errMsg)
                {
                    // Any exception, including one from the query, unbinds the instance; it is
                    // logged and false is returned.
                    m_StoreDB = null;
                    utilDebug.LogException(errMsg, "StoreDB::OpenByGUID()");
                }
            }
            else
            {
                PSCommand command = new PSCommand();
                if (dbType == StoreDBType.Mailbox)
                    command.AddCommand("Get-MailboxDatabase");
                else if (dbType == StoreDBType.PublicFolder)
                    command.AddCommand("Get-PublicFolderDatabase");
                else
                    return false;

                PowerShell powerShellInstance = PowerShell.Create();
                try
                {
                    // The GUID is a plain parameter value here, with the same status switch as
                    // Open.
                    command.AddParameter("Identity", strGUID);
                    command.AddParameter("status");

                    powerShellInstance.Commands = command;
                    ICollection<PSObject> collectionMailbox = CmdletWrapper.Invoke(powerShellInstance);
                    foreach (PSObject pso in collectionMailbox)
                    {
                        m_StoreDB = pso;
                        break;
                    }

                    m_strExServerName = GetStringProperty("ServerName");
                    m_strSGName = GetStringProperty("StorageGroupName");
                    m_strDBName = GetStringProperty("Name");
                }
                catch (Exception errMsg)
                {
                    m_StoreDB = null;
                    utilDebug.LogException(errMsg, "StoreDB::OpenByGUID()");
                }
                finally
                {
                    powerShellInstance.Dispose();
                    powerShellInstance = null;
                }
            }

            // True when an object is held after the lookup.
            return m_StoreDB != null;
        }

        /// <summary>
        /// Returns the stored name, not a property of the bound object: after Open it is the
        /// caller's argument, after OpenByGUID the object's Name.
        /// </summary>
        public string GetName()
        {
            return m_strDBName;
        }

        /// <summary>
        /// Reads the bound object's GUID property as text; empty when nothing is bound or the
        /// property is missing.
        /// </summary>
        public string GetGUID()
        {
            return GetStringProperty("GUID");
        }

        /// <summary>
        /// Maps the bound object's Mounted property to a status; it reads the object kept by Open
        /// and runs no new query, so it reflects the state at bind time.
        /// </summary>
        public StoreDBStatus GetStatus()
        {
            utilDebug.LogFuncCallIn("GetStatus()", "StoreDB.cs");
            // Dismounting is the result for every case but one: a bound object whose Mounted
            // property is true.
            StoreDBStatus eStoreDBStatus = StoreDBStatus.Dismounting;
            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo info = m_StoreDB.Properties["Mounted"];
                    if (info != null)
                    {
                        // The cast needs Mounted to hold a bool; a null or other type throws, is
                        // logged, and leaves Dismounting.
                        if((bool)info.Value)
                        {
                            eStoreDBStatus = StoreDBStatus.Mounting;
                            utilDebug.LogMsg("GetStatus() DB is mounted", "StoreDB.cs");
                        }
                    }
                }
                catch (Exception errMsg)
                {
                    utilDebug.LogException(errMsg, "StoreDB::GetStatus()");
                }
            }

            utilDebug.LogFuncCallOut("GetStatus()", "StoreDB.cs");
            return eStoreDBStatus;
        }

        /// <summary>
        /// Reports the state of this database's copy on m_strExServerName through
        /// Get-MailboxDatabaseCopyStatus. It uses only the stored names, not m_StoreDB, so it runs
        /// a fresh query on every call.
        /// </summary>
        public StoreDBCopyStatus GetCopyStatus()
        {
            utilDebug.LogFuncCallIn("GetCopyStatus()", "StoreDB.cs");
            StoreDBCopyStatus eStoreDBCopyStatus = StoreDBCopyStatus.Others;
            // The copy status is queried only when ExchangeServer.GetExchangeVersion reports
            // Exchange2010 or Exchange2013; any other version returns Mounted without a query.
            if (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010 || ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013)
            {
                ICollection<PSObject> collectionDatabaseCopy = null;
                // Created before the branch, so it is disposed in finally even on the string path,
                // where it is given no commands.
                PowerShell powerShellInstance = PowerShell.Create();
                try
                {
                    // The copy identity puts the database first and the server second, e.g. DB1 on
                    // EX1 gives DB1\EX1. The string is built on both paths because it is also
                    // logged.
                    String cmdlet = "Get-MailboxDatabaseCopyStatus -identity \"" + EscapeArgument(m_strDBName) + "\\" + EscapeArgument(m_strExServerName) + "\"" ;
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        collectionDatabaseCopy = CmdletWrapper.Invoke(cmdlet);
                    }
                    else
                    {
                        PSCommand command = new PSCommand();
                        command.AddCommand("Get-MailboxDatabaseCopyStatus");
                        command.AddParameter("identity", m_strDBName+"\\"+m_strExServerName);

                        powerShellInstance.Commands = command;
                        collectionDatabaseCopy = CmdletWrapper.Invoke(powerShellInstance);
                    }
                    utilDebug.LogMsg(cmdlet, "StoreDB::GetDBCopyStatus()");
                    PSObject psObjDBCopy = null;
                    // Only the first copy-status object is read.
                    foreach (PSObject pso in collectionDatabaseCopy)
                    {
                        psObjDBCopy = pso;
                        break;
                    }

                    if (psObjDBCopy != null)
                    {
                        // The status text is compared exactly and with case: Mounted and Healthy
                        // map to their own values and anything else, e.g. Failed, to Others. A
                        // missing status property keeps the default Others, and a null value
                        // throws in ToString and ends as Others in the catch.
                        PSPropertyInfo info = psObjDBCopy.Properties["status"];
                        if (info != null)
                        {
                            if (info.Value.ToString() == "Mounted")
                            {
                                eStoreDBCopyStatus = StoreDBCopyStatus.Mounted;
                            }
                            else if (info.Value.ToString() == "Healthy")
                            {
                                eStoreDBCopyStatus = StoreDBCopyStatus.Healthy;
                            }
                            else
                            {
                                eStoreDBCopyStatus = StoreDBCopyStatus.Others;
                            }
                        }
                    }
                    else
                    {
                        eStoreDBCopyStatus = StoreDBCopyStatus.Others;
                    }
                }
                catch (Exception errMsg)
                {
                    // Query errors report Others rather than propagating.
                    eStoreDBCopyStatus = StoreDBCopyStatus.Others;
                    utilDebug.LogException(errMsg, "StoreDB::GetCopyStatus()");
                }
                finally
                {
                    powerShellInstance.Dispose();
                    powerShellInstance = null;
                }
            }
            else
            {
                // Versions outside the two listed skip the query and report Mounted.
                eStoreDBCopyStatus = StoreDBCopyStatus.Mounted;
            }

            utilDebug.LogFuncCallOut("GetCopyStatus()", "StoreDB.cs");
            return eStoreDBCopyStatus;
        }

        /// <summary>
        /// Reads EdbFilePath as text. The result is empty when nothing is bound or the property is
        /// missing, and also when its value is null, since that throws inside GetStringProperty and
        /// is caught.
        /// </summary>
        public string GetEdbFilePath()
        {
            return GetStringProperty("EdbFilePath");
        }

        /// <summary>
        /// Read the same way as the EDB path; a database object without StmFilePath yields an empty
        /// string.
        /// </summary>
        public string GetStmFilePath()
        {
            return GetStringProperty("StmFilePath");
        }

        /// <summary>
        /// Same lookup as GetStringProperty applied to LogFolderPath, with its own logging tag;
        /// unbound, missing or null all give an empty string.
        /// </summary>
        public string GetTransactionLogFilePath()
        {
            string strTransationLogFilePath = "";
            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo info = m_StoreDB.Properties["LogFolderPath"];
                    if (info != null)
                    {
                        strTransationLogFilePath = info.Value.ToString();
                    }
                }
                catch (Exception errMsg)
                {
                    utilDebug.LogException(errMsg, "StorageGroup::GetTransactionLogFilePath()");
                }
            }

            return strTransationLogFilePath;
        }

        ///////////////////////////////////////////////////////////////////////
        private string GetStringProperty(string strPropertyName)
        {
            // Shared reader for the instance getters: returns the named property of m_StoreDB as
            // text, or an empty string when nothing is bound or the property is absent. A null
            // property value makes ToString throw; that is logged and also gives an empty string,
            // so callers cannot tell these cases apart.
            string strPropertyValue = "";
            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo info = m_StoreDB.Properties[strPropertyName];
                    if (info != null)
                    {
                        strPropertyValue = info.Value.ToString();
                    }
                }
                catch (Exception errMsg)
                {
                    utilDebug.LogException(errMsg, "StoreDB::GetStringProperty()");
                }
            }

            return strPropertyValue;
        }
        //////////////////////////////////////////////////////////////////////////
        public static bool GetMailboxWithGUID(string dbName, ref Dictionary<string, string> dictMailboxGuid)
        {
            // Fills dictMailboxGuid with the PrimarySmtpAddress and Guid values that
            // CmdletWrapper.GetAllObjectsValuesWithNames collects for each mailbox in the named
            // database. ResultSize unlimited asks for all mailboxes instead of the cmdlet's
            // default cap. Returns that helper's result, or false when anything throws.
            bool bRet = true;
            // The property names to collect, in this order; the same list is passed on both paths.
            List<string> arsObject = new List<string>();
            arsObject.Add("PrimarySmtpAddress");
            arsObject.Add("Guid");

            // Init and Uninit bracket the whole method; because the catch handles every exception,
            // control always reaches Uninit at the end.
            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    bRet = CmdletWrapper.GetAllObjectsValuesWithNames("Get-Mailbox -database \"" + EscapeArgument(dbName) + "\" -ResultSize unlimited", ref arsObject, ref dictMailboxGuid);
                }
                else
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox");
                    command.AddParameter("database", dbName);
                    command.AddParameter("ResultSize", "unlimited");

                    powerShellInstance.Commands = command;

                    bRet = CmdletWrapper.GetAllObjectsValuesWithNames(powerShellInstance, ref arsObject, ref dictMailboxGuid);
                }
            }
            catch (Exception errMsg)
            {
                bRet = false;
                utilDebug.LogException(errMsg, "StoreDB::GetMailboxWithGUID()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;
            }

            cmdletWrapper.Uninit(false);
            return bRet;
        }
		
		/// <summary>
		/// Splits dbName on commas and treats each part as a recipient identity, expanding
		/// distribution groups into their members and collecting mailbox PrimarySmtpAddress and
		/// Guid values into dictMailboxGuid. It loads every group address once, removes duplicate
		/// input, walks the list looking up members of each group, drops the groups, then runs one
		/// Get-Mailbox per remaining entry. Returns false if any mailbox lookup fails or anything
		/// throws.
		/// </summary>
		public static bool GetMailboxWithNames(string dbName, ref Dictionary<string, string> dictMailboxGuid)
        {
			bool bRet = true;
            List<string> arsObject = new List<string>();
            arsObject.Add("PrimarySmtpAddress");
            arsObject.Add("Guid");

            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
				// Step1:  Get all the groups in current domain, put them to list GroupDisplayNames
                string[] arrDbNames = dbName.Split(new char[] { ',' });
				List<string> GroupDisplayNames = new List<string>() ;
				// Group addresses are fetched once up front, so each entry can be classified with
				// an in-memory Contains check instead of a query per entry.
				String cmdlet = "Get-DistributionGroup -ResultSize unlimited" ;				
				if(CmdletWrapper.m_bConfigureLocalCall)
				{
					// bRet is overwritten by each later group lookup; the mailbox lookups below
					// then keep any failure.
					bRet = CmdletWrapper.GetAllDistributionGroupNames(cmdlet, "PrimarySmtpAddress", ref GroupDisplayNames);											
				}
				else
				{
					PSCommand command = new PSCommand();
					command.AddCommand("Get-DistributionGroup");
					command.AddParameter("ResultSize", "unlimited");
					
					powerShellInstance.Commands = command ;					
					bRet = CmdletWrapper.GetAllDistributionGroupNames(powerShellInstance, "PrimarySmtpAddress", ref GroupDisplayNames);					
				}

				List<string> strSearchMailbox = new List<string>() ;
				List<string> strSearchGroup = new List<string>() ;
				// Split never returns an empty array, so this test always passes and
				// strSearchMailbox gets at least one entry, letting the do-while read index 0;
				// e.g. an empty dbName gives one empty entry. Split does not trim, so a space
				// after a comma stays part of the next name.
				if(arrDbNames.Length > 0)
				{
					foreach (String strName in arrDbNames)
					{
						// Duplicates are dropped keeping first-seen order, e.g. a@x,g@x,a@x
						// becomes a@x, g@x. List.Contains compares strings with case, so A@x and
						// a@x are both kept.
						if(!strSearchMailbox.Contains(strName.ToString()))
							strSearchMailbox.Add(strName.ToString());
					}

					// index walks a list that may grow while it is walked: the bound is re-read
					// after each pass, so any entries the member lookup adds to strSearchMailbox
					// are visited too, and a group among them is checked and expanded the same
					// way.
					int index = 0;
					// Step2:  For every element in strSearchMailbox, see if it's a group
					do
					{
						String element = strSearchMailbox[index] ;

						// For all groups list in list GroupDisplayNames, check if the element is one of the groups.
						// If the element IS a group, move the element to list strSearchGroup and add group's members to strSearchMailbox.
						if(GroupDisplayNames.Contains(element.ToString()))
						{				
							// strSearchMailbox itself is passed by ref as the output list, so
							// whatever the lookup adds becomes part of the walk.
							cmdlet = "Get-DistributionGroupMember -identity \""+ EscapeArgument(element) +"\" -ResultSize unlimited";
							if(CmdletWrapper.m_bConfigureLocalCall)
							{
								bRet = CmdletWrapper.GetAllDistributionGroupNames(cmdlet, "PrimarySmtpAddress", ref strSearchMailbox);											
							}
							else
							{
								PSCommand command = new PSCommand();
								command.AddCommand("Get-DistributionGroupMember");
								command.AddParameter("identity", element);
								command.AddParameter("ResultSize", "unlimited");
								
								powerShellInstance.Commands = command ;					
								bRet = CmdletWrapper.GetAllDistributionGroupNames(powerShellInstance, "PrimarySmtpAddress", ref strSearchMailbox);					
							}	

							// The group is remembered and removed only after the walk; removing it
							// here would shift the entries behind index.
							strSearchGroup.Add(element.ToString()) ;
						}
						index++ ;
					}while(strSearchMailbox.Count > index);
					
					// List.Remove drops the first match for each recorded group; e.g. if expanding
					// g@x adds b@x and c@x, the list a@x, g@x, b@x, c@x becomes a@x, b@x, c@x.
					foreach (String tmpName in strSearchGroup)
					{
						strSearchMailbox.Remove(tmpName.ToString()) ;				
					}
				}

				// Only the number of entries is logged, not the entries themselves.
				utilDebug.LogMsg("Contents of strSearchMailbox.txt : " + strSearchMailbox.Count,"hookE15Store.Main()");

				if (strSearchMailbox.Count > 0)
				{
					foreach (String item in strSearchMailbox)
					{			
						// The string path escapes each entry; the PSCommand path passes it as a
						// parameter value.
						if (CmdletWrapper.m_bConfigureLocalCall)
						{
							cmdlet = "Get-Mailbox -identity \"" + EscapeArgument(item) + "\" -ResultSize unlimited";							
							// Each remaining entry is a separate Get-Mailbox call, so n addresses
							// cost n round trips. A failed lookup makes bRet false.
							bRet = CmdletWrapper.GetAllObjectsValuesWithMailboxNames(cmdlet, ref arsObject, ref dictMailboxGuid) && bRet;
						}
						else
						{
							PSCommand command = new PSCommand();
							command.AddCommand("Get-Mailbox");
							command.AddParameter("identity", item);
							command.AddParameter("ResultSize", "unlimited");

							powerShellInstance.Commands = command;

							// The lookup is on the left of && so it still runs for later entries
							// after an earlier failure; with the operands swapped, every lookup
							// after the first failure would be skipped.
							bRet = CmdletWrapper.GetAllObjectsValuesWithMailboxNames(powerShellInstance, ref arsObject, ref dictMailboxGuid) && bRet;
						}
                    }
				}
				
            }
            catch (Exception errMsg)
            {
                // Any exception, e.g. a null dbName at Split, ends the whole walk with false;
                // whatever the helpers already put into dictMailboxGuid is not undone here.
                bRet = false;
                utilDebug.LogException(errMsg, "StoreDB::GetMailboxWithGUID()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;
            }

            cmdletWrapper.Uninit(false);
            return bRet;
        }

        /// <summary>
        /// Same as GetMailboxWithGUID but with the PublicFolder switch, so it collects the public
        /// folder mailboxes held in the named database.
        /// </summary>
        public static bool GetPublicFolderWithGUID(string dbName, ref Dictionary<string, string> dictMailboxGuid)
        {
            bool bRet = true;
            List<string> arsObject = new List<string>();
            arsObject.Add("PrimarySmtpAddress");
            arsObject.Add("Guid");

            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
					//Exchange 2010/2013
                    bRet = CmdletWrapper.GetAllObjectsValuesWithNames("Get-Mailbox  -PublicFolder -database \"" + EscapeArgument(dbName) + "\" -ResultSize unlimited", ref arsObject, ref dictMailboxGuid);
                }
                else
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox");
                    // PublicFolder is a switch with no value, matching -PublicFolder on the string
                    // path.
                    command.AddParameter("PublicFolder");
                    command.AddParameter("database", dbName);
                    command.AddParameter("ResultSize", "unlimited");

                    powerShellInstance.Commands = command;

                    bRet = CmdletWrapper.GetAllObjectsValuesWithNames(powerShellInstance, ref arsObject, ref dictMailboxGuid);
                }
            }
            catch (Exception errMsg)
            {
                bRet = false;
                utilDebug.LogException(errMsg, "StoreDB::GetPublicFolderWithGUID()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;
            }

            cmdletWrapper.Uninit(false);
            return bRet;
        }

        /// <summary>
        /// Returns what CmdletWrapper.GetAllObjectsName builds from the PrimarySmtpAddress of each
        /// mailbox in the database and echoes it to the console. If anything throws, the empty
        /// string it started with is returned.
        /// </summary>
        public static string GetMailboxList(string dbName)
        {
            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            string mailboxList = "";
            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
					//Exchange 2010/2013
                    mailboxList = CmdletWrapper.GetAllObjectsName("Get-Mailbox -database \"" + EscapeArgument(dbName) + "\" -ResultSize unlimited", "PrimarySmtpAddress");
                }
                else
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox");
                    command.AddParameter("database", dbName);
                    command.AddParameter("ResultSize", "unlimited"); 
					
                    
					powerShellInstance.Commands = command;
                    mailboxList = CmdletWrapper.GetAllObjectsName(powerShellInstance, "PrimarySmtpAddress");
                }

                Console.WriteLine("dbName = {0}, mailboxList = {1}", dbName, mailboxList);

            }
            catch (System.Exception errMsg)
            {
                utilDebug.LogException(errMsg, "StoreDB::GetMailboxList()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;
            }
            cmdletWrapper.Uninit(false);

            return mailboxList;
        }

        /// <summary>
        /// Same as GetMailboxList but with the PublicFolder switch; an exception also leaves the
        /// empty starting string as the result.
        /// </summary>
        public static string GetPublicFolderList(string dbName)
        {
            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            string publicFolderList = "";
            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
					//Exchange 2010
                    publicFolderList = CmdletWrapper.GetAllObjectsName("Get-Mailbox -PublicFolder -database \"" + EscapeArgument(dbName) + "\" -ResultSize unlimited", "PrimarySmtpAddress");
                }
                else
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox");
                    command.AddParameter("PublicFolder");
                    command.AddParameter("database", dbName);
                    command.AddParameter("ResultSize", "unlimited");

                    powerShellInstance.Commands = command;
                    publicFolderList = CmdletWrapper.GetAllObjectsName(powerShellInstance, "PrimarySmtpAddress");
                }

                Console.WriteLine("dbName = {0}, publicFolderList = {1}", dbName, publicFolderList);
            }
            catch (System.Exception errMsg)
            {
                utilDebug.LogException(errMsg, "StoreDB::GetPublicFolderList()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;
            }
            cmdletWrapper.Uninit(false);
            return publicFolderList;
        }


        /// <summary>
        /// Obtains a recipient type from an SMTP address.
        /// </summary>
        /// <param name="smtpAddress"> SMTP address</param>
        /// <returns>Recipient type. 0: Others, 1: Mailbox, 2: Group</returns>
        public static int GetRecipientType(string smtpAddress)
        {
            // Starts at 0, so no result, no RecipientType, a type that is neither mailbox nor
            // group, or a failed query all report Others.
            int recipientType = 0;
            CmdletWrapper cmdletWrapper = new CmdletWrapper();
            cmdletWrapper.Init(false);

            PowerShell powerShellInstance = PowerShell.Create();
            try
            {
                ICollection<PSObject> recipient = null;
                string cmdlet = "Get-Recipient -Identity \"" + EscapeArgument(smtpAddress) + "\"";
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    recipient = CmdletWrapper.Invoke(cmdlet);
                }
                else
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Recipient");
                    command.AddParameter("Identity", smtpAddress);

                    powerShellInstance.Commands = command;
                    recipient = CmdletWrapper.Invoke(powerShellInstance);
                }
                // The first object with a non-null RecipientType decides and objects without one
                // are skipped. Matching is by substring with the mailbox test first: UserMailbox
                // gives 1, a value containing Group, e.g. MailUniversalDistributionGroup, gives 2,
                // and e.g. MailContact stays 0.
                foreach (PSObject psMailboxInfo in recipient)
                {
                    PSPropertyInfo info = psMailboxInfo.Properties["RecipientType"];
                    if (null != info && null != info.Value)
                    {
                        if (info.Value.ToString().Contains("UserMailbox"))
                        {
                            recipientType = 1;
                        }
                        else if (info.Value.ToString().Contains("Group"))
                        {
                            recipientType = 2;
                        }
                        utilDebug.LogMsg("The smtp address type is: " + info.Value.ToString(), "GetRecipientType()");
                        break;
                    }
                }
            }
            catch (Exception errMsg)
            {
                recipientType = 0;
                utilDebug.LogException(errMsg, "StoreDB::GetRecipientType()");
            }
            finally
            {
                powerShellInstance.Dispose();
                powerShellInstance = null;

            }
            cmdletWrapper.Uninit(false);
            return recipientType;
        }

		/// <summary>
        /// Obtains a list of mailboxes from an SMTP addresses(include distribution group)
        /// </summary>
        /// <param name="smtpAddresses">SMTP addresses delimited with ','</param>
        /// <returns>List of CMailboxInfo</returns>
        public static List<CMailboxInfo> GetMailboxInfoList(string smtpAddresses)
        {
            List<CMailboxInfo> mailboxInfoList = new List<CMailboxInfo>();
            char[] separators = { ',' };
            // RemoveEmptyEntries drops empty parts, e.g. a@x,,b@x gives two addresses; parts are
            // not trimmed, so a space after a comma is passed on to the lookups.
            string[] smtpAddressArray = smtpAddresses.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string smtpAddress in smtpAddressArray)
            {
                // Each address first costs a Get-Recipient query; addresses classified as 0 add
                // nothing and are not logged here.
                int recipientType = GetRecipientType(smtpAddress);
                if (recipientType == 2)
                {
                    // A new processedGroups set per address means groups are only tracked within
                    // one expansion; a group named twice in the input is queried twice, and the
                    // pair check below keeps its members from repeating in the result.
                    List<CMailboxInfo> mailboxInfoGroup = GetGroupMailboxes(smtpAddress, new HashSet<string>());
                    foreach (CMailboxInfo mailbox in mailboxInfoGroup)
                    {
                        // Entries count as equal only when both SMTP address and GUID match; Any
                        // is a linear scan, so building the list costs time quadratic in its
                        // length.
                        if (!mailboxInfoList.Any(m => m.PrimarySmtpAddress == mailbox.PrimarySmtpAddress && m.MailboxGuid == mailbox.MailboxGuid))
                        {
                            mailboxInfoList.Add(mailbox);
                        }
                    }
                }
                else if (recipientType == 1)
                {
                    string primarySmtpAddress;
                    string guid;
                    // A mailbox that cannot be looked up adds no entry.
                    bool bFound = GetMailboxInfo(smtpAddress, out primarySmtpAddress, out guid);
                    CMailboxInfo mailboxInfo = new CMailboxInfo
                    {
                        PrimarySmtpAddress = primarySmtpAddress,
                        MailboxGuid = guid
                    };
                    // A failed lookup leaves both outputs empty, so bFound is checked as well as
                    // the pair test before adding.
                    if (bFound && !mailboxInfoList.Any(m => m.PrimarySmtpAddress == mailboxInfo.PrimarySmtpAddress && m.MailboxGuid == mailboxInfo.MailboxGuid))
                        mailboxInfoList.Add(mailboxInfo);
                }
            }
            // Order follows the input, with group members in the order GetGroupMailboxes returned
            // them.
            return mailboxInfoList;
        }

        /// <summary>
        /// Recursively obtains the members of a distrubution group form a SMTP address.
        /// </summary>
        /// <param name="smtpAddress">distribution group SMTP address</param>
        /// <param name="processedGroups">the processed groups in the loop</param>
        /// <returns>group member mailboxs</returns>
        public static List<CMailboxInfo> GetGroupMailboxes(string smtpAddress, HashSet<string> processedGroups)
        {
            utilDebug.LogFuncCallIn("The group smtp address is: " + smtpAddress, "StoreDB.cs");
            List<CMailboxInfo> mailboxInfoList = new List<CMailboxInfo>();
            // processedGroups is shared by the whole recursion and checked before any query: a
            // group already in it returns an empty list, so a cycle such as A containing B
            // containing A stops at the second visit of A. The address is added before the query,
            // so a group whose query fails is not retried later in the same expansion.
            if (!(processedGroups.Contains(smtpAddress)))
            {
                processedGroups.Add(smtpAddress);
                // Each level opens its own CmdletWrapper and PowerShell instance and keeps them
                // during its recursive calls, so a chain of n nested groups holds n of each at the
                // deepest point.
                CmdletWrapper cmdletWrapper = new CmdletWrapper();
                cmdletWrapper.Init(false);

                PowerShell powerShellInstance = PowerShell.Create();
                try
                {
                    ICollection<PSObject> distributionMembers = null;
                    string cmdlet = "Get-DistributionGroupMember -Identity \"" + EscapeArgument(smtpAddress) + "\" -ResultSize Unlimited";
                    utilDebug.LogMsg("Run command: " + cmdlet, "GetGroupMailboxes()");
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        distributionMembers = CmdletWrapper.Invoke(cmdlet);
                    }
                    else
                    {
                        PSCommand command = new PSCommand();
                        command.AddCommand("Get-DistributionGroupMember");
                        command.AddParameter("Identity", smtpAddress);
                        command.AddParameter("ResultSize", "Unlimited");
                        powerShellInstance.Commands = command;
                        distributionMembers = CmdletWrapper.Invoke(powerShellInstance);
                    }
                    foreach (PSObject psMailboxInfo in distributionMembers)
                    {
                        // Members are classified by substring as in GetRecipientType. Mailbox
                        // members supply PrimarySmtpAddress and Guid straight from the member
                        // object, with no extra Get-Mailbox call, and are skipped if either is
                        // null.
                        PSPropertyInfo recipientInfo = psMailboxInfo.Properties["RecipientType"];
                        if (null != recipientInfo && null != recipientInfo.Value)
                        {
                            if (recipientInfo.Value.ToString().Contains("UserMailbox"))
                            {
                                PSPropertyInfo smtpInfo = psMailboxInfo.Properties["PrimarySmtpAddress"];
                                PSPropertyInfo guidInfo = psMailboxInfo.Properties["Guid"];
                                if (null != smtpInfo && null != smtpInfo.Value && null != guidInfo && null != guidInfo.Value)
                                {
                                    CMailboxInfo mailboxInfo = new CMailboxInfo
                                    {
                                        PrimarySmtpAddress = smtpInfo.Value.ToString(),
                                        MailboxGuid = guidInfo.Value.ToString()
                                    };
                                    // This duplicate check covers the direct members of this group
                                    // only.
                                    if (!mailboxInfoList.Any(m => m.PrimarySmtpAddress == mailboxInfo.PrimarySmtpAddress && m.MailboxGuid == mailboxInfo.MailboxGuid))
                                    {
                                        mailboxInfoList.Add(mailboxInfo);
                                        utilDebug.LogMsg("Get the mailbox: " + smtpInfo.Value.ToString(), "StoreDB.cs");
                                    }
                                }
                            }
                            else if (recipientInfo.Value.ToString().Contains("Group"))
                            {
                                PSPropertyInfo groupSmtpInfo = psMailboxInfo.Properties["PrimarySmtpAddress"];
                                // A nested group with a missing or empty address is skipped rather
                                // than recursed into.
                                if (null != groupSmtpInfo && null != groupSmtpInfo.Value && !string.IsNullOrEmpty(groupSmtpInfo.Value.ToString()))
                                {
                                    utilDebug.LogMsg("Get the nested group: " + groupSmtpInfo.Value.ToString(), "StoreDB.cs");
                                    // Nested results are appended without the pair check, so a
                                    // mailbox reached through two nested groups can appear twice
                                    // here; GetMailboxInfoList filters such repeats.
                                    List<CMailboxInfo> tmpMailboxInfoList = GetGroupMailboxes(groupSmtpInfo.Value.ToString(), processedGroups);
                                    mailboxInfoList.AddRange(tmpMailboxInfoList);
                                }
                            }
                        }
                    }
                }
                catch (Exception errMsg)
                {
                    // Only the message is logged; members gathered before the failure are still
                    // returned.
                    utilDebug.LogMsg(errMsg.Message, "***  StoreDB::GetGroupMailboxes()");
                }
                finally
                {
                    powerShellInstance.Dispose();
                    powerShellInstance = null;
                }
                cmdletWrapper.Uninit(false);
            }
            else
            {
                utilDebug.LogMsg("The group has been expanded in previous loop:  " + smtpAddress, "StoreDB.cs");
            }
            return mailboxInfoList;
        }

        /// <summary>
        /// Obtains a mailbox info from a display name.
        /// </summary>
        /// <param name="strDisplayName">mailbox display name</param>
        /// <param name="strSmtpAddress">output SMTP address</param>
        /// <param name="strGuid">output mailbox guid</param>
        /// <returns>true:success,false:failure</returns>
        public static bool GetMailboxInfo(string strDisplayName, out string strSmtpAddress, out string strGuid)
        {
            // Looks up one mailbox by identity and returns its PrimarySmtpAddress and Guid as
            // text. Both outputs are set to empty strings first, so they are defined on every
            // return, including the early one when Init fails.
            utilDebug.LogFuncCallIn("StoreDB::GetMailboxInfo()", "StoreDB.cs");
            bool bRet = false;
            bool cmdletInit = false;
            CmdletWrapper cmdletWrapper = null;
            strSmtpAddress = "";
            strGuid = "";
            PowerShell powerShellInstance = null;
            try
            {
                cmdletWrapper = new CmdletWrapper();
                // Here the Init result is checked; on failure the method returns false, and the
                // finally block still runs with a null PowerShell instance.
                cmdletInit = cmdletWrapper.Init(false);
                if (!cmdletInit)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper failed", "StoreDB.cs");
                    return false;
                }

                string cmdlet = "Get-Mailbox -Identity \"" + EscapeArgument(strDisplayName) + "\"";
                utilDebug.LogMsg(cmdlet, "StoreDB.cs");
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    ICollection<PSObject> psObjectMailbox = CmdletWrapper.Invoke(cmdlet);
                    // The first object with both properties non-null wins; if none qualifies, the
                    // outputs stay empty and the result is false.
                    if (psObjectMailbox.Count > 0)
                    {
                        foreach (PSObject psMailboxInfo in psObjectMailbox)
                        {
                            PSPropertyInfo smtpInfo = psMailboxInfo.Properties["PrimarySmtpAddress"];
                            PSPropertyInfo guidInfo = psMailboxInfo.Properties["Guid"];
                            if (null != smtpInfo && null != smtpInfo.Value && null != guidInfo && null != guidInfo.Value)
                            {
                                strSmtpAddress = smtpInfo.Value.ToString();
                                strGuid = guidInfo.Value.ToString();
                                utilDebug.LogMsg("SmtpAddress: " + strSmtpAddress + "; guid: " + strGuid, "StoreDB.cs");
                                bRet = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The PowerShell instance is created only on this path, which is why finally
                    // checks it for null.
                    powerShellInstance = PowerShell.Create();
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox").AddParameter("Identity", strDisplayName);
                    powerShellInstance.Commands = command;
                    ICollection<PSObject> psObjectMailbox = CmdletWrapper.Invoke(powerShellInstance);
                    if (psObjectMailbox.Count > 0)
                    {
                        foreach (PSObject psMailboxInfo in psObjectMailbox)
                        {
                            PSPropertyInfo smtpInfo = psMailboxInfo.Properties["PrimarySmtpAddress"];
                            PSPropertyInfo guidInfo = psMailboxInfo.Properties["Guid"];
                            if (null != smtpInfo && null != smtpInfo.Value && null != guidInfo && null != guidInfo.Value)
                            {
                                strSmtpAddress = smtpInfo.Value.ToString();
                                strGuid = guidInfo.Value.ToString();
                                utilDebug.LogMsg("SmtpAddress: " + strSmtpAddress + "; guid: " + strGuid, "StoreDB.cs");
                                bRet = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception errMsg)
            {
                utilDebug.LogException(errMsg, "StoreDB::GetMailboxInfo()");
            }
            finally
            {
                if (powerShellInstance != null)
                    powerShellInstance.Dispose();
                powerShellInstance = null;
            }
            // Uninit runs only when Init succeeded; the early return above skips it.
            if (cmdletInit)
            {
                cmdletWrapper.Uninit(false);
            }
            utilDebug.LogFuncCallOut("StoreDB::GetMailboxInfo()", "StoreDB.cs");
            return bRet;
        }

        // Escapes a value placed inside a double-quoted PowerShell argument.
        private static string EscapeArgument(string strValue)
        {
            // null passes through unchanged; when concatenated into a command string by the
            // callers, it adds no text.
            if (strValue == null)
                return null;
            // Backtick is PowerShell's escape character inside double quotes, so it is doubled
            // first; doing it later would also double the backticks added for the other
            // characters. $ is escaped to stop variable expansion, and straight and typographic
            // double quotes so the value cannot close the argument. Example: a"b$c becomes
            // a`"b`$c.
            return strValue.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"").Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }
    }
}
