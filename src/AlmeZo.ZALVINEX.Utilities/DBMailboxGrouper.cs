/*
 * Splits the mailboxes of a list of databases into groups of a fixed size for COM callers. DoGroup
 * runs Get-Mailbox on each database and appends each primary SMTP address, followed by a comma, to
 * the current group string. It sends the command as a string or as a PSCommand on a PowerShell
 * instance, depending on CmdletWrapper.m_bConfigureLocalCall. The filter asks Get-Mailbox to leave
 * out discovery mailboxes, and the loop skips any that still come back. The finished strings live
 * in mailboxGroup, which DoGroup clears only after CmdletWrapper.Init succeeds, so GetGroupCount
 * and GetMailboxGroup read whatever the last call built.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    // import type library for C++ codes
    [ComVisible(true), Guid("68F69437-5E50-4968-8E32-3DFCCD0CDD9E")]
    public class DBMailboxGrouper : IDBMailboxGrouper
    {
        /// <summary>
        /// Each entry is one group of addresses, each ending in a comma, such as "a@x,b@x,".
        /// </summary>
        List<string> mailboxGroup = new List<string>();

        /// <summary>
        /// databases is a ';'-separated list. Returns false in three cases: when Init fails, which
        /// keeps the earlier groups; when databases is empty; and when an exception is caught,
        /// which leaves the groups added before it in the list.
        /// </summary>
        public bool DoGroup(string databases, int groupSize)
        {
            utilDebug.LogFuncCallIn("DBMailboxGrouper::DoGroup()", "SearchDestroy.cs");

            utilDebug.LogMsg("max mailbox number in each group: " + groupSize, "SearchDestroy.cs");

            bool bSuccess = false;
            CmdletWrapper cmdletWrapper = new CmdletWrapper();

            bool bCmdletWrapperInited = cmdletWrapper.Init(false);
            if (bCmdletWrapperInited)
            {
                PowerShell shell = PowerShell.Create();
                try
                {
                    if (mailboxGroup.Count > 0)
                        mailboxGroup.Clear();

                    char[] separator = new char[] { ';' };
                    if (databases.Length > 0)
                    {
                        string[] databaseArray = databases.Split(separator, StringSplitOptions.RemoveEmptyEntries);

                        // Trimming turns an entry of spaces, such as the middle one of "db1;
                        // ;db2", into an empty string, which the length check below then skips.
                        TrimAllStringInArray(ref databaseArray);
                        
                        string group = "";
                        // nCount counts mailboxes, not addresses, and runs on across databases. So
                        // one group can hold mailboxes of two databases, and a mailbox without a
                        // PrimarySMTPaddress still takes a place in its group.
                        int nCount = 0;

                        for (int i = 0; i < databaseArray.Length; i++)
                        {
                            if (databaseArray[i].Length > 0)
                            {
                                string profileCMD = string.Format("Get-Mailbox -Database '{0}' -ResultSize unlimited -Filter {{RecipientTypeDetails -ne \"{1}\"}}", PowerShellLiteral.Escape(databaseArray[i]), "DiscoveryMailbox");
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
                                    command.AddParameter("Database", databaseArray[i]);
                                    command.AddParameter("Resultsize", "unlimited");
                                    command.AddParameter("Filter", string.Format("RecipientTypeDetails -ne '{0}'", "DiscoveryMailbox"));
                                    // Replacing the commands lets the one shell run the query for
                                    // each database in turn.
                                    shell.Commands = command;

                                    results = CmdletWrapper.Invoke(shell);
                                }

                                foreach (PSObject psObj in results)
                                {
                                    PSPropertyInfo typeProp = psObj.Properties["RecipientTypeDetails"];
                                    if (typeProp != null && typeProp.Value.ToString() == "DiscoveryMailbox")
                                        continue;

                                    PSPropertyInfo prop = psObj.Properties["PrimarySMTPaddress"];
                                    if (prop != null)
                                    {
                                        group = group + prop.Value + ",";
                                    }

                                    // With groupSize 2 and mailboxes a, b and c, this gives "a,b,"
                                    // here and then "c," after the loop. A groupSize of zero or
                                    // less never matches, so every mailbox ends up in that last
                                    // group.
                                    if (++nCount == groupSize)
                                    {
                                        mailboxGroup.Add(group);
                                        group = "";
                                        nCount = 0;
                                    }
                                }
                            }
                        }

                        if (nCount > 0)
                        {
                            utilDebug.LogMsg("add mailboxes to group list: \r\n" + group, "SearchDestroy.cs");
                            mailboxGroup.Add(group);
                        }
                        // Success needs no mailbox: a run that finds nothing returns true with
                        // zero groups.
                        bSuccess = true;
                    }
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
                // Also reached after the catch, so Uninit follows every successful Init.
                cmdletWrapper.Uninit(false);
            }

            utilDebug.LogFuncCallOut("DBMailboxGrouper::DoGroup()", "SearchDestroy.cs");
            return bSuccess;
        }

        public int GetGroupCount()
        {
            return mailboxGroup.Count;
        }
        
        /// <summary>
        /// An index out of range gives false and an empty string.
        /// </summary>
        public bool GetMailboxGroup(int groupIndex, out string mailboxs)
        {
            bool bSuccess = false;
            mailboxs = "";
            if (groupIndex >= 0 && groupIndex < mailboxGroup.Count)
            {
                mailboxs = mailboxGroup[groupIndex];
                bSuccess = true;
            }
            return bSuccess;
        }

        private void TrimAllStringInArray(ref string[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = arr[i].Trim();
            }
        }
    }
}
