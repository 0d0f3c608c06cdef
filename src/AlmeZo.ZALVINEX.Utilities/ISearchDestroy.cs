/*
 * Declares a COM-visible mailbox search contract in which most operations return a bool and report
 * failure text through an out sException string. The search and export methods each take username,
 * domain, password and FQDN strings on every call, and UninitSD is a separate void entry.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Mailbox search and destroy wrapper interface
    //--
    [Guid("B7D6819D-5693-485f-8A0F-3351108F6760")]
    [ComVisible(true)]
    public interface ISearchDestroy
    {
        /// <summary>
        /// Each discovery and filter query takes a 32-bit iResultSize first and returns its matches
        /// as a single out string, with error text in sException.
        /// </summary>
        bool GetDiscoveryGroupMembers(Int32 iResultSize, out String sMembers, out String sException);

        bool GetDiscoveryMailboxes(Int32 iResultSize, out String sMailboxes, out String sException);

        bool FilterMailboxes(Int32 iResultSize, String sFilter, out String sMailboxes, out String sException);

        bool FilterDistributionGroups(Int32 iResultSize, String sFilter, out String sGroups, out String sException);

        bool FilterDatabase(Int32 iResultSize, String sFilter, out String sDatabases, out String sException);

        /// <summary>
        /// NewMailboxSearch takes all criteria, including start and end dates, as plain strings
        /// beside two bool switches, so the interface applies no date type checking.
        /// </summary>
        bool NewMailboxSearch(bool bE15, String sUsername, String sDomain, String sPassword, String sFQDN,
                bool bEstimateOnly, String sName, String sKeyword, String sMsgType, String sSender,
                String sRecipient, String sStartDate, String sEndDate, String sSrcMbx, String sTargetMbx,
                out String sException);

        void SetPipeForSearchAllMailbox(bool bEnable);

        bool StopMailboxSearch(String sUsername, String sDomain, String sPassword, String sFQDN, String sName,
                out String sException);

        bool RemoveMailboxSearch(String sUsername, String sDomain, String sPassword, String sFQDN, String sName,
                out String sException);

        /// <summary>
        /// GetMailboxSearch returns status, result number and result size as strings, so a caller
        /// needing numbers must parse them.
        /// </summary>
        bool GetMailboxSearch(String sUsername, String sDomain, String sPassword, String sFQDN, bool bEstimate,
                String sName, out String sStatus, out String sResultNumber, out String sResultSize,
                out String sErrors, out String sException);

        /// <summary>
        /// These existence and mount checks return a bare bool with no exception text, so a false
        /// result cannot be told apart from a failed lookup at this interface.
        /// </summary>
        bool GetMailboxIsexist(String sMbxName);

        bool GetMailboxDatabaseIsExist(String sMbxName);

        bool GetMailboxDBIsmounted(String sMbxName);

        bool GetDiscoveryHasFullPermissionOfMailbox(String sMbxName, String sGroupName);

        bool GetMailboxMountedServer(String strMailboxName, out String strServerName);

        bool GetMailboxDNByDisplayName(String strDisplayName, bool bIsArchiveMbx, out String strMailboxDN);

        String GetDiscoveryCASName(String strDiscoveryMbx);

        bool NewExportRequest(String sUsername, String sDomain, String sPassword, String sFQDN,
                String sDiscoveryMailbox, String sTaskName, String sShareFolder, String sIncludeFolders,
                out String sException);

        bool GetExportRequest(String sUsername, String sDomain, String sPassword, String sFQDN, String sTaskName,
                out String sStatus, out String sIdentity, out String sException);

        bool RemoveExportRequest(String sUsername, String sDomain, String sPassword, String sFQDN, String sTaskName,
                out String sException);

        bool GetUserHasMailboxExportRole(String sUserName, out String sException);

        /// <summary>
        /// Unlike the search calls, the count and throttling methods return numbers through out
        /// Int32 parameters.
        /// </summary>
        bool GetDatabaseMailboxCount(String databases, out Int32 totalCount, out String sException);

        bool GetDiscoveryThrottling(String mailbox, out Int32 maxConcurrency, out Int32 maxMailboxes);

        void UninitSD();
    }
}
