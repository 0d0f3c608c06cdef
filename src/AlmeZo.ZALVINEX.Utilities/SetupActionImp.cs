/*
 * Runs Exchange setup steps by building PowerShell command strings and passing them to
 * CmdletWrapper.Invoke. The steps cover transport agent registration, report mailbox and database
 * creation, mailbox permissions, role assignments and client access encryption. The constructor
 * initializes a CmdletWrapper and stores the outcome in bInitWrapperSuccess, which most public
 * methods check before running anything; the finalizer uninitializes the wrapper only when that
 * flag is set. Caller-supplied values pass through EscapePSString before being placed inside
 * double quotes. Action methods return true when Invoke completes without throwing and log any
 * exception; the query helpers read properties from the first returned PSObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Net; // for GetHostName()
using System.Threading; // for sleep

//<summary>Provides wrapper for setup actions</summary>

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// GuidAttribute fixes the COM GUID of this ISetupAction implementation, so the class keeps the
    /// same identity for COM interop.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("e8bcaf39-7e4f-3534-904f-286fd269e53f")]
    public class SetupActionImp : ISetupAction
    { 
        /// <summary>
        /// Gate for every guarded method. It becomes true only after Init succeeds, and the
        /// finalizer uses it to decide whether Uninit is needed.
        /// </summary>
        private bool bInitWrapperSuccess;
        /// <summary>
        /// Instance wrapper used only for Init and Uninit. Commands themselves go through the
        /// static CmdletWrapper.Invoke.
        /// </summary>
        CmdletWrapper m_CmdWrapper;

        /// <summary>
        /// Constructor of SetupActionImp
        /// </summary>
        public SetupActionImp()
        {
            // Construction never throws to the caller. Any failure is logged and leaves
            // bInitWrapperSuccess false, so guarded methods later return false without running
            // commands.
            utilDebug.LogFuncCallIn("SetupActionImp::SetupActionImp()");

            // Set before the try so the flag is false even when the CmdletWrapper constructor
            // itself throws.
            bInitWrapperSuccess = false;

            try
            {
                m_CmdWrapper = new CmdletWrapper();
                // The flag is assigned here, before the $ConfirmPreference call. If that later
                // Invoke throws, the flag is already true and the finalizer still calls Uninit.
                bInitWrapperSuccess = m_CmdWrapper.Init(true);
                if (bInitWrapperSuccess == true)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper ok; set $ConfirmPreference to None");

                    // Setting $ConfirmPreference to None suppresses automatic confirmation
                    // prompts. Without it, cmdlets such as Remove-Mailbox could wait for
                    // interactive input during setup.
                    CmdletWrapper.Invoke("$ConfirmPreference = \"None\"");
                }
                else
                {
                    utilDebug.LogOpFail("Init cmdlet wrapper fail");
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::SetupActionImp()");
        }

        /// <summary>
        /// Destructor of SetupActionImp
        /// </summary>
        ~SetupActionImp()
        {
            // Runs on the finalizer thread at an unpredictable time. When the flag is true,
            // m_CmdWrapper is guaranteed non-null, because the flag can only be set through that
            // object.
            if (bInitWrapperSuccess == true)
            {
                m_CmdWrapper.Uninit(true);
            }
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted PowerShell string
        /// </summary>
        private static string EscapePSString(string strValue)
        {
            // Null passes through unchanged. The callers then concatenate it into the command as
            // an empty value between the quotes.
            if (strValue == null)
            {
                return strValue;
            }

            // Backtick is PowerShell's escape character, so it must be doubled first; otherwise
            // the backticks added by later replacements would themselves be doubled. Example:
            // a"b$c becomes a`"b`$c. Typographic quotes are escaped because PowerShell also treats
            // them as string delimiters, and $ is escaped to stop variable expansion.
            return strValue.Replace("`", "``")
                .Replace("\"", "`\"")
                .Replace("\u201C", "`\u201C")
                .Replace("\u201D", "`\u201D")
                .Replace("\u201E", "`\u201E")
                .Replace("$", "`$");
        }

        /// <summary>
        /// Install transport agent
        /// </summary>
        public bool InstallTransportAgent(string strAgentID, string strAgentFactory, string strAssemblyPath)
        {
            // Stays false when the wrapper failed to initialize or Invoke throws. True means only
            // that the command ran without an exception.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::InstallTransportAgent");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Produces Install-TransportAgent -Name "<id>" -TransportAgentFactory
                    // "<factory>" -AssemblyPath "<path>", with each value escaped for a
                    // double-quoted string.
                    string strCommand = "Install-TransportAgent -Name \"" + EscapePSString(strAgentID)
                        + "\" -TransportAgentFactory \"" + EscapePSString(strAgentFactory)
                        + "\" -AssemblyPath \"" + EscapePSString(strAssemblyPath) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    // The returned collection is ignored. Success depends only on whether Invoke
                    // throws.
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::InstallTransportAgent");

            return bRet;
        }

        /// <summary>
        /// Uninstall transport agent
        /// </summary>
        public bool UninstallTransportAgent(string strAgentID)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::UninstallTransportAgent");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // The agent is addressed by -Identity, using the same identifier that
                    // InstallTransportAgent registered through -Name.
                    string strCommand = "Uninstall-TransportAgent -Identity \"" + EscapePSString(strAgentID) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::UninstallTransportAgent");

            return bRet;
        }
       

        /// <summary>
        /// Enable transport agent
        /// </summary>
        public bool EnableTransportAgent(string strAgentID)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::EnableTransportAgent");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Same pattern as UninstallTransportAgent: one escaped -Identity argument, and
                    // the output is ignored.
                    string strCommand = "Enable-TransportAgent -Identity \"" + EscapePSString(strAgentID) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;

                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::EnableTransportAgent");

            return bRet;
        }

        /// <summary>
        /// Disable transport agent
        /// </summary>
        public bool DisableTransportAgent(string strAgentID)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::DisableTransportAgent");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Mirror of EnableTransportAgent. The result is true whenever Invoke does not
                    // throw.
                    string strCommand = "Disable-TransportAgent -Identity \"" + EscapePSString(strAgentID) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;

                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::DisableTransportAgent");

            return bRet;
        }

        /// <summary>
        /// Set transport agent priority
        /// </summary>
        public bool SetTransportAgentPriority(string strAgentID, int iPriority)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::SetTransportAgentPriority");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // The integer is placed unquoted after -Priority. For example, 3 yields
                    // "-Priority 3" and -1 yields "-Priority -1".
                    string strPriority = iPriority.ToString();

                    string strCommand = "Set-TransportAgent -Identity \"" + EscapePSString(strAgentID) + "\" -Priority " + strPriority;

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::SetTransportAgentPriority");

            return bRet;
        }

        /// <summary>
        /// Create EUQ report mailbox
        /// </summary>
        public bool CreateEUQMailbox(
            string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::CreateEUQMailbox");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Filled in by one of the two database helpers below and then used for the
                    // -Database argument.
                    string strReportMailboxDatabaseName = null;
                    bool bGetDatabase = false;

                    // On Exchange 2010 or 2013, a dedicated report database named after this
                    // machine is created or reused. On any other version, the first existing
                    // database on this machine is used instead.
                    if ((ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) ||
                        (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013))
                    {
                        bGetDatabase = CreateEUQMailboxDatabase(out strReportMailboxDatabaseName);
                    }
                    else
                    {
                        bGetDatabase = GetFirstMailboxDatabase(out strReportMailboxDatabaseName);
                    }

                    // A false result from either helper skips every mailbox command, and the
                    // method returns false after logging.
                    if (bGetDatabase == true)
                    {
                        string strCommand = null;

                        // An existing AD account is mailbox-enabled in place. Otherwise a new room
                        // mailbox is created, which also creates the account.
                        if (IsADUserExist(strReportMailboxName) == true)
                        {
                            strCommand = "Enable-Mailbox -Identity \"" + EscapePSString(strReportMailboxName)
                                + "\" -Database \"" + EscapePSString(strReportMailboxDatabaseName) + "\"";
                            utilDebug.LogMsg("Executing command: " + strCommand);
                            CmdletWrapper.Invoke(strCommand);
                        }
                        else
                        {
                            strCommand = "New-Mailbox -Database \"" + EscapePSString(strReportMailboxDatabaseName)
                                + "\" -UserPrincipalName \"" + EscapePSString(strReportMailboxName) + "@" + EscapePSString(strExchangeDomain)
                                + "\" -Name \"" + EscapePSString(strReportMailboxName) + "\" -OrganizationalUnit \""
                                + EscapePSString(strOrganizationalUnit) + "\" -Room";

                            utilDebug.LogMsg("Executing command: " + strCommand);
                            CmdletWrapper.Invoke(strCommand);
                        }

                        // Runs against the mailbox just enabled or created. Its output is not
                        // inspected, so only an exception turns the result into false.
                        strCommand = "Test-MapiConnectivity -Identity \"" + EscapePSString(strReportMailboxName) + "\"";
                        utilDebug.LogMsg("Executing command: " + strCommand);
                        CmdletWrapper.Invoke(strCommand);

                        bRet = true;
                    }
                    else
                    {
                        utilDebug.LogOpFail("Failed to retrieve mailbox database");
                    }
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailbox");

            return bRet;
        }

        /// <summary>
        /// Delete EUQ report mailBox
        /// </summary>
        public bool DeleteEUQMailbox(string strReportMailboxName)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::DeleteEUQMailbox");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Removes the mailbox named by the argument. Like the other action methods,
                    // the return value reflects only whether Invoke threw.
                    string strCommand = "Remove-Mailbox -Identity \"" + EscapePSString(strReportMailboxName) + "\" -Permanent $true";
                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::DeleteEUQMailbox");

            return bRet;
        }
        /// <summary>
        /// Check whether the user exsits in AD
        /// </summary>
        public bool IsADUserExist(string strUserName)
        {
            // Not gated by bInitWrapperSuccess and has no catch. An exception from Invoke
            // propagates to the caller, and in the guarded methods it lands in their catch blocks.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::IsADUserExist");

           string strCommand =  "Get-User -Identity \"" + EscapePSString(strUserName) + "\"";

            utilDebug.LogMsg("Executing command: " + strCommand);
            ICollection<PSObject> results = CmdletWrapper.Invoke(strCommand);
            // Any returned object counts as found. Properties of the result are not examined.
            if (results.Count > 0)
            {
                utilDebug.LogMsg("Found user " + strUserName + " in AD");
                bRet = true;
            }
            else
            {
                utilDebug.LogMsg("Cannot find user " + strUserName + " in AD");
            }
            

            utilDebug.LogFuncCallOut("SetupActionImp::IsADUserExist");

            return bRet;
        }

        /// <summary>
        /// Get First Mailbox Database from Exchange server
        /// </summary>
        public bool GetFirstMailboxDatabase(out string strFirstMailboxDatabaseName)
        {
            // Uses the local machine name as the Exchange server to query.
            string strMachineName = Environment.MachineName;
            return GetFirstMailboxDatabaseEx(strMachineName, out strFirstMailboxDatabaseName);
        }

        /// <summary>
        /// Has no initialization check or catch. An exception from Invoke propagates, and an empty
        /// result returns false with the out value null.
        /// </summary>
        public bool GetFirstMailboxDatabaseEx(string strServerName, out string strFirstMailboxDatabaseName)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::GetFirstMailboxDatabaseEx");

            string strCommand = "Get-MailboxDatabase -Server \"" + EscapePSString(strServerName) + "\"";
            utilDebug.LogMsg("Executing command: " + strCommand);
            
            ICollection<PSObject> results = CmdletWrapper.Invoke(strCommand);

            // Set after Invoke, so if Invoke throws the out value is never assigned in this
            // method.
            strFirstMailboxDatabaseName = null;

            if (results.Count > 0)
            {
                PSObject[] oPSObjs = new PSObject[results.Count];
                results.CopyTo(oPSObjs, 0);

                // Uses the version cached in CmdletWrapper.m_iExchVersion, not
                // ExchangeServer.GetExchangeVersion as the other methods do. Only the 2010 and
                // 2007 values produce a name.
                if (CmdletWrapper.m_iExchVersion == CmdletWrapper.eExchVersion.MSFT_EXCH_2010)
                {
                    utilDebug.LogMsg("Exchange 2010: No storage group, check database name only.");

                    // Only the first database returned is used. Later ones are ignored.
                    string sDB = oPSObjs[0].Properties["Name"].Value.ToString();
                    strFirstMailboxDatabaseName = sDB;
                }
                else if (CmdletWrapper.m_iExchVersion == CmdletWrapper.eExchVersion.MSFT_EXCH_2007)
                {
                    utilDebug.LogMsg("Exchange 2007: Check storage group and database name.");

                    string sSG = oPSObjs[0].Properties["StorageGroup"].Value.ToString();

                    string sDB = oPSObjs[0].Properties["Name"].Value.ToString();

                    // On 2007 the identity includes the storage group. For example, storage group
                    // SG1 and database DB1 give SG1\DB1.
                    strFirstMailboxDatabaseName = sSG + "\\" + sDB;
                }
                else
                {
                    utilDebug.LogMsg("Unknown Exchange server version.");
                }

                utilDebug.LogMsg("Get mailbox database: " + strFirstMailboxDatabaseName);

                bRet = true;
            }
            else
            {
                utilDebug.LogOpFail("No mailbox database has been found on server " + strServerName);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetFirstMailboxDatabaseEx");

            return bRet;
        }

        /// <summary>
        /// Create EUQ report mailbox database
        /// </summary>
        public bool CreateEUQMailboxDatabase(out string strNewMailboxDatabaseName)
        {
            // Passes the local machine name both as the suffix of the database name and as the
            // server to create it on.
            string strMachineName = Environment.MachineName;
            return CreateEUQMailboxDatabaseEx(strMachineName, strMachineName, out strNewMailboxDatabaseName);
        }

        public bool CreateEUQMailboxDatabaseEx(
            string strComputerName, string strServerName, out string strNewMailboxDatabaseName)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::CreateEUQMailboxDatabaseEx");

            bool bRet = false;
            // Cleared first so every early return leaves a defined out value.
            strNewMailboxDatabaseName = null;

            if (bInitWrapperSuccess == false)
            {
                utilDebug.LogOpFail("Init wrapper failed");
                utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailboxDatabaseEx");
                return false;
            }

            // The name is derived from the computer name, so each machine maps to one fixed
            // database. For example, MX01 gives EUQ_ReportDatabase_MX01.
            string strMailboxDatabaseName = "EUQ_ReportDatabase_" + strComputerName;

            try
            {
                string strCommand = "New-MailboxDatabase -Name \"" + EscapePSString(strMailboxDatabaseName) 
                    + "\"-Server \"" + EscapePSString(strServerName) + "\"";
                
                utilDebug.LogMsg("Executing command: " + strCommand);
                ICollection<PSObject> results = CmdletWrapper.Invoke(strCommand);

                // An empty result is logged as meaning the database already exists. Execution
                // continues and reuses that name instead of failing.
                if (results.Count == 0)
                {
                    utilDebug.LogMsg("EUQ report mailbox database already exist");
                }

                // The name is handed back before mounting, so it is set even if Mount-Database
                // then throws and the method returns false.
                strNewMailboxDatabaseName = strMailboxDatabaseName;

                //still have to mount the mailbox database!
                strCommand = "Mount-Database -Identity \"" + EscapePSString(strMailboxDatabaseName) + "\"";
                utilDebug.LogMsg("Executing command: " + strCommand);
                CmdletWrapper.Invoke(strCommand);

                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SetupActionImp::CreateEUQMailboxDatabaseEx()");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailboxDatabaseEx");

            return bRet;
        }

        /// <summary>
        /// Check whether the account holds the Exchange organization admin role
        /// </summary>
        public bool IsAccountHasExchangeAdminPrivilege(string strAccount)
        {
            // Not gated by bInitWrapperSuccess. An exception from Invoke or a missing Role
            // property propagates to the caller.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::IsAccountHasExchangeAdminPrivilege");

            string strCommand = "Get-ExchangeAdministrator -Identity \"" + EscapePSString(strAccount) + "\"";

            utilDebug.LogMsg("Executing command: " + strCommand);
            ICollection<PSObject> results = CmdletWrapper.Invoke(strCommand);

            if (results.Count > 0)
            {
                string strRole = null;

                PSObject[] oPSObjs = new PSObject[results.Count];
                results.CopyTo(oPSObjs, 0);

                // The loop runs to the end instead of stopping at a match, so every role is
                // logged. For example, roles ViewOnlyAdmin and OrgAdmin give true.
                for (int iIndex = 0; iIndex < oPSObjs.Length; iIndex++)
                {
                    strRole = oPSObjs[iIndex].Properties["Role"].Value.ToString();
                    // Only an exact, case-sensitive match on OrgAdmin grants the privilege.
                    if (strRole == "OrgAdmin")
                    {
                        bRet = true;
                    }
                    utilDebug.LogMsg("Got role: " + strRole);
                }
            }
            else
            {
                utilDebug.LogOpFail("No result returned for user " + strAccount);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::IsAccountHasExchangeAdminPrivilege");

            return bRet;
        }

        /// <summary>
        /// Create EUQ report mailbox on the given server
        /// </summary>
        public bool CreateEUQMailboxEx(
            string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit, string sServerName)
        {
            // Unlike CreateEUQMailbox, the final result comes from the AD presence check at the
            // end, not merely from the commands completing.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::CreateEUQMailboxEx");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    string strReportMailboxDatabaseName = null;
                    bool bGetDatabase = false;

                    // The version check is the same as in CreateEUQMailbox, but here the target
                    // server is passed in. The database name still comes from the local machine
                    // name while the database is created on sServerName.
                    if ((ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) ||
                        (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013))
                    {
                        string strMachineName = Environment.MachineName;
                        bGetDatabase = CreateEUQMailboxDatabaseEx(strMachineName, sServerName, out strReportMailboxDatabaseName);
                    }
                    else
                    {
                        bGetDatabase = GetFirstMailboxDatabaseEx(sServerName, out strReportMailboxDatabaseName);
                    }

                    if (bGetDatabase == true)
                    {
                        string strCommand = null;

                        if (IsADUserExist(strReportMailboxName) == true)
                        {
                            strCommand = "Enable-Mailbox -Identity \"" + EscapePSString(strReportMailboxName)
                                + "\" -Database \"" + EscapePSString(strReportMailboxDatabaseName) + "\"";
                            utilDebug.LogMsg("Executing command: " + strCommand);
                            CmdletWrapper.Invoke(strCommand);
                        }
                        else
                        {
                            strCommand = "New-Mailbox -Database \"" + EscapePSString(strReportMailboxDatabaseName)
                                + "\" -UserPrincipalName \"" + EscapePSString(strReportMailboxName) + "@" + EscapePSString(strExchangeDomain)
                                + "\" -Name \"" + EscapePSString(strReportMailboxName) + "\" -OrganizationalUnit \""
                                + EscapePSString(strOrganizationalUnit) + "\" -Room";

                            utilDebug.LogMsg("Executing command: " + strCommand);
                            CmdletWrapper.Invoke(strCommand);
                        }

                        strCommand = "Test-MapiConnectivity -Identity \"" + EscapePSString(strReportMailboxName) + "\"";
                        utilDebug.LogMsg("Executing command: " + strCommand);
                        CmdletWrapper.Invoke(strCommand);

                        // On 2010 and 2013 only, RPC encryption is turned off on the target server
                        // and SYSTEM is given full access to the new mailbox.
                        // AddPermissionToEUQMailbox's result is ignored.
                        if ((ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) ||
                            (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013))
                        {
                            strCommand = "Set-RpcClientAccess -Server \"" + EscapePSString(sServerName) + "\"-EncryptionRequired:$false";
                            utilDebug.LogMsg("Executing command: " + strCommand);
                            CmdletWrapper.Invoke(strCommand);

                            AddPermissionToEUQMailbox(strReportMailboxName, "SYSTEM");
                        }

                        // wait until the mailbox user shows up in AD
                        bRet = IsADUserExist(strReportMailboxName);
                        // The user is checked once, then up to 5 more times at 3-second intervals.
                        // That is at most six Get-User calls and about 15 seconds of sleeping
                        // before the method gives up and returns false.
                        int iRetry = 0;
                        while (!bRet && iRetry < 5)
                        {
                            Thread.Sleep(3000);
                            bRet = IsADUserExist(strReportMailboxName);
                            iRetry++;
                        }
                    }
                    else
                    {
                        utilDebug.LogOpFail("Failed to retrieve mailbox database");
                    }
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailboxEx");

            return bRet;
        }

        /// <summary>
        /// Runs the caller's command unescaped and without the initialization check. It returns the
        /// named property of the first result as a string, or an empty string when nothing comes
        /// back.
        /// </summary>
        public string GetClusterType(string command, string name)
        {
            // Returned unchanged when the command produces no objects.
            string retType = "";

            utilDebug.LogFuncCallIn("SetupActionImp::GetClusterType");

            ICollection<PSObject> results = CmdletWrapper.Invoke(command);

            if (results.Count > 0)
            {

                    PSObject[] oPSObjs = new PSObject[results.Count];
                    results.CopyTo(oPSObjs, 0);

                    // Only the first returned object is read, even when the command yields
                    // several.
                    retType = oPSObjs[0].Properties[name].Value.ToString();
             }
            else
            {
                utilDebug.LogOpFail(command + "failed to get: "+ name);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetClusterType,value:" + retType);

            return retType;
        }

        public bool AddImpersonatePrivilegeForExchangeServerGroup()
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::AddImpersonatePrivilegeForExchangeServerGroup()");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // The assignment name "ZalvinexImpersonate" must match the one the Remove method
                    // deletes.
                    string strCommand = "New-ManagementRoleAssignment -Role ApplicationImpersonation -SecurityGroup \"Exchange Servers\" -name \"ZalvinexImpersonate\"";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::AddImpersonatePrivilegeForExchangeServerGroup()");

            return bRet;
        }

        public bool RemoveImpersonatePrivilegeForExchangeServerGroup()
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::RemoveImpersonatePrivilegeForExchangeServerGroup()");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // -Confirm:$false suppresses the cmdlet's confirmation prompt explicitly, in
                    // addition to the $ConfirmPreference set in the constructor.
                    string strCommand = "Remove-ManagementRoleAssignment -identity \"ZalvinexImpersonate\"  -Confirm:$false ";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::RemoveImpersonatePrivilegeForExchangeServerGroup()");

            return bRet;
        }

        /// <summary>
        /// Passes the string to Invoke exactly as given, with no escaping. It returns true when no
        /// exception is thrown, whatever the command outputs.
        /// </summary>
        public bool ExecutePSCommand(string command)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::ExecutePSCommand()");

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    utilDebug.LogMsg("ExecutePSCommand: " + command);
                    CmdletWrapper.Invoke(command);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::ExecutePSCommand()");

            return bRet;
        }

        public bool AddPermissionToEUQMailbox(string strEUQMailboxName, string strUserName)
        {
            // Stays false on any version other than 2010 or 2013, so false here does not by itself
            // mean a command failed.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::AddPermissionToEUQMailbox(" + strEUQMailboxName + "," + strUserName + ")");
            //no need for exchange 2007
            if ((bInitWrapperSuccess == true) &&
                ((ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) ||
                (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013))) 
            {
                try
                {
                    // Grants FullAccess with inheritance type all, giving the user access to the
                    // whole mailbox folder tree.
                    string strCommand = "Add-MailboxPermission -Identity \"" + EscapePSString(strEUQMailboxName) + "\" -User \"" + EscapePSString(strUserName) +
                        "\" -AccessRights FullAccess -InheritanceType all";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::AddPermissionToEUQMailbox()");

            return bRet;
        }

        public bool RemovePermissionToEUQMailbox(string strEUQMailboxName, string strUserName)
        {
            // Counterpart of AddPermissionToEUQMailbox, with the same version gate. It removes the
            // same FullAccess right.
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::RemovePermissionToEUQMailbox(" + strEUQMailboxName + "," + strUserName + ")");

            //no need for Exchange 2007
            if ((bInitWrapperSuccess == true) &&
                ((ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) ||
                 (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2013)))
            {
                try
                {
                    string strCommand = "Remove-MailboxPermission -Identity \"" + EscapePSString(strEUQMailboxName) + "\" -User \"" + EscapePSString(strUserName) +
                        "\" -AccessRights FullAccess -InheritanceType All";

                    utilDebug.LogMsg("Executing command: " + strCommand);
                    CmdletWrapper.Invoke(strCommand);

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }


            utilDebug.LogFuncCallOut("SetupActionImp::RemovePermissionToEUQMailbox()");

            return bRet;
        }


        /// <summary>
        /// Three dependent steps, each using the previous result: find the report mailbox's
        /// database, find that database's RPC client access server, then turn off encryption on it.
        /// It returns that server name, or an empty string if any step yields nothing or throws.
        /// </summary>
        public string GetNonRPCEncryptionRequiredClientAccessServer()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::GetNonRPCEncryptionRequiredClientAccessServer");

            string strCommand = "Get-Mailbox -Identity ";

            // Holds the property name read from each result. It starts as Database and switches to
            // RpcClientAccessServer for the second query.
            string strName = "Database";

            string strDatabaseValue = "";

            string strCSAValue = "";

            try
            {    
                //1.find out database name
                string EUQMailboxDisplayName =
                        "EUQ_" + Dns.GetHostName();

                strCommand += EUQMailboxDisplayName;

                strCommand += " |select database";

                utilDebug.LogMsg("Execute command: " + strCommand);

                ICollection<PSObject> results = CmdletWrapper.Invoke(strCommand);

                if (results.Count > 0)
                {

                    PSObject[] oPSObjs = new PSObject[results.Count];
                    results.CopyTo(oPSObjs, 0);

                    utilDebug.LogMsg("Collection number=" + Convert.ToString(results.Count));

                    // The Database property is converted to its string form and used as the
                    // database identity in the next query.
                    strDatabaseValue = oPSObjs[0].Properties[strName].Value.ToString();

                    //2.find out CSA server
                    strCommand = "Get-MailboxDatabase -Identity \"";
                    strCommand += EscapePSString(strDatabaseValue);
                    strCommand += "\" |select RpcClientAccessServer";

                    utilDebug.LogMsg("Execute command: " + strCommand);

                    ICollection<PSObject> results1 = CmdletWrapper.Invoke(strCommand);

                    if (results1.Count > 0)
                    {

                        PSObject[] oPSObjs1 = new PSObject[results1.Count];
                        results1.CopyTo(oPSObjs1, 0);

                        utilDebug.LogMsg("Collection number=" + Convert.ToString(results1.Count));

                        strName = "RpcClientAccessServer";
                        // Assigned before encryption is changed, so the server name is returned
                        // even if the following Set-RpcClientAccess throws.
                        strCSAValue = oPSObjs1[0].Properties[strName].Value.ToString();

                        utilDebug.LogMsg("Succeed to get CSA server:" + strCSAValue);

                        //3.set the csa's encryptionrequired to false
                        strCommand = "Set-RpcClientAccess -Server \"" + EscapePSString(strCSAValue) + "\"-EncryptionRequired:$false";

                        utilDebug.LogMsg("Execute command: " + strCommand);

                        // This step is not gated by bInitWrapperSuccess or by Exchange version. It
                        // runs whenever both earlier queries return results.
                        CmdletWrapper.Invoke(strCommand);
  
                    }
                   
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetNonRPCEncryptionRequiredClientAccessServer");

            return strCSAValue;
        }

        #region Setup for PP-SEG support
        /// <summary>
        /// Changes settings only on Exchange 2010. On any other version it runs no command and
        /// still returns true, as long as the wrapper initialized.
        /// </summary>
        public bool DisableCASEncryption(string sServerName)
        {
            bool bRet = false;

            utilDebug.LogFuncCallIn("SetupActionImp::DisableCASEncryption");

            string strCommand = null;

            if (bInitWrapperSuccess == true)
            {
                try
                {
                    // Unlike CreateEUQMailboxEx, which also disables encryption on 2013, this
                    // check covers 2010 alone.
                    if (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010)
                    {
                        strCommand = "Set-RpcClientAccess -Server \"" + EscapePSString(sServerName) + "\"-EncryptionRequired:$false";
                        utilDebug.LogMsg("Executing command: " + strCommand);
                        CmdletWrapper.Invoke(strCommand);
                    }

                    bRet = true;
                }
                catch (Exception ex)
                {
                    utilDebug.LogException(ex);
                }
            }
            utilDebug.LogFuncCallOut("SetupActionImp::DisableCASEncryption");

            return bRet;
        }
        #endregion Setup for PP-SEG support
    }
}
