/*
 * Runs Exchange management cmdlets through PowerShell to list discovery mailboxes and groups, to
 * look up mailboxes, databases, permissions, roles and throttling limits, and to create, start,
 * read, stop and remove mailbox searches and export requests. The lookup methods share one session
 * that the constructor prepares through CmdletWrapper and that UninitSD or the finalizer releases.
 * Each lookup checks bInitWrapperSuccess first, then either runs an escaped script string when
 * CmdletWrapper.m_bConfigureLocalCall is set or sends a PSCommand whose values are bound as
 * parameters. The search and export methods ignore that session: each takes a user, domain,
 * password and host, opens its own Kerberos WSMan runspace to the Exchange PowerShell endpoint for
 * one call, and disposes it in finally. The search methods find a search only by the name given to
 * NewMailboxSearch, and RemoveExportRequest takes the identity that GetExportRequest returns.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using System.Security;

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// ComVisible together with a fixed GUID lets COM clients create and call this class under a
    /// stable class identity; changing the GUID changes the identity that existing registrations
    /// point to.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3DE7034F-C456-4a6c-8549-B4B26B8125E9")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SearchDestroy : ISearchDestroy
    {
        /// <summary>
        /// Property read from search and export request objects, and the status value that means
        /// removal is still running.
        /// </summary>
        private const string STR_PROP_NAME_STATUS = "Status";
        /// <summary>
        /// RemoveMailboxSearch compares this with exact, case-sensitive string equality against the
        /// text of the Status value, so only this spelling keeps its polling loop going.
        /// </summary>
        private const string STR_PROP_VALUE_STATUS_DELETIONINPROGRESS = "DeletionInProgress";
        
        /// <summary>
        /// Upper bound on DeletionInProgress polls while removing a search.
        /// </summary>
        private const int MAX_RETRY_TIMES = 5;
        /// <summary>
        /// Selectors for GetThrottlingPolicy: look up by policy name or by policy scope.
        /// </summary>
        private const int GET_THROTTLING_BY_NAME = 0;
        /// <summary>
        /// GetThrottlingPolicy builds a command only for these two values, and
        /// GetDiscoveryThrottling is the only caller in this class; it passes nothing else.
        /// </summary>
        private const int GET_THROTTLING_BY_SCOPE = 1;

        /// <summary>
        /// Flag values used to read mailbox access rights in the local session; they are combined
        /// as a bit mask, so a value can render as several names.
        /// </summary>
        public enum MyMailboxRights
        {
            /// <summary>
            /// Each value is a distinct bit: 1, 2 and 4 are bits 0 to 2, and 65536, 131072, 262144
            /// and 524288 are bits 16 to 19. No two rights share a bit, so a combined value can be
            /// split back into its rights.
            /// </summary>
            FullAccess = 1,
            SendAs = 2,
            ExternalAccount = 4,
            DeleteItem = 65536,
            ReadPermission = 131072,
            ChangePermission = 262144,
            ChangeOwner = 524288
        }

        /// <summary>
        /// Only the constructor sets this and only UninitSD clears it. Every method that runs
        /// commands through the shared CmdletWrapper session tests it first and returns its false
        /// or empty default when it is false. The methods that take explicit credentials never read
        /// it.
        /// </summary>
        private bool bInitWrapperSuccess = false;
        /// <summary>
        /// When set, E15 searches created without source mailboxes take all mailboxes through a
        /// pipeline.
        /// </summary>
        private bool bPipeForSearchAllMailbox = false;

        /// <summary>
        /// Only Init and Uninit are called on this instance. The commands themselves go through
        /// static members of CmdletWrapper, such as Invoke, GetAllObjectsName and
        /// m_bConfigureLocalCall, and not through this field.
        /// </summary>
        private CmdletWrapper wrapper;

        /// <summary>
        /// The wrapper is initialised once here; every method that uses the shared session checks
        /// bInitWrapperSuccess and does nothing when initialisation failed.
        /// </summary>
        public SearchDestroy()
        {
            // Construction never throws to the caller: every failure ends in the catch below, and
            // success is visible only through bInitWrapperSuccess.
            utilDebug.LogFuncCallIn("SearchDestroy::SearchDestroy()", "SearchDestroy.cs");
            // The flag is reset before the attempt, so an exception from the CmdletWrapper
            // constructor or from Init leaves the object in the not-initialised state.
            bInitWrapperSuccess = false;
            try
            {
                // The field is assigned before Init runs. If Init then fails, the flag stays
                // false, and neither the finalizer nor UninitSD calls Uninit on this half-started
                // wrapper.
                wrapper = new CmdletWrapper();
                bInitWrapperSuccess = wrapper.Init(false);
                if (bInitWrapperSuccess)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper ok; set $ConfirmPreference to None",
                   "SearchDestroy.cs");
                    // Only the local session gets $ConfirmPreference set to None, so its cmdlets
                    // do not prompt; remote calls pass Confirm false per command instead.
                    if (CmdletWrapper.m_bConfigureLocalCall)
                        CmdletWrapper.Invoke("$ConfirmPreference = \"None\"");
                }
                else
                {
                    // The failure is only logged and the object remains usable. Each
                    // shared-session method then returns false or an empty string without running
                    // a command, while the methods that open their own runspace still work.
                    utilDebug.LogOpFail("Init cmdlet wrapper fail",
                   "SearchDestroy.cs");
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so a caller can infer a failed start only from the
                // later false or empty results of the shared-session methods.
                utilDebug.LogException(e, "SearchDestroy.cs");
            }
            utilDebug.LogFuncCallOut("SearchDestroy::SearchDestroy()", "SearchDestroy.cs");

        }
        /// <summary>
        /// The finalizer releases the wrapper only if UninitSD has not already done so, since
        /// UninitSD clears the flag.
        /// </summary>
        ~SearchDestroy()
        {
            // The finalizer runs on the garbage collector's finalizer thread at a time the caller
            // does not control, so releasing the session at a known moment requires an explicit
            // call to UninitSD.
            if (bInitWrapperSuccess)
            {
                utilDebug.LogMsg("Uninit cmdlet, ~SearchDestroy()",
            "SearchDestroy.cs");
                // It passes the same argument as UninitSD, so both release paths tear the wrapper
                // down the same way.
                wrapper.Uninit(false);
            }
        }

        /// <summary>
        /// Explicit release of the wrapper; calling it more than once is harmless because the flag
        /// is cleared after the first call.
        /// </summary>
        public void UninitSD()
        {
            // After this block runs, every shared-session method on this instance stops running
            // commands, because they all test the same flag.
            if (bInitWrapperSuccess)  
            {
                utilDebug.LogMsg(" UninitSD cmdlet",
            "SearchDestroy.cs");
                wrapper.Uninit(false);
                bInitWrapperSuccess = false;
            }
        }

        /// <summary>
        /// Prefixes each backtick, straight double quote, dollar sign and typographic double quote
        /// with a backtick so the value stays literal inside a double-quoted PowerShell string. For
        /// example a"b$c becomes a`"b`$c. Null and empty input is returned unchanged.
        /// </summary>
        private static string EscapeForDoubleQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // The builder starts at the input length and grows as escapes are added; for example
            // the three characters $x` become the five characters `$x``.
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // PowerShell treats the typographic quotes U+201C, U+201D and U+201E as double
                // quotes too, so they must be escaped as well or they would end the string.
                if (c == '`' || c == '"' || c == '$' ||
                    c == '\u201C' || c == '\u201D' || c == '\u201E')
                {
                    // The backtick is PowerShell's escape character, so a lone backtick left in
                    // the value would join with the character after it, including the closing
                    // quote that the caller adds.
                    sb.Append('`');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when the lookup ran without an exception, whatever it found, and sMembers
        /// then holds the text that GetAllObjectsName builds from each member's PrimarySMTPAddress.
        /// With the wrapper not initialised it returns false and both outputs stay empty. On an
        /// exception only the message reaches sException.
        /// </summary>
        public bool GetDiscoveryGroupMembers(int iResultSize, out string sMembers, out string sException)
        {
            bool bRet = false;
            sMembers = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetDiscoveryGroupMembers",
                "SearchDestroy.cs");
            // The role group name is fixed; only members of the Discovery Management group are
            // listed, joined by their primary SMTP address.
            string sCommand = "Get-RoleGroupMember" + " " +
            "-Identity \"Discovery Management\"" + " " +
            "-Resultsize " + iResultSize;
         
            // The command text is logged before the flag check, so it appears in the log even when
            // nothing is run.
            utilDebug.LogMsg("Executing command: " + sCommand,
                "SearchDestroy.cs");

            if (bInitWrapperSuccess)
            {
                // Only the remote path fills this instance with commands and runs it, but it is
                // created up front so the finally block can dispose it on every path.
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // The local path runs a script string in which the fixed group name is quoted
                    // in the text, while the remote path passes the same values as typed
                    // parameters. iResultSize goes in as its decimal text, so 100 gives
                    // "-Resultsize 100".
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        sMembers = CmdletWrapper.GetAllObjectsName(sCommand, "PrimarySMTPAddress");
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-RoleGroupMember");
                        thePSCmdlet.AddParameter("Identity", "Discovery Management");
                        // The remote path passes the count as an int, so the cmdlet binds the
                        // number directly and no text is parsed.
                        thePSCmdlet.AddParameter("Resultsize", iResultSize);

                        thePowerShell.Commands = thePSCmdlet;
                        sMembers = CmdletWrapper.GetAllObjectsName(thePowerShell, "PrimarySMTPAddress");
                    }
                    
                    utilDebug.LogMsg("Discovery Management Group Members: " + sMembers,
                    "SearchDestroy.cs");
                    bRet = true;
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    // Only the message text goes back to the caller; the full exception, with its
                    // stack, is written to the log just above.
                    sException = e.Message;
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetDiscoveryGroupMembers",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Selects discovery mailboxes by recipient type, not by name, and returns the text that
        /// GetAllObjectsName builds from their primary SMTP addresses. True means the query ran
        /// without an exception, even when nothing matched.
        /// </summary>
        public bool GetDiscoveryMailboxes(int iResultSize, out string sMailboxes, out string sException)
        {
            bool bRet = false;
            sMailboxes = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetDiscoveryMailboxes",
                "SearchDestroy.cs");
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // The local script gives the condition as a script block in braces with a
                    // double-quoted value. The remote command sends the same condition as a string
                    // with a single-quoted value. Both select RecipientTypeDetails equal to
                    // DiscoveryMailbox.
                    string sCommand = "Get-Mailbox" + " " +
                       "-Resultsize " + iResultSize + " " +
                       "-Filter {RecipientTypeDetails -eq \"DiscoveryMailbox\"}";

                    utilDebug.LogMsg("Executing command: " + sCommand,
                      "SearchDestroy.cs");
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        sMailboxes = CmdletWrapper.GetAllObjectsName(sCommand, "PrimarySMTPaddress");
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Resultsize", iResultSize);
                        thePSCmdlet.AddParameter("Filter", string.Format("RecipientTypeDetails -eq '{0}'", "DiscoveryMailbox"));

                        thePowerShell.Commands = thePSCmdlet;
                        sMailboxes = CmdletWrapper.GetAllObjectsName(thePowerShell, "PrimarySMTPaddress");
                    }

                    utilDebug.LogMsg("Discovery Mailboxes: " + sMailboxes,
                    "SearchDestroy.cs");
                    bRet = true;
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    sException = e.Message;
                }
                finally
                {
                    // The instance is disposed whether or not the query threw, so no PowerShell
                    // object outlives the call.
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetDiscoveryGroupMembers",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Looks up mailboxes that match free text, skips discovery mailboxes and returns up to
        /// iResultSize primary SMTP addresses. A false result can come from a short filter, an
        /// uninitialised wrapper or an exception; only the last of these fills sException.
        /// </summary>
        public bool FilterMailboxes(int iResultSize, string sFilter, out string sMailboxes, out string sException)
        {
            bool bRet = false;
            sMailboxes = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::FilterMailboxes",
                "SearchDestroy.cs");
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // Trim runs inside the try, so a null filter raises an exception that the
                    // catch below turns into a false result with its message in sException.
                    sFilter = sFilter.Trim();
                    // Filters shorter than three characters after trimming are rejected without
                    // running anything; the method still returns false with an empty exception
                    // text, which tells this case apart from a failure.
                    if (sFilter.Length >= 3)
                    {
                        // The local path runs a script string, so the filter is escaped and
                        // quoted; the remote path passes the raw filter as a parameter value,
                        // where no escaping is needed.
                        string sCommand = "Get-Mailbox" +
                             " -Anr \"" + EscapeForDoubleQuotes(sFilter) + "\"" +
                             " -ResultSize unlimited";

                        utilDebug.LogMsg("Executing command: " + sCommand,
                          "SearchDestroy.cs");

                        ICollection<PSObject> results = null;
                        
                        if (CmdletWrapper.m_bConfigureLocalCall)
                        {
                            results = CmdletWrapper.Invoke(sCommand);
                        }
                        else
                        {
                            PSCommand thePSCmdlet = new PSCommand();
                            thePSCmdlet.AddCommand("Get-Mailbox");
                            thePSCmdlet.AddParameter("Anr", sFilter);
                            // Both paths ask for an unlimited result size, so the server returns
                            // every match, and the iResultSize cap is applied only by the loop
                            // below.
                            thePSCmdlet.AddParameter("ResultSize", "unlimited");
                            thePowerShell.Commands = thePSCmdlet;
                            results = CmdletWrapper.Invoke(thePowerShell);
                        }

                        // Counting happens on the client. With iResultSize 2 and results
                        // [discovery, a, b, c], the discovery row is skipped, a and b are kept,
                        // the count reaches 2 after b and the loop breaks before c, giving "a;b;".
                        int mailboxCount = 0;
                        foreach (PSObject result in results)
                        {
                            // Discovery mailboxes are skipped and do not count toward the result
                            // limit.
                            PSPropertyInfo psType = result.Properties["RecipientTypeDetails"];
                            if (psType != null && psType.Value.ToString() == "DiscoveryMailbox")
                            {
                                continue;
                            }

                            PSPropertyInfo psInfo = result.Properties["PrimarySMTPaddress"];
                            if (psInfo != null)
                            {
                                // Addresses are joined with a trailing semicolon, for example
                                // "a@x;b@y;". Results without a PrimarySMTPaddress property are
                                // still counted toward the limit but add nothing.
                                sMailboxes += psInfo.Value;
                                sMailboxes += ";";
                            }
                            mailboxCount += 1;
                            // The limit compares for equality after incrementing, so a result size
                            // of zero or less never stops the loop and every result is returned.
                            if (mailboxCount == iResultSize)
                            {
                                break;
                            }
                        }
                            utilDebug.LogMsg("Mailboxes: " + sMailboxes + "filter: " + sFilter,
                            "SearchDestroy.cs");
                        bRet = true;
                    }
                    else
                    {
                        // Only a log entry records the rejection. A two-character input such as
                        // "ab" runs no query and returns false with sException still empty.
                        utilDebug.LogMsg("The  number of characters is too small, it should be greater than or equal to 3",
                           "SearchDestroy.cs");
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    sException = e.Message;
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::FilterMailboxes",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Follows FilterMailboxes, with the same three-character minimum and unlimited fetch, but
        /// no recipient type is skipped here: every returned group counts toward iResultSize, and
        /// each group's primary SMTP address is added with a trailing semicolon.
        /// </summary>
        public bool FilterDistributionGroups(int iResultSize, string sFilter, out string sGroups, out string sException)
        {
            bool bRet = false;
            sGroups = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::FilterDistributionGroups",
                "SearchDestroy.cs");
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    sFilter = sFilter.Trim();
                    if (sFilter.Length >= 3)
                    {
                        // The filter is escaped only for the local script text; the remote branch
                        // below sends the trimmed filter unchanged as the Anr value, where it is
                        // bound rather than parsed.
                        string sCommand = "Get-DistributionGroup" +
                             " -Anr \"" + EscapeForDoubleQuotes(sFilter) + "\"" +
                             " -ResultSize unlimited";

                        utilDebug.LogMsg("Executing command: " + sCommand,
                          "SearchDestroy.cs");

                        ICollection<PSObject> results = null;

                        if (CmdletWrapper.m_bConfigureLocalCall)
                        {
                            results = CmdletWrapper.Invoke(sCommand);
                        }
                        else
                        {
                            PSCommand thePSCmdlet = new PSCommand();
                            thePSCmdlet.AddCommand("Get-DistributionGroup");
                            thePSCmdlet.AddParameter("Anr", sFilter);
                            thePSCmdlet.AddParameter("ResultSize", "unlimited");
                            thePowerShell.Commands = thePSCmdlet;
                            results = CmdletWrapper.Invoke(thePowerShell);
                        }
                        // A group that has no PrimarySMTPaddress still counts here, so with
                        // iResultSize 3 fewer than three addresses can come back. A result size of
                        // zero or less never equals the count after an increment, so every group
                        // is returned.
                        int mailboxCount = 0;
                        foreach (PSObject result in results)
                        {
                            PSPropertyInfo psInfo = result.Properties["PrimarySMTPaddress"];
                            if (psInfo != null)
                            {
                                sGroups += psInfo.Value;
                                sGroups += ";";
                            }
                            mailboxCount += 1;
                            if (mailboxCount == iResultSize)
                            {
                                break;
                            }
                        }

                        utilDebug.LogMsg("DistributionGroups: " + sGroups + "filter: " + sFilter,
                        "SearchDestroy.cs");
                        bRet = true;
                    }
                    else
                    {
                        utilDebug.LogMsg("The  number of characters is too small, it should be greater than or equal to 3",
                           "SearchDestroy.cs");
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    sException = e.Message;
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::FilterDistributionGroups",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Unlike the other filter methods this one has no minimum length, and it collects each
        /// database Name rather than an address. True means the query ran, even when no database
        /// matched, which leaves sDatabases empty.
        /// </summary>
        public bool FilterDatabase(int iResultSize, string sFilter, out string sDatabases, out string sException)
        {
            bool bRet = false;
            sDatabases = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::FilterDatabase",
                "SearchDestroy.cs");
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // Whitespace is trimmed before the asterisks. " *db* " first becomes "*db*"
                    // and then "db", while "* db" keeps its inner space and gives " db", so the
                    // pattern becomes "* db*".
                    sFilter = sFilter.Trim();
                    // Leading and trailing asterisks are stripped before the filter is wrapped in
                    // asterisks again, so "*db*" and "db" both become "*db*". An empty filter
                    // becomes "**", which matches every database.
                    char[] owsp = { '*' };
                    sFilter = sFilter.Trim(owsp);
                    string sCommand = "Get-MailboxDatabase -Identity \"*" + EscapeForDoubleQuotes(sFilter) + "*\"";

                    utilDebug.LogMsg("Executing command: " + sCommand,
                      "SearchDestroy.cs");

                    ICollection<PSObject> results = null;

                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        results = CmdletWrapper.Invoke(sCommand);
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-MailboxDatabase");
                        // The remote value is not escaped because it is bound as a parameter value
                        // rather than parsed as script. Asterisks inside the filter are kept, so
                        // "a*b" is sent as "*a*b*".
                        thePSCmdlet.AddParameter("Identity", "*" + sFilter + "*");
                        thePowerShell.Commands = thePSCmdlet;
                        results = CmdletWrapper.Invoke(thePowerShell);
                    }
                    // Each returned database counts toward iResultSize even when it has no Name
                    // property, so fewer names than the limit can be returned.
                    int mailboxCount = 0;
                    foreach (PSObject result in results)
                    {
                        PSPropertyInfo psInfo = result.Properties["Name"];
                        if (psInfo != null)
                        {
                            sDatabases += psInfo.Value;
                            sDatabases += ";";
                        }
                        mailboxCount += 1;
                        if (mailboxCount == iResultSize)
                        {
                            break;
                        }
                    }
                    utilDebug.LogMsg("Database: " + sDatabases + "filter: " + sFilter,
                        "SearchDestroy.cs");
                    bRet = true;
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    sException = e.Message;
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::FilterDatabase",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Trims every element in place; a null element would throw.
        /// </summary>
        private void TrimAllStringInArray(ref string[] arr)
        {
            // Length is read first, so a null array throws here before any element is touched; an
            // empty array leaves the loop at once.
            int iLen = arr.Length;
            for (int i = 0; i < iLen; ++i)
            {
                arr[i] = arr[i].Trim();
            }
        }

        /// <summary>
        /// Every argument passes through unchanged, because both flows take the same parameter
        /// list. Only bE15 chooses the flow, and for the E15 flow the pipe option set through
        /// SetPipeForSearchAllMailbox also applies.
        /// </summary>
        public bool NewMailboxSearch(bool bE15,
            string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            bool bEstimateOnly,
            string sName,
            string sKeyword,
            string sMsgType,
            string sSender,
            string sRecipient,
            string sStartDate,
            string sEndDate,
            string sSrcMbx,
            string sTargetMbx,
            out string sException)
        {
            // The flag chooses between two creation flows: the E15 flow also looks up and starts
            // the search, the E14 flow only creates it.
            if (bE15)
            {
                return NewMailboxSearchE15(sUsername,
                    sDomain,
                    sPassword,
                    sFQDN,
                    bEstimateOnly,
                    sName,
                    sKeyword,
                    sMsgType,
                    sSender,
                    sRecipient,
                    sStartDate,
                    sEndDate,
                    sSrcMbx,
                    sTargetMbx,
                    out sException);
            }
            else
            {
                return NewMailboxSearchE14(sUsername,
                    sDomain,
                    sPassword,
                    sFQDN,
                    bEstimateOnly,
                    sName,
                    sKeyword,
                    sMsgType,
                    sSender,
                    sRecipient,
                    sStartDate,
                    sEndDate,
                    sSrcMbx,
                    sTargetMbx,
                    out sException);
            }

        }
        /// <summary>
        /// The setting is kept per instance and read only by NewMailboxSearchE15, and only when
        /// sSrcMbx is empty. The E14 flow and every other method ignore it.
        /// </summary>
        public void SetPipeForSearchAllMailbox(bool bEnable)
        {
            bPipeForSearchAllMailbox = bEnable;
        }

        /// <summary>
        /// Builds a one-use remote session from the given credentials and host, runs
        /// New-MailboxSearch once and disposes the session; it does not use the shared wrapper or
        /// its flag. The password and the optional filter strings are read before the try, so a
        /// null there throws to the caller instead of filling sException.
        /// </summary>
        private bool NewMailboxSearchE14(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            bool bEstimateOnly,
            string sName,
            string sKeyword,
            string sMsgType,
            string sSender,
            string sRecipient,
            string sStartDate,
            string sEndDate,
            string sSrcMbx,
            string sTargetMbx,
            out string sException)
        {
            bool bRet = false;
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::NewMailboxSearchE14",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            // PSCredential takes a SecureString, so the password is copied into one character by
            // character.
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            // The endpoint is always http on the given FQDN with path /PowerShell; the
            // Microsoft.Exchange shell URI selects the Exchange session configuration.
            string sConnString = "http://" + sFQDN + "/PowerShell";

            // The Uri is built outside the try, so a host value that does not form a valid URI
            // throws to the caller rather than coming back through sException.
            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString), 
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            // Kerberos is chosen explicitly rather than left to negotiation. Creating the runspace
            // does not connect; the connection and its authentication happen at Open inside the
            // try, so their failures come back through sException.
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            thePSCmdlet.AddCommand("New-MailboxSearch");
            // GetMailboxSearch, StopMailboxSearch and RemoveMailboxSearch all find the search by
            // this same string, so they must be given exactly this name.
            thePSCmdlet.AddParameter("Name", sName);
            thePSCmdlet.AddParameter("TargetMailbox", sTargetMbx);
            // Duplicate messages are always kept in the results because this flag is passed as
            // false regardless of input.
            thePSCmdlet.AddParameter("ExcludeDuplicateMessages", false);
            char[] charParam = {','};

            // This string is built only for the log; the command actually run is thePSCmdlet,
            // whose parameters are passed as values and not parsed as script.
            string sCmdletStr = "New-MailboxSearch -Name \"" +
                sName + "\" -TargetMailbox " + sTargetMbx + 
                " -ExcludeDuplicateMessages $false";
            // An empty keyword adds no SearchQuery, so the search is not narrowed by content.
            // Every optional input below follows the same rule: an empty string omits its
            // parameter.
            if (sKeyword.Length > 0)
            {
                thePSCmdlet.AddParameter("SearchQuery", sKeyword);
                sCmdletStr += " -SearchQuery \"" + sKeyword + "\"";
            }
            if (sMsgType.Length > 0)
            {
                // Comma-separated lists become string arrays; empty pieces are dropped and each
                // piece is trimmed, so "a, ,b" yields two entries, "a" and "b".
                string[] strArr = sMsgType.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                // The trimmed array binds as a multi-valued parameter; for example "Email,
                // Meetings" is sent as ["Email", "Meetings"].
                thePSCmdlet.AddParameter("MessageTypes", strArr);
                // The log keeps the raw comma list, so its spacing can differ from the trimmed
                // values actually sent.
                sCmdletStr += " -MessageTypes " + sMsgType;
            }
            if (sSender.Length > 0)
            {
                string[] strArr = sSender.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("Senders", strArr);
                sCmdletStr += " -Senders " + sSender;
            }
            if (sRecipient.Length > 0)
            {
                string[] strArr = sRecipient.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("Recipients", strArr);
                sCmdletStr += " -Recipients " + sRecipient;
            }
            // Dates are sent as text and converted by the remote cmdlet's parameter binding, so
            // their format must be one the remote session accepts; nothing here checks them first.
            if (sStartDate.Length > 0)
            {
                thePSCmdlet.AddParameter("StartDate", sStartDate);
                sCmdletStr += " -StartDate " + sStartDate;
            }
            if (sEndDate.Length > 0)
            {
                thePSCmdlet.AddParameter("EndDate", sEndDate);
                sCmdletStr += " -EndDate " + sEndDate;
            }
            if (sSrcMbx.Length > 0)
            {
                string[] strArr = sSrcMbx.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("SourceMailboxes", strArr);
                sCmdletStr += " -SourceMailboxes " + sSrcMbx;
            }
            // Estimate-only and full logging are exclusive here: an estimate search gets the
            // EstimateOnly switch and no LogLevel.
            if (bEstimateOnly)
            {
                // A parameter added with no value is sent as a switch that is present.
                thePSCmdlet.AddParameter("EstimateOnly");
                sCmdletStr += " -EstimateOnly";
            }
            else
            {
                thePSCmdlet.AddParameter("LogLevel", "Full");
                sCmdletStr += " -LogLevel Full";
            }
            // This loop only logs each command; the local string it builds is not used.
            CommandCollection theCollec = thePSCmdlet.Commands;
            foreach (Command theCmd in theCollec)
            {
                utilDebug.LogMsg("Command: " + theCmd.ToString(),
                    "SearchDestroy.cs");
                string command = theCmd.ToString();
            }
            try
            {
                theRunSpace.Open();
                // The runspace must be open before it is assigned and the commands invoked; Invoke
                // on an unopened remote runspace fails.
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                // The output is discarded, and only a terminating error raises an exception here.
                // Errors that the remote cmdlet writes as non-terminating go to the error stream
                // and still let the method return true.
                thePowerShell.Invoke();
                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                // The runspace is disposed on every path, including when Open throws, so no remote
                // session outlives the call.
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::NewMailboxSearchE14",
                "SearchDestroy.cs");
            return bRet;
        }
        /// <summary>
        /// Public, so it can also be called directly, and it still uses this instance's pipe
        /// option. Creation, lookup and start all run in one remote session. As in the E14 flow,
        /// the optional inputs are read before the try.
        /// </summary>
        public bool NewMailboxSearchE15(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            bool bEstimateOnly,
            string sName,
            string sKeyword,
            string sMsgType,
            string sSender,
            string sRecipient,
            string sStartDate,
            string sEndDate,
            string sSrcMbx,
            string sTargetMbx,
            out string sException)
        {
            bool bRet = false;
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::NewMailboxSearchE15",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";

            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString), 
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();

            string sCmdletStr = "";
            // With no source mailboxes and the pipe option enabled, Get-Mailbox is chained in
            // front so that every mailbox is piped into the new search as its source.
            if (sSrcMbx.Length == 0 && bPipeForSearchAllMailbox)
            {
                // A second command added to the same PSCommand is chained after this one, so every
                // mailbox flows into New-MailboxSearch as pipeline input; the log mirrors this as
                // "Get-Mailbox | New-MailboxSearch ...".
                thePSCmdlet.AddCommand("Get-Mailbox");
                sCmdletStr += "Get-Mailbox | ";
            }

            thePSCmdlet.AddCommand("New-MailboxSearch");
            thePSCmdlet.AddParameter("Name", sName);
            thePSCmdlet.AddParameter("TargetMailbox", sTargetMbx);
            thePSCmdlet.AddParameter("ExcludeDuplicateMessages", false);
            char[] charParam = {','};

            sCmdletStr += "New-MailboxSearch -Name \"" +
                sName + "\" -TargetMailbox " + sTargetMbx + 
                " -ExcludeDuplicateMessages $false";
            if (sKeyword.Length > 0)
            {
                thePSCmdlet.AddParameter("SearchQuery", sKeyword);
                sCmdletStr += " -SearchQuery \"" + sKeyword + "\"";
            }
            if (sMsgType.Length > 0)
            {
                string[] strArr = sMsgType.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("MessageTypes", strArr);
                sCmdletStr += " -MessageTypes " + sMsgType;
            }
            if (sSender.Length > 0)
            {
                string[] strArr = sSender.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("Senders", strArr);
                sCmdletStr += " -Senders " + sSender;
            }
            if (sRecipient.Length > 0)
            {
                string[] strArr = sRecipient.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("Recipients", strArr);
                sCmdletStr += " -Recipients " + sRecipient;
            }
            if (sStartDate.Length > 0)
            {
                thePSCmdlet.AddParameter("StartDate", sStartDate);
                sCmdletStr += " -StartDate " + sStartDate;
            }
            if (sEndDate.Length > 0)
            {
                thePSCmdlet.AddParameter("EndDate", sEndDate);
                sCmdletStr += " -EndDate " + sEndDate;
            }
            // The pipe option applies only when sSrcMbx is empty, so SourceMailboxes and piped
            // mailboxes are never combined in one call.
            if (sSrcMbx.Length > 0)
            {
                string[] strArr = sSrcMbx.Split(charParam, StringSplitOptions.RemoveEmptyEntries);
                TrimAllStringInArray(ref strArr);
                thePSCmdlet.AddParameter("SourceMailboxes", strArr);
                sCmdletStr += " -SourceMailboxes " + sSrcMbx;
            }
            if (bEstimateOnly)
            {
                thePSCmdlet.AddParameter("EstimateOnly");
                sCmdletStr += " -EstimateOnly";
            }
            else
            {
                thePSCmdlet.AddParameter("LogLevel", "Full");
                sCmdletStr += " -LogLevel Full";
            }

            
            // The lookup and start commands are prepared before connecting and are keyed by sName,
            // so they find the search only if it was created under exactly that name.
            PSCommand theGetCmdlet = new PSCommand();
            theGetCmdlet.AddCommand("Get-MailboxSearch");
            theGetCmdlet.AddParameter("Identity", sName);
            string getCmdStr = "Get-MailboxSearch -Identity \"" + sName + "\"";

            PSCommand theStartCmdlet = new PSCommand();
            theStartCmdlet.AddCommand("Start-MailboxSearch");
            theStartCmdlet.AddParameter("Identity", sName);
            string startCmdStr = "Start-MailboxSearch -Identity \"" + sName + "\"";
            
            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;

                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                // Creation, lookup and start reuse one PowerShell instance on one open runspace;
                // each step replaces Commands before invoking, so the order here is the order of
                // execution.
                thePowerShell.Invoke();

                thePowerShell.Commands = theGetCmdlet;
                utilDebug.LogMsg("Executing command: " + getCmdStr,
                    "SearchDestroy.cs");
                // Any returned object counts as found; none of its properties are examined before
                // the start.
                ICollection<PSObject> results = thePowerShell.Invoke();
                // The search is started only when the lookup by name finds it, so a failed
                // creation that raised no exception does not lead to a start attempt.
                if (results.Count > 0)
                {
                    thePowerShell.Commands = theStartCmdlet;
                    utilDebug.LogMsg("Executing command: " + startCmdStr,
                        "SearchDestroy.cs");
                    // Output from the start is discarded, and a non-terminating error from it does
                    // not change the result.
                    thePowerShell.Invoke();
                }
                
                // True means the commands ran without an exception; it does not prove the search
                // was started, since the start step is skipped when the lookup returns nothing.
                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::NewMailboxSearchE15",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Opens its own remote session from the given credentials, sends Stop-MailboxSearch once
        /// for the named search, and returns true unless a terminating error occurs. It neither
        /// waits nor checks that the search actually stopped.
        /// </summary>
        public bool StopMailboxSearch(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            string sName,
            out string sException)
        {
            bool bRet = false;
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::StopMailboxSearch",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";

            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            thePSCmdlet.AddCommand("Stop-MailboxSearch");
            thePSCmdlet.AddParameter("Identity", sName);
            // Confirm is passed as false so the remote cmdlet does not wait for a prompt that
            // cannot be answered.
            thePSCmdlet.AddParameter("Confirm", false);
            string sCmdletStr = "Stop-MailboxSearch -Identity \"" +
                sName + "\"";
            
            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                thePowerShell.Invoke();
                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::StopMailboxSearch",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Sends Remove-MailboxSearch and then confirms the removal by polling Get-MailboxSearch in
        /// the same session. The result reflects what the polling saw, not just whether the remove
        /// command ran.
        /// </summary>
        public bool RemoveMailboxSearch(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            string sName,
            out string sException)
        {
            bool bRet = false;
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::RemoveMailboxSearch",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";

            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            thePSCmdlet.AddCommand("Remove-MailboxSearch");
            thePSCmdlet.AddParameter("Identity", sName);
            thePSCmdlet.AddParameter("Confirm", false);
            string sCmdletStr = "Remove-MailboxSearch -Identity \"" +
                sName + "\"";

            PSCommand theGetCmdlet = new PSCommand();
            theGetCmdlet.AddCommand("Get-MailboxSearch");
            theGetCmdlet.AddParameter("Identity", sName);
            string getCmdStr = "Get-MailboxSearch -Identity \"" +
                sName + "\"";
            
            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                // A terminating error from the removal jumps to the catch and skips polling. A
                // non-terminating failure falls through to polling, which then finds the search
                // still present with some other status and ends with false.
                thePowerShell.Invoke();
                // If the first poll finds nothing, the method returns true after about two seconds
                // of sleep. If all five polls see DeletionInProgress, it returns false after about
                // ten.
                int iRetryCount = 0;
                // Removal can be asynchronous: the search may linger with status
                // DeletionInProgress. The loop polls every two seconds and gives up after
                // MAX_RETRY_TIMES such polls, roughly ten seconds, leaving the return value false.
                do
                {
                    // Sleeping before the first lookup gives the server time to act on the
                    // removal; it blocks the calling thread for the whole wait.
                    Thread.Sleep(2000);

                    thePowerShell.Commands = theGetCmdlet;
                    utilDebug.LogMsg("Executing command: " + getCmdStr,
                    "SearchDestroy.cs");
                    ICollection<PSObject> results = thePowerShell.Invoke();
                    // An empty result means the search no longer exists, which is the only path
                    // that reports success.
                    if (results.Count == 0)
                    {
                        bRet = true;
                        utilDebug.LogMsg("success to call Remove-MailboxSearch",
                            "SearchDestroy.cs");
                        break;
                    }
                    // Only the first returned search is examined. ICollection has no indexer, so
                    // the first element is taken by starting a foreach and breaking at once.
                    PSObject tmpObj = null;
                    foreach (PSObject tmppsObj in results)
                    {
                        tmpObj = tmppsObj;
                        break;
                    }
                    // Members covers every kind of member, not only properties, so the lookup
                    // finds Status however the returned object exposes it.
                    PSMemberInfo statusObj = tmpObj.Members[STR_PROP_NAME_STATUS];
                    // If the status member is missing or null the retry count is not advanced, so
                    // the loop repeats another two-second poll without consuming an attempt.
                    if (statusObj != null && statusObj.Value != null)
                    {
                        string statusValue = statusObj.Value.ToString();
                        utilDebug.LogMsg("task status: " + statusValue,
                            "SearchDestroy.cs");
                        // Any status other than DeletionInProgress ends the loop at once without
                        // success, since the search is still present and not being deleted.
                        if (statusValue == STR_PROP_VALUE_STATUS_DELETIONINPROGRESS)
                        {
                            iRetryCount++;
                            utilDebug.LogMsg("try to remove again. task: " + sName,
                            "SearchDestroy.cs");
                        }
                        else
                        {
                            utilDebug.LogMsg("cannot delete task: " + sName,
                            "SearchDestroy.cs");
                            break;
                        }
                    }
                        
                } while (iRetryCount < MAX_RETRY_TIMES);


            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::RemoveMailboxSearch",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Reads a search's status and counts once. When a failed or partial result has no error
        /// text yet, it reads them again after thirty seconds. Every output comes from whichever
        /// call ran last.
        /// </summary>
        public bool GetMailboxSearch(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            bool bEstimate,
            string sName,
            out string sStatus,
            out string sResultNumber,
            out string sResultSize,
            out string sErrors,
            out string sException)
        {
            // we need to get error once after status as Failed or PartiallySucceeded
            bool bRet = false;
            // If this first call throws, sStatus stays empty, so neither status test matches, the
            // thirty-second retry is skipped and the false result returns at once.
            bRet = GetMailboxSearchImpl(sUsername,
            sDomain,
            sPassword,
            sFQDN,
            bEstimate,
            sName,
            out sStatus,
            out sResultNumber,
            out sResultSize,
            out sErrors,
            out sException);
            // Errors of a failed or partially succeeded search can be filled in after the status
            // changes, so when the status says so but the error text is still empty the query is
            // repeated once after thirty seconds.
            if ((sStatus.Contains("Failed") || 
                sStatus.Contains("PartiallySucceeded")) 
                && sErrors.Length == 0)
            {
                utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxSearch Failed to get errors, wait 30s to get again", "SearchDestroy.cs");
                // The wait blocks the caller's thread for the full thirty seconds and cannot be
                // cancelled from here. Contains is case-sensitive, so only the exact casings
                // Failed and PartiallySucceeded trigger it.
                Thread.Sleep(30000);
                // The second call overwrites every output, including the status, so callers see
                // only the later snapshot.
                bRet = GetMailboxSearchImpl(sUsername,
                    sDomain,
                    sPassword,
                    sFQDN,
                    bEstimate,
                    sName,
                    out sStatus,
                    out sResultNumber,
                    out sResultSize,
                    out sErrors,
                    out sException);
            }
            return bRet;
        }

        /// <summary>
        /// Runs one Get-MailboxSearch in a fresh remote session and copies four values from the
        /// first returned object into text. All outputs start empty, so a missing or null member
        /// leaves its output empty.
        /// </summary>
        private bool GetMailboxSearchImpl(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            bool bEstimate,
            string sName,
            out string sStatus,
            out string sResultNumber,
            out string sResultSize,
            out string sErrors,
            out string sException)
        {
            bool bRet = false;
            sErrors = sResultSize = sResultNumber = sStatus = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxSearch",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";
            
            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            thePSCmdlet.AddCommand("Get-MailboxSearch");
            thePSCmdlet.AddParameter("Identity", sName);
            string sCmdletStr = "Get-MailboxSearch -Identity \"" +
                sName + "\"";

            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;

                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                ICollection<PSObject> results = thePowerShell.Invoke();
                // With no matching search the outputs stay empty and the method still returns
                // true; only an exception makes it return false.
                if (results.Count > 0)
                {
                    // ICollection has no indexer, so the first element is reached by starting a
                    // foreach and breaking after one pass.
                    PSObject tmpObj = null;
                    foreach (PSObject tmppsObj in results)
                    {
                        tmpObj = tmppsObj;
                        break;
                    }
                    string sPropName = STR_PROP_NAME_STATUS;
                    string sPropResultNumber = "ResultNumber";
                    string sPropResultSize = "ResultSize";
                    string sPropErrors = "Errors";
                    // Estimate-only searches report their counts under ResultNumberEstimate and
                    // ResultSizeEstimate, so the property names are switched rather than the
                    // cmdlet.
                    if (bEstimate)
                    { 
                        sPropResultNumber += "Estimate";
                        sPropResultSize += "Estimate";
                    }
                    PSMemberInfo statusObj = tmpObj.Members[sPropName];
                    if (statusObj != null && statusObj.Value != null)
                    {
                        // The status text set here is what GetMailboxSearch tests with Contains
                        // for Failed or PartiallySucceeded.
                        sStatus = statusObj.Value.ToString();
                        utilDebug.LogMsg(sPropName + ": " + sStatus,
                        "SearchDestroy.cs");
                    }
                    PSMemberInfo resultNumberObj = tmpObj.Members[sPropResultNumber];
                    if (resultNumberObj != null && resultNumberObj.Value != null)
                    {
                        sResultNumber = resultNumberObj.Value.ToString();
                        utilDebug.LogMsg(sPropResultNumber + ": " + sResultNumber,
                        "SearchDestroy.cs");
                    }
                    PSMemberInfo resultSizeObj = tmpObj.Members[sPropResultSize];
                    if (resultSizeObj != null && resultSizeObj.Value != null)
                    {
                        // The size goes back as the remote object's text form, not as a number, so
                        // callers must parse it themselves if they need arithmetic.
                        sResultSize = resultSizeObj.Value.ToString();
                        utilDebug.LogMsg(sPropResultSize + ": " + sResultSize,
                        "SearchDestroy.cs");
                    }
                    PSMemberInfo errorsObj = tmpObj.Members[sPropErrors];
                    if (errorsObj != null && errorsObj.Value != null)
                    {
                        sErrors = errorsObj.Value.ToString();
                        utilDebug.LogMsg(sPropErrors + ": " + sErrors,
                        "SearchDestroy.cs");
                    }
                }
                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxSearch",
                "SearchDestroy.cs");

            return bRet;
        }

        /// <summary>
        /// True only when the lookup returns at least one mailbox; errors such as an unknown
        /// identity are caught and give false.
        /// </summary>
        public bool GetMailboxIsexist(string sMbxName)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxIsexist()",
                "SearchDestroy.cs");
           
            bool bRet = false;
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // The local script quotes and escapes the name, and the remote branch passes
                    // it as a bound value, so a name with quotes or dollar signs is looked up as
                    // written on both paths.
                    string sCommand = "Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(sMbxName) + "\"";
                    utilDebug.LogMsg("Executing command: " + sCommand,
                                  "SearchDestroy.cs");
                    
                    ICollection<PSObject> results = null;
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        results = CmdletWrapper.Invoke(sCommand);
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", sMbxName);
                        thePowerShell.Commands = thePSCmdlet;
                        results = CmdletWrapper.Invoke(thePowerShell);
                    }
                    if (results.Count > 0)
                    {
                       bRet = true;
                    }
                    else
                    {
                       // The log text speaks of a discovery mailbox, but the check applies to
                       // whatever identity is passed in.
                       utilDebug.LogMsg("Discovery Mailbox does not exist",
                        "SearchDestroy.cs");
                    }
                }
                catch (Exception e)
                {
                    // The exception is only logged, so the caller sees the same false as for a
                    // mailbox that does not exist.
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxIsexist",
               "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Returns true when the mailbox can be found and its database can be looked up. An unknown
        /// mailbox, an unresolved database, an uninitialised wrapper or any exception gives false,
        /// and failures reach only the log.
        /// </summary>
        public bool GetMailboxDatabaseIsExist(string sMbxName)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxDatabaseIsExist()",
                "SearchDestroy.cs");
            bool bRet = false;

            if (bInitWrapperSuccess)
            {
                // Both statements run in one script so the mailbox stored in $mbx is visible to
                // the second command; the remote path reproduces this by reading the database
                // property and issuing a second command.
                string sCommand = "$mbx = Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(sMbxName) + "\";" +
                    "Get-MailboxDatabase -Identity $mbx.database";
                utilDebug.LogMsg("Executing command: " + sCommand,
                              "SearchDestroy.cs");
                ICollection<PSObject> results = null;
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    try 
                    {
                        // The assignment to $mbx writes nothing to the pipeline, so these results
                        // come only from Get-MailboxDatabase, and a count above zero means the
                        // database resolved.
                        results = CmdletWrapper.Invoke(sCommand);
                        if (results.Count > 0)
                        {
                            bRet = true;
                        }
                        else
                        {
                            utilDebug.LogMsg("Discovery Mailbox resides database does not exist",
                             "SearchDestroy.cs");
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                }              
                else
                {
                    // In this method only the remote branch creates a PowerShell instance, and
                    // only that branch disposes one.
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", sMbxName);
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results1 = CmdletWrapper.Invoke(thePowerShell);
                        if (results1.Count > 0)
                        {
                            // Each returned mailbox is tried in turn until one of them resolves
                            // its database; then the loop stops.
                            foreach (PSObject result in results1)
                            {
                                PSPropertyInfo psInfo = result.Properties["database"];
                                if (psInfo != null)
                                {
                                    // The same PSCommand is cleared and refilled for the follow-up
                                    // command, so the mailbox lookup results must already be read
                                    // before this point.
                                    thePSCmdlet.Clear();
                                    thePSCmdlet.AddCommand("Get-MailboxDatabase");
                                    // The database value is passed as the object it arrived as,
                                    // not as text, and is bound as the Identity of the follow-up
                                    // query.
                                    thePSCmdlet.AddParameter("Identity", psInfo.Value);
                                    thePowerShell.Commands = thePSCmdlet;
                                    results = CmdletWrapper.Invoke(thePowerShell);
                                    if (results.Count > 0)
                                    {
                                        bRet = true;
                                        utilDebug.LogMsg("Discovery Mailbox resides database is:" + psInfo.Value.ToString(),
                                                      "SearchDestroy.cs");
                                        break;
                                    }
                                    else
                                    {
                                        utilDebug.LogMsg("Discovery Mailbox resides database does not exist",
                                                    "SearchDestroy.cs");
                                    }
                                }
                            }
                        }                        
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxDatabaseIsExist()",
                "SearchDestroy.cs");
            return bRet;

        }

        /// <summary>
        /// Reports whether the mailbox's database is mounted, judged from the text of its Mounted
        /// value. False covers an unknown mailbox, an unmounted or unreadable database, an
        /// uninitialised wrapper and any exception.
        /// </summary>
        public bool GetMailboxDBIsmounted(string sMbxName)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxDBIsmounted()",
                "SearchDestroy.cs");
            bool bRet = false;
            string sRta = "";
            if (bInitWrapperSuccess)
            {
                // The Status switch makes Get-MailboxDatabase query the database's current state,
                // which is where the Mounted value read below comes from.
                string sCommand = "$mbx = Get-Mailbox -Identity \"" 
                    + EscapeForDoubleQuotes(sMbxName) + "\";" + "Get-MailboxDatabase -Identity $mbx.database -Status";
                utilDebug.LogMsg("Executing command: " + sCommand,
                                 "SearchDestroy.cs");
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    try
                    {
                        // The returned text is then matched with Contains. "True" gives true,
                        // while "False" or an empty string gives false.
                        sRta = CmdletWrapper.GetAllObjectsName(sCommand, "Mounted");
                        utilDebug.LogMsg("Default Discovery Mailbox Mounted: " + sRta, "SearchDestroy.cs");
                    }

                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    // A match on the text "True" anywhere in the returned value counts as mounted;
                    // if the query threw, the value stays empty and the result is false.
                    if (sRta.Contains("True"))
                    {
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
                
                else
                {
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", sMbxName);
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results = CmdletWrapper.Invoke(thePowerShell);
                        
                        // If Get-Mailbox returns nothing, the loop never runs and the result stays
                        // false.
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                PSPropertyInfo psInfo = result.Properties["database"];
                                if (psInfo != null)
                                {
                                    thePSCmdlet.Clear();
                                    thePSCmdlet.AddCommand("Get-MailboxDatabase");
                                    thePSCmdlet.AddParameter("Identity", psInfo.Value);
                                    thePSCmdlet.AddParameter("Status");
                                    thePowerShell.Commands = thePSCmdlet;
                                    sRta = CmdletWrapper.GetAllObjectsName(thePowerShell, "Mounted");
                                    utilDebug.LogMsg("IsMounted:" + sRta.ToString(),
                                                      "SearchDestroy.cs");
                                    if (sRta.Contains("True"))
                                    { 
                                        bRet = true;
                                        utilDebug.LogMsg("IsMounted:" + sRta.ToString(),
                                                      "SearchDestroy.cs");
                                    }
                                    else
                                    {
                                        bRet = false;
                                    }
                                }
                                else
                                {
                                    utilDebug.LogMsg("Discovery Mailbox resides database does not exist",
                                                    "SearchDestroy.cs");
                                }
                                // Only the first returned mailbox is examined, whether or not it
                                // carries a database property.
                                break;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxDBIsmounted, bRet:" + bRet.ToString(),
                "SearchDestroy.cs");
            return bRet;
        }
        
        /// <summary>
        /// Checks whether the named user or group holds FullAccess on the mailbox. It returns true
        /// only when some returned AccessRights entry includes FullAccess; no entry, another right,
        /// an uninitialised wrapper or any exception gives false.
        /// </summary>
        public bool GetDiscoveryHasFullPermissionOfMailbox(string sMbxName, string sGroupName)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetDiscoveryHasFullPermissionOfMailbox()",
                "SearchDestroy.cs");
            bool bRet = false;
            string sRta = "";
           
            if (bInitWrapperSuccess)
            {
              // Both names are escaped for the script text, and the output is narrowed with select
              // to AccessRights, the only property read below.
              string sCommand = "Get-MailboxPermission -Identity \"" 
                     + EscapeForDoubleQuotes(sMbxName) + "\" -user \"" 
                     + EscapeForDoubleQuotes(sGroupName) + "\" | select AccessRights"; 
              utilDebug.LogMsg("Executing command: " + sCommand,
                              "SearchDestroy.cs");
              if (CmdletWrapper.m_bConfigureLocalCall)
              {
                try
                {
                    ICollection<PSObject> results = CmdletWrapper.Invoke(sCommand);
                    foreach (PSObject result in results)
                    {
                        // In the local session AccessRights is cast to the local enum array, whose
                        // flag values are listed above; any other runtime type makes the cast
                        // throw, which is caught and leaves the result false.
                        MyMailboxRights[] arrRights = (MyMailboxRights[])result.Properties["AccessRights"].Value;
                        foreach (MyMailboxRights right in arrRights)
                        {
                            object oRight = right;
                            sRta = oRight.ToString();
                            utilDebug.LogMsg("AccessRights :" + sRta,
                                             "SearchDestroy.cs");
                            // A right that combines several flags renders as a comma-separated
                            // list, so Contains rather than equality is used to find FullAccess.
                            if (sRta.Contains("FullAccess"))
                            {
                                bRet = true;
                                // This break leaves only the inner loop. The outer loop over
                                // results keeps running, but nothing resets bRet, so one match is
                                // enough.
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
              }
                else
                {
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-MailboxPermission");
                        thePSCmdlet.AddParameter("Identity", sMbxName);
                        thePSCmdlet.AddParameter("user", sGroupName);
                        // Adding Select-Object as a second command pipes the permission entries
                        // into it, matching the local script's "| select AccessRights".
                        thePSCmdlet.AddCommand("Select-Object");
                        thePSCmdlet.AddParameter("Property", "AccessRights");
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results = CmdletWrapper.Invoke(thePowerShell);
                        foreach (PSObject result in results)
                        {
                            // In the remote session the rights arrive in serialized form, so their
                            // text is searched for FullAccess instead of being cast.
                            sRta = result.Properties["AccessRights"].Value.ToString();
                            utilDebug.LogMsg("AccessRights :" + sRta,
                                             "SearchDestroy.cs");
                            if (sRta.Contains("FullAccess"))
                            {
                                bRet = true;
                                break;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetDiscoveryHasFullPermissionOfMailbox",
              "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Returns the server that hosts the mailbox's database; false when the mailbox, its
        /// database or the server cannot be read.
        /// </summary>
        public bool GetMailboxMountedServer(string strMailboxName,out string strServerName)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxMountedServer",
                "SearchDestroy.cs");
            bool bRet = false;
            strServerName = "";
            if (bInitWrapperSuccess)
            {
                // Both assignments write nothing to the pipeline, so the script's only output is
                // $db.server, and the local branch reads Name from that server value.
                string sCommand = "$mbx = Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(strMailboxName) + "\";" 
                    + "$db = Get-MailboxDatabase -Identity $mbx.database;" +
                    "$db.server";
                utilDebug.LogMsg("Executing command: " + sCommand,
                                              "SearchDestroy.cs");
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    try
                    {
                        ICollection<PSObject> results = CmdletWrapper.Invoke(sCommand);

                        PSObject[] myPsoarray = new PSObject[results.Count];
                        results.CopyTo(myPsoarray, 0);
                        // Only the first returned object is read; with no results the index throws
                        // and the method returns false from the catch block.
                        strServerName = myPsoarray[0].Properties["Name"].Value.ToString();
                        
                        bRet = true;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                }
                else
                {
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", strMailboxName);
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results = CmdletWrapper.Invoke(thePowerShell);
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                // The remote branch reads the database's Server property and
                                // converts it straight to text. The inner break leaves only the
                                // database loop, so a later mailbox in results can overwrite the
                                // server name.
                                PSPropertyInfo psInfo = result.Properties["database"];
                                if (psInfo != null)
                                {
                                    utilDebug.LogMsg("Mailbox resides on the database:", psInfo.Value.ToString());
                                    thePSCmdlet.Clear();
                                    thePSCmdlet.AddCommand("Get-MailboxDatabase");
                                    thePSCmdlet.AddParameter("Identity", psInfo.Value);
                                    thePowerShell.Commands = thePSCmdlet;
                                    ICollection<PSObject> dbResults = CmdletWrapper.Invoke(thePowerShell);
                                    if (dbResults.Count > 0)
                                    {
                                        foreach (PSObject returnResult in dbResults)
                                        {
                                            strServerName = returnResult.Properties["Server"].Value.ToString();
                                            utilDebug.LogMsg("Mailbox database resides on server :", strServerName);
                                            bRet = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        utilDebug.LogMsg("GetMailboxMountedServer() Mailbox resides database does not exist",
                                                    "SearchDestroy.cs");
                                    }
                                }
                                else
                                {
                                    utilDebug.LogMsg("GetMailboxMountedServer() No database !!!  ",
                                                "SearchDestroy.cs");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }                
            return bRet;
        }

        /// <summary>
        /// Resolves an identity such as a display name to its LegacyExchangeDN, extended for the
        /// archive when asked. It returns false with an empty DN when nothing matches or a needed
        /// value is missing, because the index or the Value read throws and is caught.
        /// </summary>
        public bool GetMailboxDNByDisplayName(string strDisplayName, bool bIsArchiveMbx, out string strMailboxDN)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxDNByDisplayName",
                "SearchDestroy.cs");
            bool bRet = false;
            strMailboxDN = "";
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    string sCommand = "Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(strDisplayName) + "\"";
                    utilDebug.LogMsg("Executing command: " + sCommand,
                         "SearchDestroy.cs");
                    ICollection<PSObject> results = null;
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        results = CmdletWrapper.Invoke(sCommand);
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", strDisplayName);
                        thePowerShell.Commands = thePSCmdlet;
                        results = CmdletWrapper.Invoke(thePowerShell);
                    }

                    // Copying into an array gives indexed access to the first result. With zero
                    // results the array is empty and index 0 throws.
                    PSObject[] PsoArrary = new PSObject[results.Count];
                    results.CopyTo(PsoArrary, 0);
                    // The first matching mailbox supplies the DN; an archive mailbox is addressed
                    // by appending its archive GUID, as in "<dn>/guid=<archive guid>".
                    strMailboxDN = PsoArrary[0].Properties["LegacyExchangeDN"].Value.ToString();
                    if (bIsArchiveMbx)
                    {
                        // The archive GUID is read only when bIsArchiveMbx is set, so the plain
                        // mailbox path depends on LegacyExchangeDN alone.
                        string sarchiveguid = PsoArrary[0].Properties["ArchiveGuid"].Value.ToString();
                        strMailboxDN = strMailboxDN + "/guid=" + sarchiveguid; 
                    }
                    bRet = true;
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxDNByDisplayName",
              "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Returns the RpcClientAccessServer of the database that holds the given mailbox, as text.
        /// It returns an empty string when the wrapper is not ready, nothing is found, or a lookup
        /// throws before the name is read.
        /// </summary>
        public string GetDiscoveryCASName(string strDiscoveryMbx)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetDiscoveryCASName" + strDiscoveryMbx,
              "SearchDestroy.cs");
            string strCASName = "";
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // The second statement relies on $db from the first, so both are sent as one
                    // script in the local session.
                    string sCommand = "$db = Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(strDiscoveryMbx) + "\" |select database;" + "Get-MailboxDatabase -Identity $db.database|select RpcClientAccessServer";
                    utilDebug.LogMsg("Executing command: " + sCommand,
                      "SearchDestroy.cs");
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        // With no results the name stays empty and no setting is changed on any
                        // server.
                        ICollection<PSObject> results = CmdletWrapper.Invoke(sCommand);
                        if (results.Count > 0)
                        {
                            PSObject[] PsoArrary = new PSObject[results.Count];
                            results.CopyTo(PsoArrary, 0);
                            utilDebug.LogMsg("Collection number=" + Convert.ToString(results.Count), "SetupAction.cs");
                            string sCSAServername = "RpcClientAccessServer";
                            strCASName = PsoArrary[0].Properties[sCSAServername].Value.ToString();

                            utilDebug.LogMsg("Succeed to get CSA server:" + strCASName, "SetupAction.cs");
                            // After the client access server is found, encryption is switched off
                            // on it with Set-RpcClientAccess; this side effect happens on every
                            // successful call, not just a read.
                            sCommand = "Set-RpcClientAccess -Server \"" + strCASName + "\"" + " -EncryptionRequired:$false";
                            utilDebug.LogMsg("Execute command: " + sCommand, "SetupAction.cs");
                            // The name is stored before this call, so if Set-RpcClientAccess
                            // throws, the catch below still leaves strCASName set and it is
                            // returned.
                            CmdletWrapper.Invoke(sCommand);
                        }
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", strDiscoveryMbx);

                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results = CmdletWrapper.Invoke(thePowerShell);
                        if(results.Count > 0)
                        { 
                            // Every returned mailbox that has a database repeats the lookup and
                            // the Set call, so the name returned is the one from the last such
                            // mailbox.
                            foreach (PSObject result in results)
                            {
                                PSPropertyInfo psInfo = result.Properties["database"];
                                if (psInfo != null)
                                {
                                    utilDebug.LogMsg("Mailbox resides on the database:", psInfo.Value.ToString());
                                    thePSCmdlet.Clear();
                                    thePSCmdlet.AddCommand("Get-MailboxDatabase");
                                    thePSCmdlet.AddParameter("Identity", psInfo.Value);
                                    thePowerShell.Commands = thePSCmdlet;
                                    ICollection<PSObject> dbResults = CmdletWrapper.Invoke(thePowerShell);
                                    if (dbResults.Count > 0)
                                    {
                                        PSObject[] PsoArrary = new PSObject[dbResults.Count];
                                        dbResults.CopyTo(PsoArrary, 0);
                                        utilDebug.LogMsg("Collection number=" + Convert.ToString(dbResults.Count), "SetupAction.cs");
                                        string sCSAServername = "RpcClientAccessServer";
                                        strCASName = PsoArrary[0].Properties[sCSAServername].Value.ToString();

                                        utilDebug.LogMsg("Succeed to get CSA server:" + strCASName, "SetupAction.cs");
                                        sCommand = "Set-RpcClientAccess -Server \"" + strCASName
                                            + "\"" + " -EncryptionRequired:$false";
                                        utilDebug.LogMsg("Execute command: " + sCommand, "SetupAction.cs");
                                        thePSCmdlet.Clear();
                                        thePSCmdlet.AddCommand("Set-RpcClientAccess");
                                        thePSCmdlet.AddParameter("Server",strCASName);
                                        // EncryptionRequired is bound as the boolean false, the
                                        // typed form of the local script's
                                        // -EncryptionRequired:$false.
                                        thePSCmdlet.AddParameter("EncryptionRequired", false);
                                        thePowerShell.Commands = thePSCmdlet;
                                        CmdletWrapper.Invoke(thePowerShell);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetDiscoveryCASName",
               "SearchDestroy.cs");
            return strCASName;
        }

        /// <summary>
        /// Finds a domain controller host name for a discovery mailbox given by its primary SMTP
        /// address. It lists up to fifty discovery mailboxes, matches the address, reads the
        /// matched mailbox's organizational unit, then queries the domain controllers of that
        /// unit's first path segment. It returns an empty string when any step finds nothing or
        /// throws.
        /// </summary>
        private string GetMailboxDomain(string mailbox)
        {
            string mailboxDomain = "";
            if (bInitWrapperSuccess)
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    try
                    {
                        // Only the first fifty discovery mailboxes are scanned for a
                        // case-insensitive match on the primary SMTP address; a mailbox outside
                        // that set yields an empty result.
                        string sCommand = "Get-Mailbox -Resultsize 50" + " " +
                       "-Filter {RecipientTypeDetails -eq \"DiscoveryMailbox\"}";

                        utilDebug.LogMsg("Executing command: " + sCommand,
                          "SearchDestroy.cs");

                        ICollection<PSObject> specificMbx = CmdletWrapper.Invoke(sCommand);

                        foreach (PSObject mbx in specificMbx)
                        {
                            PSPropertyInfo psPsmtp = mbx.Properties["PrimarySMTPaddress"];
                            if (psPsmtp != null)
                            {
                                string psmtp = psPsmtp.Value.ToString();
                                if (psmtp.ToLower() == mailbox.ToLower())
                                {
                                    utilDebug.LogMsg("found mailbox: " + psmtp,
                                        "SearchDestroy.cs");
                                    PSPropertyInfo psDn = mbx.Properties["DistinguishedName"];
                                    if (psDn != null)
                                    {
                                        string sDn = psDn.Value.ToString();
                                        sCommand = "Get-Mailbox -Identity \"" + sDn + "\" -IgnoreDefaultScop";

                                        utilDebug.LogMsg("Executing command: " + sCommand,
                                          "SearchDestroy.cs");

                                        // GetAllObjectsName returns text for the
                                        // OrganizationalUnit values, and that text, not an object,
                                        // is what gets split below.
                                        string sOU = CmdletWrapper.GetAllObjectsName(
                                            sCommand,
                                            "OrganizationalUnit"
                                            );
                                        char[] sep = { '/' };
                                        // The organizational unit is split on '/', and its first
                                        // part is taken as the domain name passed to
                                        // Get-DomainController.
                                        string[] sOUPart = sOU.Split(sep);
                                        // For an OU text such as "example.com/Users" the first
                                        // part is "example.com". An OU with no slash is used
                                        // whole, and an empty text gives an empty domain name.
                                        if (sOUPart.Length > 0)
                                        {
                                            string sOrgDomain = sOUPart[0];
                                            sCommand = "Get-DomainController -DomainName " + sOrgDomain;
                                            utilDebug.LogMsg("Executing command: " + sCommand,
                                               "SearchDestroy.cs");

                                            ICollection<PSObject> dcCollec = CmdletWrapper.Invoke(sCommand);
                                            foreach (PSObject dc in dcCollec)
                                            {
                                                PSPropertyInfo psDnsName = dc.Properties["DnsHostName"];
                                                if (psDnsName != null)
                                                {
                                                    // Every domain controller returned overwrites this
                                                    // value, so the last one with a DnsHostName wins.
                                                    mailboxDomain = psDnsName.Value.ToString();
                                                    utilDebug.LogMsg("Domain Controller: " + mailboxDomain,
                                                    "SearchDestroy.cs");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                }
                else
                {
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        string sCommand = "Get-Mailbox -Resultsize 50" + " " +
                       "-Filter {RecipientTypeDetails -eq \"DiscoveryMailbox\"}";

                        utilDebug.LogMsg("Executing command: " + sCommand,
                          "SearchDestroy.cs");

                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Resultsize", 50);
                        thePSCmdlet.AddParameter("Filter", string.Format("RecipientTypeDetails -eq '{0}'", "DiscoveryMailbox"));
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> specificMbx = CmdletWrapper.Invoke(thePowerShell);

                        foreach (PSObject mbx in specificMbx)
                        {
                            PSPropertyInfo psPsmtp = mbx.Properties["PrimarySMTPaddress"];
                            if (psPsmtp != null)
                            {
                                string psmtp = psPsmtp.Value.ToString();
                                if (psmtp.ToLower() == mailbox.ToLower())
                                {
                                    utilDebug.LogMsg("found mailbox: " + psmtp,
                                        "SearchDestroy.cs");
                                    PSPropertyInfo psDn = mbx.Properties["DistinguishedName"];
                                    if (psDn != null)
                                    {
                                        string sDn = psDn.Value.ToString();
                                        sCommand = "Get-Mailbox -Identity \"" + sDn + "\" -IgnoreDefaultScop";

                                        utilDebug.LogMsg("Executing command: " + sCommand,
                                          "SearchDestroy.cs");
                                        // The same PSCommand is cleared and rebuilt before each
                                        // follow-up, so each Invoke runs only the command just
                                        // added.
                                        thePSCmdlet.Clear();
                                        thePSCmdlet.AddCommand("Get-Mailbox");
                                        thePSCmdlet.AddParameter("Identity", sDn);
                                        thePSCmdlet.AddParameter("IgnoreDefaultScop");
                                        thePowerShell.Commands = thePSCmdlet;
                                        string sOU = CmdletWrapper.GetAllObjectsName(
                                            thePowerShell,
                                            "OrganizationalUnit"
                                            );
                                        char[] sep = { '/' };
                                        string[] sOUPart = sOU.Split(sep);
                                        if (sOUPart.Length > 0)
                                        {
                                            string sOrgDomain = sOUPart[0];
                                            sCommand = "Get-DomainController -DomainName " + sOrgDomain;
                                            utilDebug.LogMsg("Executing command: " + sCommand,
                                               "SearchDestroy.cs");

                                            thePSCmdlet.Clear();
                                            thePSCmdlet.AddCommand("Get-DomainController");
                                            thePSCmdlet.AddParameter("DomainName", sOrgDomain);
                                            thePowerShell.Commands = thePSCmdlet;
                                            ICollection<PSObject> dcCollec = CmdletWrapper.Invoke(thePowerShell);
                                            foreach (PSObject dc in dcCollec)
                                            {
                                                PSPropertyInfo psDnsName = dc.Properties["DnsHostName"];
                                                if (psDnsName != null)
                                                {
                                                    mailboxDomain = psDnsName.Value.ToString();
                                                    utilDebug.LogMsg("Domain Controller: " + mailboxDomain,
                                                    "SearchDestroy.cs");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }
            return mailboxDomain;
        }

        /// <summary>
        /// Creates a mailbox export request in a one-use remote session. True means
        /// New-MailboxExportRequest returned without a terminating error, not that the export has
        /// finished; GetExportRequest reports the request's status later.
        /// </summary>
        public bool NewExportRequest(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            string sDiscoveryMailbox,
            string sTaskName,
            string sShareFolder,
            string sIncludeFolders,
            out string sException)
        {
            bool bRet = false;

            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::NewExportRequest",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";

            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();

            // The request is named for the task and exports the discovery mailbox's given folders
            // (separated by ';' or ',') to <share folder>\<task name>.pst.
            string sFilePath = sShareFolder.TrimEnd('\\') + "\\" + sTaskName + ".pst";
            // With share \\srv\pst\ and task T1 the path is \\srv\pst\T1.pst, because TrimEnd
            // removes trailing backslashes before exactly one is added. Folders "Inbox; Sent
            // Items," become ["Inbox", "Sent Items"], and an empty folder text gives an empty
            // array, which is still sent.
            string[] sFolders = sIncludeFolders.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            TrimAllStringInArray(ref sFolders);
            thePSCmdlet.AddCommand("New-MailboxExportRequest");
            thePSCmdlet.AddParameter("Mailbox", sDiscoveryMailbox);
            // The request's Name is the task name, and GetExportRequest searches by that same
            // value.
            thePSCmdlet.AddParameter("Name", sTaskName);
            thePSCmdlet.AddParameter("FilePath", sFilePath);
            thePSCmdlet.AddParameter("IncludeFolders", sFolders);
            string sCmdletStr = "New-MailboxExportRequest -Mailbox \"" + sDiscoveryMailbox +
                "\" -Name \"" + sTaskName + "\" -FilePath \"" + sFilePath +
                "\" -IncludeFolders \"" + string.Join("\",\"", sFolders) + "\"";

            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                // The method neither waits nor polls; progress can only be read later through
                // GetExportRequest.
                thePowerShell.Invoke();
                bRet = true;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::NewExportRequest",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Looks up an export request by name and returns its status and identity as text; that
        /// identity is the value RemoveExportRequest needs. It returns false both when no request
        /// exists and on an exception, and only a non-empty sException tells the two apart.
        /// </summary>
        public bool GetExportRequest(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            string sTaskName,
            out string sStatus,
            out string sIdentity,
            out string sException)
        {
            bool bRet = false;
            sStatus = sIdentity = "";
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetExportRequest",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";
            
            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            
            thePSCmdlet.AddCommand("Get-MailboxExportRequest");
            thePSCmdlet.AddParameter("Name", sTaskName);
            string sCmdletStr = "Get-MailboxExportRequest -Name \"" +
                sTaskName + "\"";

            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;

                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                ICollection<PSObject> results = thePowerShell.Invoke();
                // The method returns true only when an export request with that name exists; the
                // outputs come from the first match only.
                if (results.Count > 0)
                {
                    PSObject tmpObj = null;
                    foreach (PSObject tmppsObj in results)
                    {
                        tmpObj = tmppsObj;
                        break;
                    }
                    string sPropStatus = STR_PROP_NAME_STATUS;
                    string sPropIdentity = "Identity";
                    PSMemberInfo statusObj = tmpObj.Members[sPropStatus];
                    if (statusObj != null && statusObj.Value != null)
                    {
                        sStatus = statusObj.Value.ToString();
                        utilDebug.LogMsg(sPropStatus + ": " + sStatus,
                        "SearchDestroy.cs");
                    }
                    PSMemberInfo sIdentityObj = tmpObj.Members[sPropIdentity];
                    if (sIdentityObj != null && sIdentityObj.Value != null)
                    {
                        sIdentity = sIdentityObj.Value.ToString();
                        utilDebug.LogMsg(sPropIdentity + ": " + sIdentity,
                        "SearchDestroy.cs");
                    }
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetExportRequest",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Removes one export request by identity without a prompt, in its own remote session. True
        /// means no terminating error occurred.
        /// </summary>
        public bool RemoveExportRequest(string sUsername,
            string sDomain,
            string sPassword,
            string sFQDN,
            string sIdentity,          
            out string sException)
        {
            bool bRet = false;

            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::RemoveExportRequest",
                "SearchDestroy.cs");

            string sUser = sDomain + "\\" + sUsername;
            char[] charArray = sPassword.ToCharArray();
            SecureString SecurePassword = new SecureString();

            foreach (char c in charArray)
            {
                SecurePassword.AppendChar(c);
            }

            PSCredential theCredential =
            new PSCredential(sUser, SecurePassword);

            string sConnString = "http://" + sFQDN + "/PowerShell";
            
            WSManConnectionInfo theWSManConnInfo
                = new WSManConnectionInfo(new Uri(sConnString),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                theCredential);
            theWSManConnInfo.AuthenticationMechanism =
                AuthenticationMechanism.Kerberos;
            Runspace theRunSpace = RunspaceFactory.CreateRunspace(theWSManConnInfo);
            PowerShell thePowerShell = PowerShell.Create();
            PSCommand thePSCmdlet = new PSCommand();
            thePSCmdlet.AddCommand("Remove-MailboxExportRequest");
            // The identity must be the value returned by GetExportRequest, not the request name.
            thePSCmdlet.AddParameter("Identity", sIdentity);
            thePSCmdlet.AddParameter("Confirm", false);
            string sCmdletStr = "Remove-MailboxExportRequest -Identity \"" +
                sIdentity + "\"";

            try
            {
                theRunSpace.Open();
                thePowerShell.Runspace = theRunSpace;
                thePowerShell.Commands = thePSCmdlet;
                utilDebug.LogMsg("Executing command: " + sCmdletStr,
                    "SearchDestroy.cs");
                thePowerShell.Invoke();
                bRet = true;

            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "SearchDestroy.cs");
                sException = e.Message;
            }
            finally
            {
                theRunSpace.Dispose(); theRunSpace = null;
                thePowerShell.Dispose(); thePowerShell = null;
            }
            utilDebug.LogFuncCallOut("SearchDestroy::RemoveExportRequest",
                "SearchDestroy.cs");
            return bRet;
        }


        /// <summary>
        /// Checks whether a user effectively holds the Mailbox Import Export role through a Regular
        /// assignment. False covers no such assignment, an uninitialised wrapper and any exception;
        /// only an exception also fills sException.
        /// </summary>
        public bool GetUserHasMailboxExportRole(string sUserName, out string sException)
        {
            bool bRet = false;

            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetUserHasMailboxExportRole",
                "SearchDestroy.cs");

            if (bInitWrapperSuccess)
            {
                // Assignments of the Mailbox Import Export role are expanded to effective users
                // and matched on the user's Name; only a Regular assignment counts, so delegating
                // assignments alone do not grant it.
                string sCommand = "$user = Get-User -Identity \"" + EscapeForDoubleQuotes(sUserName) + "\"; "
                                + "Get-ManagementRoleAssignment"
                                + " -Role \"Mailbox Import Export\""
                                + " -GetEffectiveUsers | ?{$_.EffectiveUserName -eq $user.Name} ";
                utilDebug.LogMsg("Executing command: " + sCommand,
                "SearchDestroy.cs");

                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    try
                    {
                        // In the local script the name test is PowerShell's -eq, which ignores
                        // case for strings, and it has already run before results reach this loop.
                        ICollection<PSObject> sResults = CmdletWrapper.Invoke(sCommand);
                        foreach (PSObject psobj in sResults)
                        {
                            PSPropertyInfo psInfo = psobj.Properties["RoleAssignmentDelegationType"];
                            if (psInfo != null)
                            {
                                string delegationType = psInfo.Value.ToString();
                                if (delegationType == "Regular")
                                {
                                    utilDebug.LogMsg("Has Mailbox Import Export role.",
                                        "SearchDestroy.cs");
                                    bRet = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                        sException = e.Message;
                    }
                }
                else
                {
                    PowerShell thePowerShell = PowerShell.Create();
                    try
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-User");
                        thePSCmdlet.AddParameter("Identity", sUserName);
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> sResults = CmdletWrapper.Invoke(thePowerShell);

                        PSObject sPsObj = null;
                        foreach (PSObject userObj in sResults)
                        {
                            
                            sPsObj = userObj;
                            break;
                        }
                        
                        
                        string sPropName = "Name";
                        string sName = "";
                        // If Get-User returns nothing sPsObj stays null and this access throws,
                        // which is caught and reported through sException.
                        PSMemberInfo statusObj = sPsObj.Members[sPropName];
                        if (statusObj != null && statusObj.Value != null)
                        {
                            sName = statusObj.Value.ToString();
                            utilDebug.LogMsg("UserName: " + sName,
                            "SearchDestroy.cs");
                        }

                        thePSCmdlet.Clear();
                        // The remote branch sends no where filter. It fetches every effective
                        // assignment of the role and filters them in the loop below.
                        thePSCmdlet.AddCommand("Get-ManagementRoleAssignment");
                        thePSCmdlet.AddParameter("Role", "Mailbox Import Export");
                        thePSCmdlet.AddParameter("GetEffectiveUsers");
                        thePowerShell.Commands = thePSCmdlet;
                        ICollection<PSObject> results = CmdletWrapper.Invoke(thePowerShell);
                        foreach (PSObject psobj in results)
                        {
                            // A missing EffectiveUserName member or a null value throws and ends
                            // the whole check through the catch, even if a later entry would have
                            // matched.
                            string sEuserName = psobj.Members["EffectiveUserName"].Value.ToString();
                            utilDebug.LogMsg("msg", "[program.cs] " + sEuserName);
                            // C# == is an ordinal, case-sensitive comparison, so unlike the local
                            // -eq filter, a name that differs only in case does not match here.
                            if (sEuserName == sName)
                            {
                                utilDebug.LogMsg("msg", "[program.cs] find the EffectiveUserName:" + sEuserName);
                                PSPropertyInfo psInfo = psobj.Properties["RoleAssignmentDelegationType"];
                                if (psInfo != null)
                                {
                                    string delegationType = psInfo.Value.ToString();
                                    if (delegationType == "Regular")
                                    {
                                        utilDebug.LogMsg("Has Mailbox Import Export role.",
                                            "SearchDestroy.cs");
                                        bRet = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "SearchDestroy.cs");
                        sException = e.Message;
                    }
                    finally
                    {
                        thePowerShell.Dispose(); thePowerShell = null;
                    }
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetUserHasMailboxExportRole bHasRole: "
                + bRet,
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Sums the number of non-discovery mailboxes across a semicolon-separated list of
        /// databases and returns the total through totalCount.
        /// </summary>
        public bool GetDatabaseMailboxCount(string databases,
            out int totalCount, 
            out string sException)
        {
            bool bRet = false;
            totalCount = 0;
            sException = "";
            utilDebug.LogFuncCallIn("SearchDestroy::GetDatabaseMailboxCount",
                "SearchDestroy.cs");
            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    // An empty list skips every query and still returns true. A null list throws
                    // on Length and is caught, giving false.
                    if (databases.Length > 0)
                    {
                        char[] splitchar = { ';' };
                        // Database names are separated by semicolons; empty pieces and whitespace
                        // are dropped, so "db1; ;db2" queries two databases.
                        string[] sRelateddatabases = databases.Split(splitchar, StringSplitOptions.RemoveEmptyEntries);
                        TrimAllStringInArray(ref sRelateddatabases);

                        foreach (string s in sRelateddatabases)
                        {
                            // Pieces made only of spaces survive the split but become empty after
                            // trimming, and this test skips them, so " " is never queried.
                            if (s.Length > 0)
                            {
                                // Discovery mailboxes are excluded from the count, and the
                                // per-database counts are summed; a database listed twice is
                                // counted twice.
                                string sCommand = "Get-Mailbox -Database \"" + EscapeForDoubleQuotes(s) + "\" -ResultSize unlimited" +
                                    " -Filter {RecipientTypeDetails -ne \"DiscoveryMailbox\"}";
                                utilDebug.LogMsg("Executing command: " + sCommand,
                                    "SearchDestroy.cs");
                                ICollection<PSObject> results = null;
                                if (CmdletWrapper.m_bConfigureLocalCall)
                                {
                                    results = CmdletWrapper.Invoke(sCommand);
                                }
                                else
                                {
                                    PSCommand thePSCmdlet = new PSCommand();
                                    thePSCmdlet.AddCommand("Get-Mailbox");
                                    thePSCmdlet.AddParameter("Database", s);
                                    thePSCmdlet.AddParameter("ResultSize", "unlimited");
                                    thePSCmdlet.AddParameter("Filter", string.Format("RecipientTypeDetails -ne '{0}'", "DiscoveryMailbox"));
                                    thePowerShell.Commands = thePSCmdlet;
                                    results = CmdletWrapper.Invoke(thePowerShell);
                                }
                                utilDebug.LogMsg("mailbox count: " + results.Count,
                                    "SearchDestroy.cs");
                                // If a later database throws, totalCount keeps the sum already
                                // added for earlier ones while the method returns false.
                                totalCount += results.Count;
                            }
                        }
                    }
                    // An empty database list is not an error: the count stays zero and true is
                    // returned.
                    bRet = true;
                    
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                    sException = e.Message;
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetDatabaseMailboxCount totalCount: "
                + totalCount,
                "SearchDestroy.cs");
            return bRet;

        }

        /// <summary>
        /// Returns the two discovery limits as numbers, taken together from the first policy in the
        /// lookup order below that defines both.
        /// </summary>
        public bool GetDiscoveryThrottling(string mailbox, 
            out int maxConcurrency,
            out int maxMailboxes)
        {
            maxConcurrency = 0;
            maxMailboxes = 0;
            bool bRet = false;
            utilDebug.LogFuncCallIn("SearchDestroy::GetDiscoveryThrottling",
                "SearchDestroy.cs");

            string sPolicyName = "";
            string sStrMaxConcurrency = "";
            string sStrMaxMailboxes = "";

            // Lookup order is the mailbox's own policy by name, then the Organization-scoped
            // policy, then the Global one; the first that yields both limits wins and later ones
            // are not queried.
            if (GetMailboxAssociatedThrottlingPolicy(mailbox, out sPolicyName))
            {
                // A policy named on the mailbox that lacks either discovery limit gives false
                // here, and the scope lookups run next. For example, a policy with only
                // DiscoveryMaxConcurrency set falls back to the Organization policy.
                bRet = GetThrottlingPolicy(GET_THROTTLING_BY_NAME,
                    sPolicyName,
                    out sStrMaxConcurrency,
                    out sStrMaxMailboxes);
            }
            if (!bRet)
            {
                if (GetThrottlingPolicy(GET_THROTTLING_BY_SCOPE,
                    "Organization",
                    out sStrMaxConcurrency,
                    out sStrMaxMailboxes))
                {
                    bRet = true;
                }
                else
                {
                   bRet = GetThrottlingPolicy(GET_THROTTLING_BY_SCOPE,
                       "Global",
                       out sStrMaxConcurrency,
                       out sStrMaxMailboxes
                       );
                }
            }

            if (bRet)
            {
                // These conversions run only after GetThrottlingPolicy returned true, which
                // guarantees both strings are non-empty; a limit of Unlimited becomes Int32.MaxValue.
                maxConcurrency = sStrMaxConcurrency.Equals("Unlimited", StringComparison.OrdinalIgnoreCase) ? Int32.MaxValue : Convert.ToInt32(sStrMaxConcurrency);
                maxMailboxes = sStrMaxMailboxes.Equals("Unlimited", StringComparison.OrdinalIgnoreCase) ? Int32.MaxValue : Convert.ToInt32(sStrMaxMailboxes);
            }
            // When every lookup fails both outputs stay at zero and false is returned, so callers
            // must check the return value before treating zero as a limit.
            utilDebug.LogMsg("maxConcurrency: " + maxConcurrency
                + " maxMailboxes: " + maxMailboxes,
                 "SearchDestroy.cs");
            utilDebug.LogFuncCallOut("SearchDestroy::GetDiscoveryThrottling()",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Returns the name of the mailbox's throttling policy as text. It returns false when the
        /// mailbox has none, cannot be found, the wrapper is not ready or the lookup throws; an
        /// exception reaches only the log.
        /// </summary>
        private bool GetMailboxAssociatedThrottlingPolicy(string mailbox,
            out string throttlingPolicy)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetMailboxAssociatedThrottlingPolicy",
                "SearchDestroy.cs");
            bool bRet = false;
            throttlingPolicy = "";

            if (bInitWrapperSuccess)
            {
                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    string sCommand = "Get-Mailbox -Identity \"" + EscapeForDoubleQuotes(mailbox) + "\"";
                    utilDebug.LogMsg("Executing command: " + sCommand,
                                     "SearchDestroy.cs");
                    ICollection<PSObject> results = null;

                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        results = CmdletWrapper.Invoke(sCommand);
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        thePSCmdlet.AddCommand("Get-Mailbox");
                        thePSCmdlet.AddParameter("Identity", mailbox);
                        thePowerShell.Commands = thePSCmdlet;
                        results = CmdletWrapper.Invoke(thePowerShell);
                    }
                    if (results.Count > 0)
                    {
                        foreach (PSObject result in results)
                        {
                            PSPropertyInfo psInfo = result.Properties["ThrottlingPolicy"];
                            // Every returned mailbox with a policy overwrites the name, so with
                            // several matches the last one is used; a mailbox without a policy
                            // makes the caller fall back to scope lookups.
                            if (psInfo != null
                                && psInfo.Value != null)
                            {
                                throttlingPolicy = psInfo.Value.ToString();
                                utilDebug.LogMsg("mailbox associated throttling policy is: " + throttlingPolicy,
                                        "SearchDestroy.cs");
                                bRet = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetMailboxAssociatedThrottlingPolicy",
                "SearchDestroy.cs");
            return bRet;
        }

        /// <summary>
        /// Finds one throttling policy that has both discovery limits, either by identity or by
        /// scope, and returns the two values as text. The outputs start empty and are filled only
        /// from accepted rows.
        /// </summary>
        private bool GetThrottlingPolicy(int type,
            string criteria,
            out string maxConcurrency,
            out string maxMailboxes)
        {
            utilDebug.LogFuncCallIn("SearchDestroy::GetThrottlingPolicy",
                "SearchDestroy.cs");
            utilDebug.LogMsg(criteria,
                               "SearchDestroy.cs");
            bool bRet = false;
            maxConcurrency = "";
            maxMailboxes = "";
            if (bInitWrapperSuccess)
            {

                PowerShell thePowerShell = PowerShell.Create();
                try
                {
                    ICollection<PSObject> results = null;
                    string sCommand;
                    if (CmdletWrapper.m_bConfigureLocalCall)
                    {
                        sCommand = "";
                        if (GET_THROTTLING_BY_NAME == type)
                        {
                            sCommand = "Get-ThrottlingPolicy -Identity \"" + 
                                EscapeForDoubleQuotes(criteria) + "\"";
                        }
                        else if (GET_THROTTLING_BY_SCOPE == type)
                        {
                            // -like without wildcard characters acts as a case-insensitive
                            // equality, so "Global" selects only policies whose scope text is
                            // Global.
                            sCommand = "Get-ThrottlingPolicy | where {$_.ThrottlingPolicyScope -like \"" +
                                EscapeForDoubleQuotes(criteria) + "\"}";
                        }
                        utilDebug.LogMsg("Executing command: " + sCommand,
                        "SearchDestroy.cs");
                        results = CmdletWrapper.Invoke(sCommand);
                    }
                    else
                    {
                        PSCommand thePSCmdlet = new PSCommand();
                        sCommand = "";
                        if (GET_THROTTLING_BY_NAME == type)
                        {
                            sCommand = "Get-ThrottlingPolicy -Identity \"" +
                                criteria + "\"";
                            thePSCmdlet.AddCommand("Get-ThrottlingPolicy");
                            thePSCmdlet.AddParameter("Identity", criteria);
                        }
                        else if (GET_THROTTLING_BY_SCOPE == type)
                        {
                            sCommand = "Get-ThrottlingPolicy | where {$_.ThrottlingPolicyScope -like \"" +
                                criteria + "\"}";
                            thePSCmdlet.AddCommand("Get-ThrottlingPolicy");
                        }
                        utilDebug.LogMsg("Executing command: " + sCommand,
                        "SearchDestroy.cs");
                       
                        thePowerShell.Commands = thePSCmdlet;
                        results = CmdletWrapper.Invoke(thePowerShell);
                    }
                    if (results.Count > 0)
                    {
                        foreach (PSObject result in results)
                        {
                            bool bRtaType = false;
                            // The remote pipeline cannot carry the where script block, so for a
                            // scope lookup every throttling policy comes back and the scope is
                            // compared here, case-insensitively, against the criteria string such
                            // as "Organization" or "Global".
                            if (!CmdletWrapper.m_bConfigureLocalCall && GET_THROTTLING_BY_SCOPE == type)
                            {
                                PSPropertyInfo psPolicyScope = result.Properties["ThrottlingPolicyScope"];
                                if (psPolicyScope != null
                                    && psPolicyScope.Value != null)
                                {
                                    string sPolicyScope = psPolicyScope.Value.ToString();
                                    utilDebug.LogMsg("PolicyScope: " + sPolicyScope + 
                                        "; criteria: " + criteria,
                                        "SearchDestroy.cs");
                                    if (sPolicyScope.Equals(criteria, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        bRtaType = true;
                                    }
                                }
                            }
                            // In the local path the scope filtering already ran server side inside
                            // the where block, so every returned row is accepted; in the remote
                            // path only rows whose scope matched above, or any row of a by-name
                            // lookup, are read.
                            if (bRtaType || GET_THROTTLING_BY_NAME == type || CmdletWrapper.m_bConfigureLocalCall)
                            {
                                // On a false result the outputs can still hold what the last
                                // accepted row supplied, such as a concurrency value with no
                                // mailbox limit, so callers must check the return value before
                                // using them.
                                maxConcurrency = "";
                                maxMailboxes = "";
                                PSPropertyInfo psMaxConcurrency = result.Properties["DiscoveryMaxConcurrency"];
                                if (psMaxConcurrency != null
                                    && psMaxConcurrency.Value != null)
                                {
                                    maxConcurrency = psMaxConcurrency.Value.ToString();
                                    utilDebug.LogMsg("DiscoveryMaxConcurrency: " + maxConcurrency,
                                            "SearchDestroy.cs");
                                }
                                PSPropertyInfo psMaxMailboxes = result.Properties["DiscoveryMaxMailboxes"];
                                if (psMaxMailboxes != null
                                    && psMaxMailboxes.Value != null)
                                {
                                    maxMailboxes = psMaxMailboxes.Value.ToString();
                                    utilDebug.LogMsg("DiscoveryMaxMailboxes: " + maxMailboxes,
                                            "SearchDestroy.cs");
                                }
                                // A policy counts as found only when both discovery limits are
                                // present; a row with just one of them is skipped and the next row
                                // is tried, so the two values always come from the same policy.
                                if (maxConcurrency.Length > 0
                                    && maxMailboxes.Length > 0)
                                {
                                    bRet = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "SearchDestroy.cs");
                }
                finally
                {
                    thePowerShell.Dispose(); thePowerShell = null;
                }
            }
            utilDebug.LogFuncCallOut("SearchDestroy::GetThrottlingPolicy",
                "SearchDestroy.cs");
            return bRet;
        }

    }
}
