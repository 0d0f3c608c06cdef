/*
 * Wraps Exchange management cmdlets in three classes: ExchangeServer for server-wide and account
 * queries, TransportServer for transport directory paths, and Queue for queue message counts. Each
 * query takes one of two routes. When CmdletWrapper.m_bConfigureLocalCall is set, the query is
 * built as a script string with values escaped by EscapeArgument. Otherwise a PSCommand is built
 * on a new PowerShell instance, which is disposed afterwards. Each Open method stores the first
 * object a lookup returns, and the getters read properties from that stored object, so Open must
 * come first. Exceptions are logged through utilDebug and swallowed, and callers see an empty
 * string, false, NoRole or zero instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections;
using AlmeZo.ZALVINEX.Utilities;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// Holds a server name and the PSObject that Open found for it. GetStoreGroups, GetQueues and
    /// GetQueuesByGTCount return nothing unless Open succeeded. The database queries and the
    /// account and domain helpers run whether or not Open was called. GetExchangeVersion and
    /// EscapeArgument are static and are also used by TransportServer and Queue.
    /// </summary>
    [Guid("4e32ba87-b446-33c0-a47c-0513d3201ef8")]
    public class ExchangeServer : IExchangeServer
    {
        /// <summary>
        /// Detects the installed Exchange generation from HKLM: the v15 Setup key means
        /// Exchange2013 and the v14 Setup key means Exchange2010. Any other machine is reported as
        /// Exchange2007, including one with no Exchange key at all. v15 is checked first, so a
        /// machine carrying both keys reports Exchange2013.
        /// </summary>
        static public ExchangeVersion GetExchangeVersion()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey key1 = key.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup");

            if (null != key1)
            {
                // Each subkey is only opened to test that it exists, so it is closed right away.
                key1.Close();
                return ExchangeVersion.Exchange2013;
            }
            else
            {
                Microsoft.Win32.RegistryKey key2 = key.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v14\Setup");
                if (null != key2)
                {
                    key2.Close();
                    return ExchangeVersion.Exchange2010;
                }
                else
                {
                    return ExchangeVersion.Exchange2007;
                }
            }
        }

        /*********************************************************************************/
        /*	Function:EscapeArgument(value)												 */
        /*  Return:String																 */
        /*  Usage:Escape a value placed inside a double-quoted command argument			 */
        /*********************************************************************************/
        internal static string EscapeArgument(string value)
        {
            // Null or empty input comes back as is. Callers concatenate it between quotes, which
            // gives an empty quoted argument either way.
            if (string.IsNullOrEmpty(value))
                return value;

            // The capacity is a starting size only; the builder grows by one character for each
            // character that gets escaped.
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // The backtick is PowerShell's escape character inside double-quoted strings.
                // Backticks are escaped so an existing one cannot pair with the next character.
                // The double quote is escaped so the value cannot end the string, and the dollar
                // sign so it cannot expand a variable. PowerShell reads the curly quotes U+201C,
                // U+201D and U+201E as double quotes too. For example, a"b$c becomes a`"b`$c.
                if (c == '`' || c == '"' || c == '$' || c == '\u201C' || c == '\u201D' || c == '\u201E')
                    sb.Append('`');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /*********************************************************************************/
        /*	Function:GetAllServer()														 */
        /*  Return:String																 */
        /*  Usage:Return a list of all servers names. Server name is split by semicolon	 */
        /*********************************************************************************/
        public string GetAllServer()
        {
            // The local route hands a plain command string to CmdletWrapper. The other route
            // builds the same cmdlet as a PSCommand below.
            if (CmdletWrapper.m_bConfigureLocalCall)
                return CmdletWrapper.GetAllObjectsName("Get-ExchangeServer", "Name");

            string strServerName = "";
            // A fresh instance is made for each call, and the finally block disposes it whether or
            // not the query throws.
            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-ExchangeServer");
                powerShell.Commands = command;

                strServerName = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
            }
            catch (Exception exp)
            {
                // After an exception strServerName is still the empty string it started as, so
                // callers get "" instead of an error.
                utilDebug.LogException(exp, "ExchangeServer::GetAllServer()");
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }

            return strServerName;
        }
        /*********************************************************************************/
        /*	Function:Open(strExServerName)												 */
        /*  Return:bool																	 */
        /*  Usage:Open PSObject of server by name										 */
        /*********************************************************************************/
        public bool Open(string strExServerName)
        {
            // The name is stored before the lookup, so GetName returns it even when Open fails.
            m_strExServerName = strExServerName;
            // Clearing the old object first means that a failed or empty lookup on a reopen leaves
            // no object from an earlier server behind. The role and store-group methods then
            // report nothing.
            m_exServer = null;
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                try
                {
                    // The identity is escaped and placed between double quotes, because this route
                    // builds the cmdlet as script text.
                    ICollection<PSObject> result = CmdletWrapper.Invoke("Get-ExchangeServer -Identity \"" + EscapeArgument(m_strExServerName) + "\"");
                    foreach (PSObject PSObj in result)
                    {
                        // Only the first returned object is kept. An identity matching nothing
                        // leaves m_exServer null.
                        m_exServer = PSObj;
                        break;
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::Open()");
                    m_exServer = null;
                }

                // True only when the lookup returned at least one object.
                return (m_exServer != null);
            }

            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-ExchangeServer");
                // Here the identity goes in as a parameter value, not as script text, so it needs
                // no escaping.
                command.AddParameter("Identity", m_strExServerName);
                powerShell.Commands = command;

                // If nothing matches, the loop below does not run and m_exServer stays null from
                // the reset above.
                ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);

                foreach (PSObject PSObj in result)
                {
                    m_exServer = PSObj;
                    break;
                }
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::Open()");
                m_exServer = null;
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }

            return (m_exServer != null);
        }
        /*********************************************************************************/
        /*	Function:GetName()															 */
        /*  Return:String																 */
        /*  Usage:Get exchange server name												 */
        /*********************************************************************************/
        public string GetName()
        {
            return m_strExServerName;
        }
        /*********************************************************************************/
        /*	Function:GetServerRole()													 */
        /*  Return:ServerRoleBitValues													 */
        /*  Usage:Check this server roles												 */
        /*********************************************************************************/
        public ServerRoleBitValues GetServerRole()
        {
            // If Open never succeeded there are no properties to read, so the result is NoRole.
            if (m_exServer == null)
                return ServerRoleBitValues.NoRole;

            ServerRoleBitValues serverRole = ServerRoleBitValues.NoRole;

            // Maps each boolean property of the server object to one flag. Every property that is
            // true ORs its flag into the result. For example, if IsMailboxServer and
            // IsClientAccessServer are true and the rest are false, the result is MailboxServer |
            // ClientAccessServer.
            ServerRolePropertyTable[] roleProperyTable = {
            new ServerRolePropertyTable
            {
                roleProperty = "IsEdgeServer",
                roleValue = ServerRoleBitValues.GatewayServer
            },

            new ServerRolePropertyTable
            {
                roleProperty = "IsHubTransportServer",
                roleValue = ServerRoleBitValues.BridgeheadServer
            },

            new ServerRolePropertyTable
            {
                roleProperty = "IsMailboxServer",
                roleValue = ServerRoleBitValues.MailboxServer
            },

            new ServerRolePropertyTable
            {
                roleProperty = "IsClientAccessServer",
                roleValue = ServerRoleBitValues.ClientAccessServer
            },

            new ServerRolePropertyTable
            {
                roleProperty = "IsUnifiedMessagingServer",
                roleValue = ServerRoleBitValues.UnifiedMessagingServer
            },

            new ServerRolePropertyTable
            {
                roleProperty = "IsProvisionedServer",
                roleValue = ServerRoleBitValues.ProvisionedServer
            }
            };

            try
            {
                foreach (ServerRolePropertyTable roleP in roleProperyTable)
                {
                    PSPropertyInfo exProperty = m_exServer.Properties[roleP.roleProperty];
                    // A property missing from the object is skipped, which leaves its flag unset.
                    if (exProperty != null)
                    {
                        // The cast needs a boxed bool. Any other value, including null, throws,
                        // and the catch then returns only the flags gathered before that entry.
                        if ((bool)exProperty.Value)
                        {
                            serverRole |= roleP.roleValue;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::GetServerRole()");
            }

            return serverRole;
        }
        /*************************************************************************/
        /*	Function:GetStoreGroups()												 */
        /*  Return:String															 */
        /*  Usage:Return all store group names of this exchange server.				 */
        /*************************************************************************/
        public string GetStoreGroups()
        {
            string strSgs = "";
            // Both routes require a successful Open, but they filter by the name passed to Open,
            // not by a property of the stored object.
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                if (m_exServer != null)
                {
                    // The result lists the Name of each storage group on this server.
                    strSgs = CmdletWrapper.GetAllObjectsName("Get-StorageGroup -Server \"" + EscapeArgument(m_strExServerName) + "\"", "Name");
                }

                return strSgs;
            }

            // With no opened server, neither route runs a query and the method returns "".
            if (m_exServer != null)
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-StorageGroup");
                    command.AddParameter("Server", m_strExServerName);
                    powerShell.Commands = command;

                    strSgs = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetStoreGroups()");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }
            return strSgs;
        }
        /*************************************************************************/
        /*	Function:GetQueues()												 */
        /*  Return:String															 */
        /*  Usage:Return all queue identities of this exchange server				 */
        /*************************************************************************/
        public string GetQueues()
        {
            string strIdentities = "";
            // The result lists the Identity of each queue, not its Name, so each entry can be
            // passed straight to Queue.Open.
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                if (m_exServer != null)
                {
                    strIdentities = CmdletWrapper.GetAllObjectsName("Get-Queue -Server \"" + EscapeArgument(m_strExServerName) + "\"", "Identity");
                }

                return strIdentities;
            }

            if (m_exServer != null)
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Queue");
                    command.AddParameter("Server", m_strExServerName);
                    powerShell.Commands = command;

                    strIdentities = CmdletWrapper.GetAllObjectsName(powerShell, "Identity");
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetQueues()");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }
            return strIdentities;
        }
        /********************************************************************************/
        /*	Function:GetQueuesByGTCount()												*/
        /*  Return:String																*/
        /*  Usage:Return  all queue identities of this exchange server by message count	*/
        /********************************************************************************/
        public string GetQueuesByGTCount(int count)
        {
            string strIdentities = "";

            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                if (m_exServer != null)
                {
                    // count is an int, so it goes into the filter script block without escaping.
                    // With count 5 the local filter is {MessageCount -gt 5}.
                    strIdentities = CmdletWrapper.GetAllObjectsName("Get-Queue -Server \"" + EscapeArgument(m_strExServerName) + "\" -Filter {MessageCount -gt " + count + "}", "Identity");
                }

                return strIdentities;
            }

            if (m_exServer != null)
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Queue");
                    command.AddParameter("Server", m_strExServerName);
                    // The remote filter is a string with the number in single quotes. With count 5
                    // it reads MessageCount -gt '5'. Both routes use a strict greater-than, so a
                    // queue holding exactly count messages is left out.
                    command.AddParameter("Filter", string.Format("MessageCount -gt '{0}'", count));
                    powerShell.Commands = command;

                    strIdentities = CmdletWrapper.GetAllObjectsName(powerShell, "Identity");
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetQueuesByGTCount()");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }
            return strIdentities;
        }
        /********************************************************************************/
        /*	Function:GetMailboxDBs()													*/
        /*  Return:String																*/
        /*  Usage:Return  all mailboxDB((Exchange 2007) of this exchange server			*/
        /********************************************************************************/
        public string GetMailboxDBs()
        {
            string allDBs = "";
            // Unlike the store-group and queue queries, this one does not check m_exServer. It
            // runs with whatever name Open last stored.
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                allDBs = CmdletWrapper.GetAllObjectsName("Get-MailboxDatabase -Server \"" + EscapeArgument(m_strExServerName) + "\"", "Name");
                // The result is logged on both routes before it is returned.
                utilDebug.LogMsg("DBs:" + allDBs, "ExchangeServer::GetMailboxDBs()");
                return allDBs;
            }

            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-MailboxDatabase");
                command.AddParameter("Server", m_strExServerName);
                powerShell.Commands = command;
                allDBs = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::GetMailboxDBs()");
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }

            // After an exception allDBs is still "", so the log shows an empty list.
            utilDebug.LogMsg("DBs:" + allDBs, "ExchangeServer::GetMailboxDBs()");
            return allDBs;
        }
        /********************************************************************************/
        /*	Function:GetPublicFolderDBs()												*/
        /*  Return:String																*/
        /*  Usage:Return  all PublicFolderDB ((Exchange 2007) of this exchange server	*/
        /********************************************************************************/
        public string GetPublicFolderDBs()
        {
            string allDBs = "";
            // Like GetMailboxDBs, this does not depend on Open having succeeded. It returns the
            // Name of each public folder database on the stored server.
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                allDBs = CmdletWrapper.GetAllObjectsName("Get-PublicFolderDatabase -Server \"" + EscapeArgument(m_strExServerName) + "\"", "Name");
                return allDBs;
            }

            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-PublicFolderDatabase");
                command.AddParameter("Server", m_strExServerName);
                powerShell.Commands = command;
                allDBs = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::GetPublicFolderDBs()");
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }

            return allDBs;
        }
        /// <summary>
        /// Returns whether an account holds a management role. The account is first resolved to a
        /// name through GetUserName. The role's assignments are then listed with
        /// -GetEffectiveUsers, and the method looks for an effective user whose name equals the
        /// resolved name. Any match gives true. No match, or a failed query, gives false.
        /// </summary>
        public bool IsUserHaveManagementRole(string role, string user)
        {
            utilDebug.LogMsg("=>IsUserHaveManagementRole, role = " + role + ", user = " + user, "IsUserHaveManagementRole");
            // bRet starts true and is cleared only by the empty-result test at the end, so every
            // failure path has to leave retvalue empty.
            bool bRet = true;
            string retvalue = "";
            string strName = GetUserName(user);
            // Only the first name is used when GetUserName returns several. When it finds nothing,
            // that first entry is an empty string.
            string[] userNames = strName.Split(';');
            String strRealUser = "";
            if (userNames.Length > 0)
            {
                strRealUser = userNames[0];
                utilDebug.LogMsg("strRealUser = " + strRealUser, "IsUserHaveManagementRole");
            }
            else
            {
                strRealUser = user;
                utilDebug.LogMsg("Error! can't get user name, use original name, strRealUser = " + strRealUser, "IsUserHaveManagementRole");
            }
            // This flag picks whether -Delegating $false is passed, on both paths.
            bool b3SP2NewCmdlet = false;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey key2 = key.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup");
            if (null != key2)
            {
                // The major and minor version are read as strings from the v15 Setup key. Only the
                // pair "15" and "2" sets the flag. Any other pair, or a machine without the key,
                // keeps the flag false.
                string exMajorVer = key2.GetValue("MsiProductMajor").ToString();
                string exMinorVer = key2.GetValue("MsiProductMinor").ToString();
                key2.Close();
                if (!string.IsNullOrEmpty(exMajorVer) && !string.IsNullOrEmpty(exMinorVer))
                {
                    if (exMajorVer.Equals("15") && exMinorVer.Equals("2"))
                        b3SP2NewCmdlet = true;
                }

            }
            string strCmdlet = null;
            // The string form filters in the pipeline with Where-Object and selects Name.
            // PowerShell's -eq is case-insensitive by default, which matches the ignore-case
            // comparison on the other route.
            if (b3SP2NewCmdlet)
                strCmdlet = "Get-ManagementRoleAssignment -Role \"" + EscapeArgument(role) + "\" -GetEffectiveUsers | ?{$_.EffectiveUserName -eq \"" + EscapeArgument(strRealUser) + "\"} | select Name";
            else
                strCmdlet = "Get-ManagementRoleAssignment -Role \"" + EscapeArgument(role) + "\" -Delegating $false  -GetEffectiveUsers | ?{$_.EffectiveUserName -eq \"" + EscapeArgument(strRealUser) + "\"} | select Name";

            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                // The result is trimmed, so output that is only whitespace counts as no assignment
                // in the test at the end.
                retvalue = CmdletWrapper.GetAllObjectsName(strCmdlet, "Name").Trim();
                utilDebug.LogMsg("cmd = " + strCmdlet + ", Result = " + retvalue, "IsUserHaveManagementRole");
            }
            else
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    // This route runs the cmdlet without the pipeline filter and matches the
                    // effective user in the loop below.
                    command.AddCommand("Get-ManagementRoleAssignment");
                    command.AddParameter("Role", role);
                    if (!b3SP2NewCmdlet)
                        command.AddParameter("Delegating", false);
                    command.AddParameter("GetEffectiveUsers");
                    powerShell.Commands = command;

                    ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);
                    if (result.Count > 0)
                    {
                        foreach (PSObject PSObj in result)
                        {
                            // The loop keeps the matching effective user name and stops there. If
                            // the property is missing, the exception is caught and retvalue stays
                            // "".
                            string effectiveUserName = PSObj.Members["EffectiveUserName"].Value.ToString();
                            if (effectiveUserName.Equals(strRealUser, StringComparison.InvariantCultureIgnoreCase))
                            {
                                retvalue = effectiveUserName;
                                break;
                            }
                        }
                    }
                    else
                    {
                        utilDebug.LogMsg("No role assignment:" + role, "ExchangeServer::IsUserHaveManagementRole()");
                    }
                    utilDebug.LogMsg("cmd = " + strCmdlet + ", EffectiveUser = " + retvalue, "IsUserHaveManagementRole");
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::IsUserHaveManagementRole()");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }

            // A non-empty retvalue means some assignment names the user. Its content is used only
            // for logging.
            if (retvalue == "")
            {
                bRet = false;
                utilDebug.LogMsg("user " + user + " doesn't have this role " + role, "IsUserHaveManagementRole");
            }
            else
            {
                utilDebug.LogMsg("user " + user + " have this role " + role, "IsUserHaveManagementRole");
            }

            utilDebug.LogMsg("<=IsUserHaveManagementRole", "IsUserHaveManagementRole");
            return bRet;
        }

        /// <summary>
        /// Returns the trimmed Name of the Get-User result for an account, or "" when the lookup
        /// fails or finds nothing. IsUserHaveManagementRole splits this value on semicolons and
        /// uses only the first entry.
        /// </summary>
        public string GetUserName(string account)
        {
            utilDebug.LogMsg("=>GetUserName, account = " + account, "GetUserName");
            string userName = "";
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                // The local route pipes through select Name, so only the Name property is
                // collected.
                userName = CmdletWrapper.GetAllObjectsName("Get-User -Identity \"" + EscapeArgument(account) + "\" | select Name", "Name");
                userName = userName.Trim();
                utilDebug.LogMsg("strName = " + userName, "IsUserHaveManagementRole");
                utilDebug.LogMsg("<=GetUserName", "GetUserName");
                return userName;
            }

            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-User");
                // The account is passed as a parameter value here, so only the local route escapes
                // it.
                command.AddParameter("Identity", account);
                powerShell.Commands = command;
                userName = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
                userName = userName.Trim();
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::GetUserName()");
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }
            utilDebug.LogMsg("strName = " + userName, "GetUserName");
            utilDebug.LogMsg("<=GetUserName", "GetUserName");
            return userName;
        }

        /********************************************************************************/
        /*	Function:GetAuthoritativeAcceptedDomains()									*/
        /*  Return:String																*/
        /*  Usage:Return  all authoritative accepted domains							*/
        /********************************************************************************/
        public string GetAuthoritativeAcceptedDomains()
        {
            // The local route filters for Authoritative domains in the pipeline. The remote route
            // below fetches every accepted domain and filters them in C#.
            if (CmdletWrapper.m_bConfigureLocalCall)
                return CmdletWrapper.GetAllObjectsName("Get-AcceptedDomain | Where{$_.DomainType -eq 'Authoritative'}", "DomainName");

            string domains = "";
            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-AcceptedDomain");
                powerShell.Commands = command;

                ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);
                if (result.Count > 0)
                {
                    foreach (PSObject PSObj in result)
                    {
                        // The DomainType value is compared by its string form, so only the exact
                        // text "Authoritative" is kept.
                        string domainType = PSObj.Properties["DomainType"].Value.ToString();
                        if (domainType == "Authoritative")
                        {
                            PSPropertyInfo domain = PSObj.Properties["DomainName"];
                            if (domain != null)
                            {
                                // Each domain is followed by a semicolon, so this route's result
                                // ends with a separator. Two domains give "a.example;b.example;".
                                domains += domain.Value;
                                domains += ";";
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "ExchangeServer::GetAuthoritativeAcceptedDomains()");
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }
            return domains;
        }

        /// <summary>
        /// Picks one Client Access server from all of them. It returns the preferred server when it
        /// is in the list, otherwise the first listed, or "" when none are found.
        /// </summary>
        public string GetClientAccssServer(string strPreferredServer)
        {
            string allCAS = "";
            if (CmdletWrapper.m_bConfigureLocalCall)
                allCAS = CmdletWrapper.GetAllObjectsName("Get-ClientAccessServer", "Name");
            else
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-ClientAccessServer");
                    powerShell.Commands = command;
                    allCAS = CmdletWrapper.GetAllObjectsName(powerShell, "Name");
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetClientAccssServer()");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }

            // An empty list returns early, so the split below always has a first entry to fall
            // back on.
            if (allCAS.Length == 0)
            {
                utilDebug.LogMsg("Get-ClientAccessServer return nothing", "GetClientAccssServer");
                return "";
            }

            string logMsg = "allCAS=" + allCAS;
            utilDebug.LogMsg(logMsg, "GetClientAccssServer");

            string[] arryCAS = allCAS.Split(';');
            string strCAS = arryCAS[0];
            foreach (string casName in arryCAS)
            {
                // The match ignores case and returns the list's own spelling. With "CAS1;CAS2",
                // preferring "cas2" returns "CAS2", and preferring "CAS9" returns "CAS1".
                if (string.Compare(casName, strPreferredServer, true) == 0)
                {
                    strCAS = casName;
                    break;
                }
            }
            logMsg = "strCAS=" + strCAS;
            utilDebug.LogMsg(logMsg, "ExchangeServer::GetClientAccssServer");

            return strCAS;
        }

        /// <summary>
        /// Returns the Fqdn of the named Client Access server. It falls back to the name it was
        /// given when the lookup fails, finds nothing, or the object has no Fqdn property.
        /// </summary>
        public string GetClientAccessServerFQDN(string strServer)
        {
            utilDebug.LogFuncCallIn("GetClientAccessServerFQDN(" + strServer + ")", "ExchangeServer.cs");
            // Starting from the input means every failure path returns the name unchanged.
            string strFQDN = strServer;
            ICollection<PSObject> result = null;
            string strCmdLine = "Get-ClientAccessServer -Identity \"" + EscapeArgument(strServer) + "\"";
            utilDebug.LogMsg("Executing command: " + strCmdLine, "GetClientAccessServerFQDN");

            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                try
                {
                    // On an exception result stays null, which the check further down treats the
                    // same as an empty result.
                    result = CmdletWrapper.Invoke(strCmdLine);
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "GetClientAccessServerFQDN");
                }
            }
            else
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-ClientAccessServer");
                    command.AddParameter("Identity", strServer);
                    powerShell.Commands = command;
                    result = CmdletWrapper.Invoke(powerShell);
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetClientAccessServerFQDN");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }

            // Only the first returned object is read. ICollection has no indexer, so the results
            // are copied to an array to reach it.
            if (result != null && result.Count > 0)
            {
                PSObject[] arryObj = new PSObject[result.Count];
                result.CopyTo(arryObj, 0);
                PSPropertyInfo fqdn = arryObj[0].Properties["Fqdn"];
                if (fqdn != null)
                {
                    strFQDN = fqdn.Value.ToString();
                }
            }

            utilDebug.LogMsg("strFQDN= " + strFQDN, "ExchangeServer::GetClientAccessServerFQDN");
            return strFQDN;
        }

        /// <summary>
        /// Looks up a mailbox by exact display name and returns its PrimarySmtpAddress, or "" when
        /// none matches or the query fails.
        /// </summary>
        public string GetSmtpAddressByDisplayName(string strDisplayName)
        {
            string strPrimarySmtpAddress = "";

            utilDebug.LogMsg("strDisplayName = " + strDisplayName, "ExchangeServer.cs");

            // The local route puts the display name inside a double-quoted filter string, escaped
            // with EscapeArgument, and selects only the address property.
            string strCmdLine = "Get-Mailbox -filter {DisplayName -eq \"" + EscapeArgument(strDisplayName) + "\"}| Select-object PrimarySMTPAddress";
            utilDebug.LogMsg("GetSmtpAddressByDisplayName Cmdlet is: " + strCmdLine, "ExchangeServer.cs");
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                strPrimarySmtpAddress = CmdletWrapper.GetAllObjectsName(strCmdLine, "PrimarySmtpAddress");
            }
            else
            {
                PowerShell powerShell = PowerShell.Create();
                try
                {
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-Mailbox");
                    // The display name goes between single quotes in the filter, so a single
                    // quote in it is doubled. The local path escapes for double quotes instead.
                    command.AddParameter("filter", string.Format("DisplayName -eq '{0}'", strDisplayName.Replace("'", "''")));
                    powerShell.Commands = command;
                    ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);
                    // When several mailboxes share the display name, this route keeps the first
                    // one's address.
                    if (result.Count > 0)
                    {
                        foreach (PSObject PSObj in result)
                        {
                            strPrimarySmtpAddress = PSObj.Properties["PrimarySmtpAddress"].Value.ToString();
                            break;
                        }
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "ExchangeServer::GetSmtpAddressByDisplayName");
                }
                finally
                {
                    powerShell.Dispose();
                    powerShell = null;
                }
            }

            utilDebug.LogMsg("strPrimarySmtpAddress = " + strPrimarySmtpAddress, "ExchangeServer.cs");

            return strPrimarySmtpAddress;
        }

        /// <summary>
        /// Set by ExchangeServer.Open. The server-scoped queries pass it to -Server, and GetName
        /// returns it.
        /// </summary>
        private string m_strExServerName = null;
        /// <summary>
        /// The first object from the last Open call, or null if that call failed or found nothing.
        /// </summary>
        private PSObject m_exServer = null;

        /// <summary>
        /// Pairs a boolean property name on the server object with the role flag it contributes.
        /// </summary>
        private struct ServerRolePropertyTable
        {
            public string roleProperty;
            public ServerRoleBitValues roleValue;
        }
    }

    /// <summary>
    /// Finds a transport server by name in Open and exposes its pickup and replay directory paths
    /// from the stored object. Both getters return "" until Open succeeds.
    /// </summary>
    [Guid("56de87ee-c93d-3d5f-b99d-74ee4314b789")]
    public class TransportServer : ITransportServer
    {
        /********************************************************************************/
        /*	Function:Open(string strServerName)											*/
        /*  Return:bool																	*/
        /*  Usage:Run Get-TransPortServer to get server and save it						*/
        /********************************************************************************/
        public bool Open(string strServerName)
        {
            // The name is stored before the lookup, so GetName returns it whatever Open's outcome.
            m_strServerName = strServerName;
            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                try
                {
                    ICollection<PSObject> result;
                    // 2007 and 2010 have Get-TransportServer; 2013 and later, like the remote
                    // path, ask for Get-TransportService.
                    if (ExchangeServer.GetExchangeVersion() != ExchangeVersion.Exchange2013)
                        result = CmdletWrapper.Invoke("Get-TransportServer -Identity \"" + ExchangeServer.EscapeArgument(m_strServerName) + "\"");
                    else
                    {
                        result = CmdletWrapper.Invoke("Get-TransportService -Identity \"" + ExchangeServer.EscapeArgument(m_strServerName) + "\"");
                        utilDebug.LogMsg("Run cmdlet: Get-TransportService -Identity " + m_strServerName, "ExchangeServer.cs");
                    }

                    foreach (PSObject PSObj in result)
                    {
                        m_TransportServer = PSObj;
                        break;
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "TransportServer::Open()");
                    m_TransportServer = null;
                }
                return (m_TransportServer != null);
            }

            // The remote route runs Get-TransportService whatever the detected Exchange version.
            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-TransportService");
                command.AddParameter("Identity", m_strServerName);
                powerShell.Commands = command;

                ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);
                utilDebug.LogMsg("Run cmdlet: Get-TransportService -Identity " + m_strServerName, "ExchangeServer.cs");

                foreach (PSObject PSObj in result)
                {
                    m_TransportServer = PSObj;
                    break;
                }
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "TransportServer::Open()");
                m_TransportServer = null;
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }
            return (m_TransportServer != null);
        }
        /********************************************************************************/
        /*	Function:GetName()															*/
        /*  Return:string																*/
        /*  Usage:Get name of TransportServerServer										*/
        /********************************************************************************/
        public string GetName()
        {
            return m_strServerName;
        }
        /********************************************************************************/
        /*	Function:GetPickupFolder()													*/
        /*  Return:string																*/
        /*  Usage:Returns the path of the Pickup folder									*/
        /********************************************************************************/
        public string GetPickupFolder()
        {
            string strPickupFolder = "";
            // Without an opened server, or when the property is missing, the pickup path is "".
            if (m_TransportServer != null)
            {
                try
                {
                    PSPropertyInfo pickupProperty = m_TransportServer.Properties["PickupDirectoryPath"];
                    if (pickupProperty != null)
                    {
                        // A null property value makes ToString throw. The catch then leaves the
                        // path as "".
                        strPickupFolder = pickupProperty.Value.ToString();
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "TransportServer::GetPickupFolder()");
                }
            }
            return strPickupFolder;
        }
        /********************************************************************************/
        /*	Function:GetReplayFolder()													*/
        /*  Return:string																*/
        /*  Usage:Returns the path of the Exchange Edge replay folder					*/
        /********************************************************************************/
        public string GetReplayFolder()
        {
            string strReplayFolder = "";
            // Like GetPickupFolder, this returns "" when Open has not succeeded, the property is
            // absent or its value is null.
            if (m_TransportServer != null)
            {
                try
                {
                    PSPropertyInfo replayProperty = m_TransportServer.Properties["ReplayDirectoryPath"];
                    if (replayProperty != null)
                    {
                        strReplayFolder = replayProperty.Value.ToString();
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "TransportServer::GetReplayFolder()");
                }
            }
            return strReplayFolder;
        }

        /// <summary>
        /// Set by TransportServer.Open and returned by GetName.
        /// </summary>
        private string m_strServerName = null;
        /// <summary>
        /// The first object returned by the last successful Open. GetPickupFolder and
        /// GetReplayFolder read from it.
        /// </summary>
        private PSObject m_TransportServer = null;
    }

    /// <summary>
    /// Opens one transport queue by identity, such as the values GetQueues and GetQueuesByGTCount
    /// return, and reports its message count from the stored queue object.
    /// </summary>
    [Guid("292343ad-4029-38ca-8342-794b976c21f2")]
    public class Queue : IQueue
    {
        public bool Open(string strIdentity)
        {
            m_strIdentity = strIdentity;
            // Clearing the stored queue first means a reopen that fails or matches nothing reports
            // zero messages, not a count from the earlier queue.
            m_Queue = null;

            if (CmdletWrapper.m_bConfigureLocalCall)
            {
                try
                {
                    // The identity is escaped for double quotes on this route. The remote route
                    // passes it as a parameter value instead.
                    ICollection<PSObject> result = CmdletWrapper.Invoke("Get-Queue -Identity \"" + ExchangeServer.EscapeArgument(m_strIdentity) + "\"");
                    foreach (PSObject PSObj in result)
                    {
                        // As in the other Open methods, only the first match is kept, and a lookup
                        // that returns nothing leaves no queue object.
                        m_Queue = PSObj;
                        break;
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "Queue::Open()");
                    m_Queue = null;
                }
                return (m_Queue != null);
            }

            PowerShell powerShell = PowerShell.Create();
            try
            {
                PSCommand command = new PSCommand();
                command.AddCommand("Get-Queue");
                // Here the identity goes in as a parameter value, so no escaping is applied.
                command.AddParameter("Identity", m_strIdentity);
                powerShell.Commands = command;

                ICollection<PSObject> result = CmdletWrapper.Invoke(powerShell);

                foreach (PSObject PSObj in result)
                {
                    m_Queue = PSObj;
                    break;
                }
            }
            catch (Exception exp)
            {
                utilDebug.LogException(exp, "Queue::Open()");
                m_Queue = null;
            }
            finally
            {
                powerShell.Dispose();
                powerShell = null;
            }

            return (m_Queue != null);
        }
        /********************************************************************************/
        /*	Function:GetIdentity()														*/
        /*  Return:string																*/
        /*  Usage:Get name of Queuee													*/
        /********************************************************************************/
        public string GetIdentity()
        {
            return m_strIdentity;
        }
        /********************************************************************************/
        /*	Function:GetMessageCount()													*/
        /*  Return:int																	*/
        /*  Usage:Returns message number in this queue									*/
        /********************************************************************************/
        public int GetMessageCount()
        {
            int nMessageCount = 0;
            // An unopened queue, a missing property and a failed read all give 0, so a result of 0
            // does not tell an empty queue from a failure.
            if (m_Queue != null)
            {
                try
                {
                    PSPropertyInfo messageCountProperty = m_Queue.Properties["MessageCount"];
                    if (messageCountProperty != null)
                    {
                        // Unboxing needs the value to be a boxed int exactly. Any other type
                        // throws, and the catch leaves the count at 0.
                        nMessageCount = (int)messageCountProperty.Value;
                    }
                }
                catch (Exception exp)
                {
                    utilDebug.LogException(exp, "Queue::GetMessageCount()");
                }
            }
            return nMessageCount;
        }

        /// <summary>
        /// Set by Queue.Open and returned by GetIdentity.
        /// </summary>
        private string m_strIdentity = null;
        /// <summary>
        /// The first object from the last Open, or null. GetMessageCount reads from it.
        /// </summary>
        private PSObject m_Queue = null;
    }
}
