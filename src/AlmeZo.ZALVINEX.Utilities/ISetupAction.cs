/*
 * Declares a setup wrapper whose operations each return a bool, except GetClusterType and
 * GetNonRPCEncryptionRequiredClientAccessServer, which return strings. Transport agent calls key
 * on an agent ID string, and several actions come in Install/Uninstall, Enable/Disable or
 * Add/Remove pairs.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Setup action wrapper interface
    //--
    [Guid("9f9f6b3f-de54-3f58-bc68-c33071437aad")]
    public interface ISetupAction
    {
        bool InstallTransportAgent(String strAgentID, String strAgentFactory, String strAssemblyPath);

        bool UninstallTransportAgent(String strAgentID);

        bool EnableTransportAgent(String strAgentID);

        bool DisableTransportAgent(String strAgentID);

        /// <summary>
        /// iPriority is a plain 32-bit integer; the interface places no range on it.
        /// </summary>
        bool SetTransportAgentPriority(String strAgentID, Int32 iPriority);

        bool CreateEUQMailbox(String strReportMailboxName, String srExchangeDomain, String strOrganizationalUnit);

        bool DeleteEUQMailbox(String strReportMailboxName);

        bool IsAccountHasExchangeAdminPrivilege(String strAccount);

        /// <summary>
        /// CreateEUQMailboxEx and CreateEUQMailboxDatabaseEx extend their base forms with server or
        /// computer names; the database calls hand back the new name through an out string.
        /// </summary>
        bool CreateEUQMailboxEx(String strReportMailboxName, String strExchangeDomain, String strOrganizationalUnit,
                String sServerName);

        bool GetFirstMailboxDatabaseEx(String strServerName, out String strFirstMailboxDatabaseName);

        bool CreateEUQMailboxDatabase(out String strNewMailboxDatabaseName);

        bool CreateEUQMailboxDatabaseEx(String strComputerName, String strServerName,
                out String strNewMailboxDatabaseName);

        String GetClusterType(String command, String name);

        bool ExecutePSCommand(String command);

        bool AddImpersonatePrivilegeForExchangeServerGroup();

        bool RemoveImpersonatePrivilegeForExchangeServerGroup();

        bool AddPermissionToEUQMailbox(String strEUQMailboxName, String strUserName);

        bool RemovePermissionToEUQMailbox(String strEUQMailboxName, String strUserName);

        String GetNonRPCEncryptionRequiredClientAccessServer();

        bool DisableCASEncryption(String sServerName);
    }
}
