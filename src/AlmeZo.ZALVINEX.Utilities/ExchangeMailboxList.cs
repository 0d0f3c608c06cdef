/*
 * Reads Exchange mailbox data through PowerShell cmdlets and exposes it to COM callers.
 * GetMailboxList and GetSameDBMailboxList fill the shared m_MbxList array with CExchangeMB
 * records. GetCount and GetItemByIndex then read that array, so one of the two fill methods must
 * run before the readers return anything. GetMountedServer and GetMailboxSmtpAddress answer single
 * lookups through out parameters and do not touch the array. Every query method pairs
 * CmdletWrapper.Init with Uninit and branches on the static CmdletWrapper.m_bConfigureLocalCall
 * flag: when it is set, one script string goes to CmdletWrapper.Invoke; otherwise the cmdlets are
 * chained by hand through a PowerShell instance built from PSCommand objects.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Net;
using AlmeZo.ZALVINEX.Utilities;
namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// COM-visible record whose two string fields start as empty strings rather than null, so a
    /// caller reading an unset record gets empty text.
    /// </summary>
    [Guid("348e7be9-76f1-4847-a6db-c69a77c7f5d8")]
    [ComVisible(true)]
    public class CMailboxInfo
    {
        public string PrimarySmtpAddress = "";//the mailbox primary address
        public string MailboxGuid = "";//the mailbox guid
    }
    /// <summary>
    /// One row of m_MbxList. Because every field starts empty and the fill methods store an empty
    /// string when a property cannot be read, records built here hold empty text, not null, for
    /// missing data.
    /// </summary>
    [ComVisible(true)]
    [Guid("1D91ABDB-662A-46db-87D6-1D6035A96DDD")]
    public class CExchangeMB            //structure to store information about exchange mailbox
    {
        /// <summary>
        /// Filled from the DisplayName property; the next three come from DistinguishedName
        /// (m_strLdapDN), LegacyExchangeDN (m_strExchangeDN) and PrimarySmtpAddress
        /// (m_strSmtpAddress).
        /// </summary>
        public String m_strDisplayName = "";
        public String m_strLdapDN = "";
        public String m_strExchangeDN = "";
        public String m_strSmtpAddress = "";
    };
    /// <summary>
    /// Implements IExchangeMailboxList for COM. One instance holds one mailbox array at a time, and
    /// each fill call that finds mailboxes replaces it as a whole, so calling GetSameDBMailboxList
    /// after GetMailboxList discards the first list.
    /// </summary>
    [Guid("95E9E1EB-4747-484f-9798-2FB91BEF07A2")]
    [ComVisible(true)]
    public class ExchangeMailboxList : IExchangeMailboxList
    {

        /// <summary>
        /// Lists the mailboxes in every mailbox database on the host named by Dns.GetHostName.
        /// Returns false when Init fails or a call throws outside the per-property guards; returns
        /// true otherwise, including when no mailbox is found.
        /// </summary>
        public bool GetMailboxList()
        {
            utilDebug.LogFuncCallIn("ExchangeMailboxList::GetMailboxList()", "StoreDB.cs");

            bool bRet = true;
            // Property names read from each Get-Mailbox result object; GetSameDBMailboxList uses
            // the same four names.
            String strMbxDisplayName = "DisplayName";
            String strMbxExDN = "LegacyExchangeDN";
            String strMbxSmtpAddress = "PrimarySmtpAddress";
            String strMbxLdapDN = "DistinguishedName";

            // The script stores the host's databases in $mbxdb and pipes each one into
            // Get-Mailbox, so the output is one flat collection of mailbox objects across all
            // databases. The host name is inserted as bare text, without QuotePsLiteral.
            String strGetMbxCmd = "$mbxdb = Get-MailboxDatabase -Server " + System.Net.Dns.GetHostName() + "; " + "$mbxdb| Foreach-object {Get-Mailbox -database $_.name}";

            utilDebug.LogMsg(strGetMbxCmd, "StoreDB.cs");
            // powershell stays null on the local path; the finally disposes it only when the other
            // branch has created it.
            PowerShell powershell = null;
            CmdletWrapper cmdlet = new CmdletWrapper();
            bool bInit = false;
            try
            {
                // Init must succeed before any Invoke. Uninit is paired with it on the normal path
                // and in the catch.
                bInit = cmdlet.Init(false);
                if (false == bInit)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper failed", "StoreDB.cs");
                    return false;
                }

                // Read only after Init has succeeded; it picks between running the whole script
                // text at once and building each cmdlet call separately.
                if (CmdletWrapper.m_bConfigureLocalCall)
                {

                    // The script outputs only mailbox objects, so the size of this collection is
                    // the size of the array directly.
                    System.Collections.Generic.ICollection<PSObject> psobj = CmdletWrapper.Invoke(strGetMbxCmd);
                    // With no results, m_MbxList is not replaced, so GetCount still reports
                    // whatever an earlier call stored, or 0 if nothing was stored.
                    if (psobj.Count > 0)
                    {
                        m_MbxList = new CExchangeMB[psobj.Count];
                        // Copied into an array for indexed access, since ICollection has no
                        // indexer.
                        PSObject[] PSOblist = new PSObject[psobj.Count];
                        psobj.CopyTo(PSOblist, 0);
                        utilDebug.LogMsg(Convert.ToString(psobj.Count), "StoreDB.cs");
                        for (int i = 0; i < psobj.Count; i++)
                        {
                            CExchangeMB MbxItem = new CExchangeMB();

                            try
                            {
                                // A missing property makes Properties[...] yield null, and a null
                                // Value makes ToString throw. Either way the catch stores an empty
                                // string, so one unreadable field neither drops the mailbox nor
                                // fails the call.
                                MbxItem.m_strDisplayName = PSOblist[i].Properties[strMbxDisplayName].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strDisplayName = "";
                            }

                            try
                            {
                                MbxItem.m_strExchangeDN = PSOblist[i].Properties[strMbxExDN].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strExchangeDN = "";
                            }

                            try
                            {
                                MbxItem.m_strLdapDN = PSOblist[i].Properties[strMbxLdapDN].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strLdapDN = "";
                            }
                            try
                            {
                                MbxItem.m_strSmtpAddress = PSOblist[i].Properties[strMbxSmtpAddress].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strSmtpAddress = "";
                            }
                            m_MbxList[i] = MbxItem;
                            utilDebug.LogMsg("m_MbxList[" + i + "].strDisplayName = " + m_MbxList[i].m_strDisplayName, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strExchangeDN = " + m_MbxList[i].m_strExchangeDN, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strLdapDN = " + m_MbxList[i].m_strLdapDN, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strSmtpAddress = " + m_MbxList[i].m_strSmtpAddress, "StoreDB.cs");

                        }
                    }

                }
                else
                {
                    // Created only on this path and disposed in the finally, whether or not a
                    // later call throws.
                    powershell = PowerShell.Create();
                    PSCommand command = new PSCommand();
                    command.AddCommand("Get-MailboxDatabase");
                    command.AddParameter("Server", System.Net.Dns.GetHostName());

                    powershell.Commands = command;
                    // The database list goes through CmdletWrapper.Invoke, while the per-database
                    // Get-Mailbox calls below call powershell.Invoke directly on the same
                    // instance.
                    System.Collections.Generic.ICollection<PSObject> psobjDBList = CmdletWrapper.Invoke(powershell);
                    utilDebug.LogMsg("The DB count: " + psobjDBList.Count.ToString(), "StoreDB.cs");

                    // The first pass only counts mailboxes, so the array can be allocated once
                    // with the expected size before any record is built.
                    int totalMbx = 0;
                    foreach (PSObject dbPSO in psobjDBList)
                    {
                        // Databases without a Name property are skipped in both passes, so both
                        // passes visit the same databases in the same order.
                        PSPropertyInfo dbPSProp = dbPSO.Properties["Name"];
                        if (dbPSProp != null)
                        {
                            utilDebug.LogMsg("Database name: " + dbPSProp.Value.ToString(), "StoreDB.cs");
                            // The same PSCommand is cleared and refilled for each database, then
                            // assigned to powershell.Commands again, so the next Invoke runs
                            // Get-Mailbox for that database alone.
                            command.Clear();
                            command.AddCommand("Get-Mailbox");
                            command.AddParameter("database", dbPSProp.Value);
                            powershell.Commands = command;
                            // These results are only counted; the objects are fetched again in the
                            // second pass.
                            System.Collections.ObjectModel.Collection<PSObject> psobj = powershell.Invoke();
                            totalMbx += psobj.Count;
                        }
                    }

                    // Second pass: queries each database again and fills the array in the same
                    // order. If the mailbox count changed between the passes, the array is resized
                    // to what the second pass found.
                    m_MbxList = new CExchangeMB[totalMbx];
                    // Running write position across all databases; unlike i, it is not reset for
                    // each database.
                    int iMbx = 0;
                    foreach (PSObject dbPSO in psobjDBList)
                    {
                        PSPropertyInfo dbPSProp = dbPSO.Properties["Name"];
                        if (dbPSProp != null)
                        {
                            command.Clear();
                            command.AddCommand("Get-Mailbox");
                            command.AddParameter("database", dbPSProp.Value);
                            powershell.Commands = command;
                            System.Collections.ObjectModel.Collection<PSObject> psobj = powershell.Invoke();

                            // A database with no mailboxes adds nothing and leaves iMbx unchanged.
                            if (psobj.Count > 0)
                            {
                                PSObject[] PSOblist = new PSObject[psobj.Count];
                                psobj.CopyTo(PSOblist, 0);

                                utilDebug.LogMsg("Database: " + dbPSProp.Value.ToString()
                                               + " includes mailbox number:" + Convert.ToString(psobj.Count),
                                               "StoreDB.cs");

                                for (int i = 0; i < psobj.Count; ++i, ++iMbx)
                                {
                                    // Example: the first pass counts 5 mailboxes and the second
                                    // returns 6. Writing index 5 grows the array to length 6, one
                                    // slot per extra mailbox.
                                    if (iMbx >= m_MbxList.Length)
                                        Array.Resize(ref m_MbxList, iMbx + 1);
                                    CExchangeMB MbxItem = new CExchangeMB();

                                    try
                                    {
                                        MbxItem.m_strDisplayName = PSOblist[i].Properties[strMbxDisplayName].Value.ToString();
                                    }
                                    catch (System.Exception e)
                                    {
                                        MbxItem.m_strDisplayName = "";
                                    }

                                    try
                                    {
                                        MbxItem.m_strExchangeDN = PSOblist[i].Properties[strMbxExDN].Value.ToString();
                                    }
                                    catch (System.Exception e)
                                    {
                                        MbxItem.m_strExchangeDN = "";
                                    }

                                    try
                                    {
                                        MbxItem.m_strLdapDN = PSOblist[i].Properties[strMbxLdapDN].Value.ToString();
                                    }
                                    catch (System.Exception e)
                                    {
                                        MbxItem.m_strLdapDN = "";
                                    }
                                    try
                                    {
                                        MbxItem.m_strSmtpAddress = PSOblist[i].Properties[strMbxSmtpAddress].Value.ToString();
                                    }
                                    catch (System.Exception e)
                                    {
                                        MbxItem.m_strSmtpAddress = "";
                                    }
                                    m_MbxList[iMbx] = MbxItem;
                                    utilDebug.LogMsg("m_MbxList[" + iMbx + "].strDisplayName = " + m_MbxList[iMbx].m_strDisplayName, "StoreDB.cs");
                                    utilDebug.LogMsg("m_MbxList[" + iMbx + "].strExchangeDN = " + m_MbxList[iMbx].m_strExchangeDN, "StoreDB.cs");
                                    utilDebug.LogMsg("m_MbxList[" + iMbx + "].strLdapDN = " + m_MbxList[iMbx].m_strLdapDN, "StoreDB.cs");
                                    utilDebug.LogMsg("m_MbxList[" + iMbx + "].strSmtpAddress = " + m_MbxList[iMbx].m_strSmtpAddress, "StoreDB.cs");
                                }
                            }
                        }
                    }
                    // Example: 5 were counted but only 4 were written, so iMbx is 4 and the array
                    // shrinks to length 4. This keeps GetCount equal to the number of real
                    // records, with no null slots for GetItemByIndex to return.
                    if (iMbx < m_MbxList.Length)
                        Array.Resize(ref m_MbxList, iMbx);

                }

                if (bInit)
                {
                    cmdlet.Uninit(false);
                }
            }
            catch (System.Exception e)
            {
                if (bInit)
                    cmdlet.Uninit(false);
                utilDebug.LogException(e, "StoreDB.cs");
                bRet = false;
            }
            finally
            {
                // Runs on every exit, including the early return after a failed Init, when
                // powershell is still null.
                if (powershell != null) powershell.Dispose();
                powershell = null;
            }

            utilDebug.LogFuncCallOut("ExchangeMailboxList::GetMailboxList()", "StoreDB.cs");

            return bRet;
        }

        /// <summary>
        /// Fills m_MbxList with the mailboxes of the database that holds strMailboxName. Its return
        /// rule matches GetMailboxList: false only on a failed Init or an escaping exception.
        /// </summary>
        public bool GetSameDBMailboxList(string strMailboxName)
        {
            utilDebug.LogFuncCallIn("ExchangeMailboxList::GetSameDBMailboxList()", "StoreDB.cs");

            bool bRet = true;
            String strMbxDisplayName = "DisplayName";
            String strMbxExDN = "LegacyExchangeDN";
            String strMbxSmtpAddress = "PrimarySmtpAddress";
            String strMbxLdapDN = "DistinguishedName";

            // The script resolves the mailbox, fetches its database and lists that database's
            // mailboxes. The name goes through QuotePsLiteral, so a value like O'Neil becomes
            // 'O''Neil' and stays a single argument.
            String strGetMbxCmd = "$mbx = Get-Mailbox -Identity " + QuotePsLiteral(strMailboxName) + ";$db = Get-MailboxDatabase -Identity $mbx.database;Get-Mailbox -Database $db";

            utilDebug.LogMsg(strGetMbxCmd, "StoreDB.cs");
            PowerShell powershell = null;
            CmdletWrapper cmdlet = new CmdletWrapper();
            bool bInit = false;
            try
            {
                bInit = cmdlet.Init(false);
                if (false == bInit)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper failed", "StoreDB.cs");
                    return false;
                }
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    System.Collections.Generic.ICollection<PSObject> psobj = CmdletWrapper.Invoke(strGetMbxCmd);
                    if (psobj.Count > 0)
                    {
                        m_MbxList = new CExchangeMB[psobj.Count];
                        PSObject[] PSOblist = new PSObject[psobj.Count];
                        psobj.CopyTo(PSOblist, 0);
                        utilDebug.LogMsg(Convert.ToString(psobj.Count), "StoreDB.cs");
                        for (int i = 0; i < psobj.Count; i++)
                        {
                            CExchangeMB MbxItem = new CExchangeMB();

                            try
                            {
                                MbxItem.m_strDisplayName = PSOblist[i].Properties[strMbxDisplayName].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strDisplayName = "";
                            }

                            try
                            {
                                MbxItem.m_strExchangeDN = PSOblist[i].Properties[strMbxExDN].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strExchangeDN = "";
                            }

                            try
                            {
                                MbxItem.m_strLdapDN = PSOblist[i].Properties[strMbxLdapDN].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strLdapDN = "";
                            }
                            try
                            {
                                MbxItem.m_strSmtpAddress = PSOblist[i].Properties[strMbxSmtpAddress].Value.ToString();
                            }
                            catch (System.Exception e)
                            {
                                MbxItem.m_strSmtpAddress = "";
                            }
                            m_MbxList[i] = MbxItem;

                            utilDebug.LogMsg("m_MbxList[" + i + "].strDisplayName = " + m_MbxList[i].m_strDisplayName, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strExchangeDN = " + m_MbxList[i].m_strExchangeDN, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strLdapDN = " + m_MbxList[i].m_strLdapDN, "StoreDB.cs");
                            utilDebug.LogMsg("m_MbxList[" + i + "].strSmtpAddress = " + m_MbxList[i].m_strSmtpAddress, "StoreDB.cs");

                        }
                    }

                }
                else
                {
                    //for call the UM provider of DLL context, we need create
                    //powershell instance, and use PsObject to access Exchange mailbox
                    powershell = PowerShell.Create();

                    PSCommand Getcommand = new PSCommand();
                    Getcommand.AddCommand("Get-Mailbox");
                    // Passed as a parameter value, not as script text, so no quoting is applied on
                    // this path.
                    Getcommand.AddParameter("Identity", strMailboxName);

                    powershell.Commands = Getcommand;

                    System.Collections.Generic.ICollection<PSObject> psobjMBox = CmdletWrapper.Invoke(powershell);

                    // foreach takes its enumerator from the collection returned above, so
                    // assigning psobjMBox again inside the loop does not change which mailboxes
                    // this loop visits.
                    foreach (PSObject mboxPSO in psobjMBox)
                    {
                        // If Get-Mailbox matched several mailboxes, the database of each one is
                        // looked up in turn.
                        PSPropertyInfo dbPSNameProp = mboxPSO.Properties["database"];
                        if (dbPSNameProp != null)
                        {
                            utilDebug.LogMsg("Mailbox resides on the database:", dbPSNameProp.Value.ToString());
                            Getcommand.Clear();
                            Getcommand.AddCommand("Get-MailboxDatabase");
                            Getcommand.AddParameter("Identity", dbPSNameProp.Value);
                            powershell.Commands = Getcommand;

                            //Excute Get-MailboxDatabase
                            System.Collections.Generic.ICollection<PSObject> psobjDBList = CmdletWrapper.Invoke(powershell);

                            //begin to get mailbox list on the database
                            foreach (PSObject psoDb in psobjDBList)
                            {
                                // A database result without a Name property throws here; the outer
                                // catch then makes the method return false.
                                utilDebug.LogMsg("Mailbox resides on database ", psoDb.Properties["Name"].Value.ToString());

                                Getcommand.Clear();
                                Getcommand.AddCommand("Get-Mailbox");
                                Getcommand.AddParameter("Database", psoDb.Properties["Name"].Value);

                                powershell.Commands = Getcommand;
                                psobjMBox = CmdletWrapper.Invoke(powershell);

                                if (psobjMBox.Count > 0)
                                {
                                    // Each database that has mailboxes replaces m_MbxList
                                    // outright, so when several are visited, the last non-empty
                                    // one is what GetCount and GetItemByIndex see.
                                    m_MbxList = new CExchangeMB[psobjMBox.Count];
                                    PSObject[] PSOblist = new PSObject[psobjMBox.Count];
                                    psobjMBox.CopyTo(PSOblist, 0);
                                    utilDebug.LogMsg(Convert.ToString(psobjMBox.Count), "StoreDB.cs");
                                    for (int i = 0; i < psobjMBox.Count; i++)
                                    {
                                        CExchangeMB MbxItem = new CExchangeMB();

                                        try
                                        {
                                            MbxItem.m_strDisplayName = PSOblist[i].Properties[strMbxDisplayName].Value.ToString();
                                        }
                                        catch (System.Exception e)
                                        {
                                            MbxItem.m_strDisplayName = "";
                                        }

                                        try
                                        {
                                            MbxItem.m_strExchangeDN = PSOblist[i].Properties[strMbxExDN].Value.ToString();
                                        }
                                        catch (System.Exception e)
                                        {
                                            MbxItem.m_strExchangeDN = "";
                                        }

                                        try
                                        {
                                            MbxItem.m_strLdapDN = PSOblist[i].Properties[strMbxLdapDN].Value.ToString();
                                        }
                                        catch (System.Exception e)
                                        {
                                            MbxItem.m_strLdapDN = "";
                                        }
                                        try
                                        {
                                            MbxItem.m_strSmtpAddress = PSOblist[i].Properties[strMbxSmtpAddress].Value.ToString();
                                        }
                                        catch (System.Exception e)
                                        {
                                            MbxItem.m_strSmtpAddress = "";
                                        }
                                        m_MbxList[i] = MbxItem;

                                        utilDebug.LogMsg("m_MbxList[" + i + "].strDisplayName = " + m_MbxList[i].m_strDisplayName, "StoreDB.cs");
                                        utilDebug.LogMsg("m_MbxList[" + i + "].strExchangeDN = " + m_MbxList[i].m_strExchangeDN, "StoreDB.cs");
                                        utilDebug.LogMsg("m_MbxList[" + i + "].strLdapDN = " + m_MbxList[i].m_strLdapDN, "StoreDB.cs");
                                        utilDebug.LogMsg("m_MbxList[" + i + "].strSmtpAddress = " + m_MbxList[i].m_strSmtpAddress, "StoreDB.cs");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This only logs; the method still returns true, and m_MbxList is left
                            // unchanged for this mailbox.
                            utilDebug.LogMsg("Mailbox resides database does not exist", "SearchDestroy.cs");
                        }
                    }
                }

                if (bInit)
                {
                    cmdlet.Uninit(false);
                }
            }
            catch (System.Exception e)
            {
                if (bInit)
                    cmdlet.Uninit(false);
                utilDebug.LogException(e, "StoreDB.cs");
                bRet = false;
            }
            finally
            {
                if (powershell != null) powershell.Dispose();
                powershell = null;
            }

            utilDebug.LogFuncCallOut("ExchangeMailboxList::GetSameDBMailboxList()", "StoreDB.cs");

            return bRet;
        }

        /// <summary>
        /// Returns the length of m_MbxList, or 0 with a failure log when no fill method has stored
        /// an array yet.
        /// </summary>
        public int GetCount()
        {
            utilDebug.LogFuncCallIn("GetMailboxList::GetCount()", "StoreDB.cs");
            int i = 0;

            if (null == m_MbxList)
            {
                utilDebug.LogOpFail("Get mailbox count fail", "StoreDB.cs");
            }
            else
            {
                i = m_MbxList.Length;
            }
            utilDebug.LogFuncCallOut("GetMailboxList::GetCount()", "StoreDB.cs");
            return i;
        }

        /// <summary>
        /// Copies the four fields of record index into the out parameters. Valid indexes run from 0
        /// to GetCount()-1. Outside that range, or with no list, every out value is an empty string
        /// and the result is false. Example: after a fill that stored 3 records, index 3 fails and
        /// index 2 returns the last record.
        /// </summary>
        public bool GetItemByIndex(int index, out string strDisplayName, out string strLdapDN, out string strExchangeDN, out string strSmtpAddress)
        {
            utilDebug.LogFuncCallIn("GetMailboxList::GetItemByIndex()", "StoreDB.cs");

            if ((index < 0) || (index >= GetCount()) || (null == m_MbxList))
            {
                utilDebug.LogOpFail("Get mailbox item by index fail", "StoreDB.cs");
                strDisplayName = "";
                strLdapDN = "";
                strExchangeDN = "";
                strSmtpAddress = "";

                return false;
            }

            strDisplayName = m_MbxList[index].m_strDisplayName;
            strLdapDN = m_MbxList[index].m_strLdapDN;
            strExchangeDN = m_MbxList[index].m_strExchangeDN;
            strSmtpAddress = m_MbxList[index].m_strSmtpAddress;
            utilDebug.LogFuncCallOut("GetMailboxList::GetItemByIndex()", "StoreDB.cs");
            return true;
        }

        /// <summary>
        /// Finds the server of the database that holds strMailboxName. Only a failed Init returns
        /// false; every other path returns true, even after an exception, so callers must test
        /// strServerName for null to detect failure.
        /// </summary>
        public bool GetMountedServer(String strMailboxName, out String strServerName)
        {
            utilDebug.LogFuncCallIn("StoreDB::GetMountedServer()", "StoreDB.cs"); 
            strServerName = null;
 
            PowerShell powershell = null;
            CmdletWrapper cmdlet = new CmdletWrapper();
            bool bInit = false;
            try
            {
                // The last statement of the script outputs $db.server, so the first output object
                // is read for its Name property below.
                String strGetMountedServerCmd = "$mbx = Get-Mailbox -Identity " + QuotePsLiteral(strMailboxName) + ";" +
                                                "$db = Get-MailboxDatabase -Identity $mbx.database;" +
                                                "$db.server";

                utilDebug.LogMsg(strGetMountedServerCmd, "StoreDB.cs");

                bInit = cmdlet.Init(false);
                if (false == bInit)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper failed", "StoreDB.cs");
                    strServerName = null;
                    return false;
                }

                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    System.Collections.Generic.ICollection<PSObject> psobj = CmdletWrapper.Invoke(strGetMountedServerCmd);
                    // With no output, PSOblist[0] throws; the catch then sets strServerName to
                    // null.
                    PSObject[] PSOblist = new PSObject[psobj.Count];
                    psobj.CopyTo(PSOblist, 0);
                    strServerName = PSOblist[0].Properties["Name"].Value.ToString();
                }
                else
                {
                    //for call the UM provider of DLL context, we need create
                    //powershell instance, and use PsObject to access Exchange mailbox
                    powershell = PowerShell.Create();

                    PSCommand Getcommand = new PSCommand();
                    Getcommand.AddCommand("Get-Mailbox");
                    Getcommand.AddParameter("Identity", strMailboxName);

                    powershell.Commands = Getcommand;

                    System.Collections.Generic.ICollection<PSObject> psobjMBox = CmdletWrapper.Invoke(powershell);
                    if (psobjMBox.Count > 0)
                    {
                        // The break below ends only the database loop. When several mailboxes
                        // match, the server of the last mailbox whose database is found is kept,
                        // and for each mailbox only the first database result is used.
                        foreach (PSObject mboxPSO in psobjMBox)
                        {
                            PSPropertyInfo dbPSNameProp = mboxPSO.Properties["database"];
                            if (dbPSNameProp != null)
                            {
                                utilDebug.LogMsg("Mailbox resides on the database:", dbPSNameProp.Value.ToString());
                                Getcommand.Clear();
                                Getcommand.AddCommand("Get-MailboxDatabase");
                                Getcommand.AddParameter("Identity", dbPSNameProp.Value);
                                powershell.Commands = Getcommand;

                                System.Collections.Generic.ICollection<PSObject> psobjDBList = CmdletWrapper.Invoke(powershell);
                                if (psobjDBList.Count > 0)
                                {
                                    foreach (PSObject psoDb in psobjDBList)
                                    {
                                        strServerName = psoDb.Properties["Server"].Value.ToString();
                                        utilDebug.LogMsg("Mailbox database resides on server :", strServerName);
                                        break;
                                    }
                                }
                                else
                                {
                                    utilDebug.LogMsg("GetMailboxMountedServer() Mailbox resides database does not exist", "SearchDestroy.cs");
                                }
                            }
                            else
                            {
                                utilDebug.LogMsg("GetMailboxMountedServer() No database !!!  ", "SearchDestroy.cs");
                            }
                        }
                    }
                }

                if (bInit)
                {
                    cmdlet.Uninit(false);
                }
            }
            catch (System.Exception e)
            {
                if (bInit)
                    cmdlet.Uninit(false);
                // Cleared again, because a server name may already have been assigned before the
                // exception.
                strServerName = null;
                utilDebug.LogException(e, "StoreDB::GetMountedServer()");
            }
            finally
            {
                if (powershell != null) powershell.Dispose();
                powershell = null;
            }

            utilDebug.LogFuncCallOut("StoreDB::GetMountedServer()", "StoreDB.cs");

            return true;
        }


        /// <summary>
        /// Returns true only when some Get-Mailbox result has a non-null PrimarySmtpAddress, and
        /// the first such result wins. On failure strSmtpAddress stays an empty string, not null.
        /// </summary>
        public bool GetMailboxSmtpAddress(String strDisplayName, out String strSmtpAddress)
        {
            utilDebug.LogFuncCallIn("StoreDB::GetMailboxSmtpAddress()", "StoreDB.cs");

            bool bRet = false;

            bool bInitCmdlet = false;
            CmdletWrapper cmdlet = null;
            strSmtpAddress = "";

            PowerShell powershell = null;
            try
            {
                cmdlet = new CmdletWrapper();
                bInitCmdlet = cmdlet.Init(false);
                if (false == bInitCmdlet)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper failed", "StoreDB.cs");
                    return false;
                }

                // Script text for the local path; the quoted name reaches Get-Mailbox -Identity as
                // one value.
                String strGetMbxCmd = String.Concat("Get-Mailbox -Identity ", QuotePsLiteral(strDisplayName));
                utilDebug.LogMsg(strGetMbxCmd, "StoreDB.cs");

                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    //get mailbox smtp address in exchange 2007
                    System.Collections.Generic.ICollection<PSObject> psobj = CmdletWrapper.Invoke(strGetMbxCmd);

                    if (psobj.Count > 0)
                    {
                        foreach (PSObject mboxPSO in psobj)
                        {
                            PSPropertyInfo mboxSmtpAddrProp = mboxPSO.Properties["PrimarySmtpAddress"];
                            if (mboxSmtpAddrProp != null)
                            {
                                // A property that exists but holds null is skipped, so the loop
                                // goes on to the next result instead of stopping.
                                if (null != mboxSmtpAddrProp.Value)
                                {
                                    strSmtpAddress = mboxSmtpAddrProp.Value.ToString();
                                    utilDebug.LogMsg("SmtpAddress: " + strSmtpAddress, "StoreDB.cs");

                                    bRet = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    //get mailbox smtp address in exchange 2010
                    powershell = PowerShell.Create();

                    PSCommand Getcommand = new PSCommand();
                    // AddParameter returns the same PSCommand, so this chained call attaches
                    // Identity to Get-Mailbox.
                    Getcommand.AddCommand("Get-Mailbox").AddParameter("Identity", strDisplayName);

                    powershell.Commands = Getcommand;

                    System.Collections.Generic.ICollection<PSObject> psobjMBox = CmdletWrapper.Invoke(powershell);
                    if (psobjMBox.Count > 0)
                    {
                        foreach (PSObject mboxPSO in psobjMBox)
                        {
                            PSPropertyInfo mboxSmtpAddrProp = mboxPSO.Properties["PrimarySmtpAddress"];
                            if (mboxSmtpAddrProp != null)
                            {
                                if (null != mboxSmtpAddrProp.Value)
                                {
                                    strSmtpAddress = mboxSmtpAddrProp.Value.ToString();
                                    utilDebug.LogMsg("SmtpAddress: " + strSmtpAddress, "StoreDB.cs");

                                    bRet = true;
                                    break;
                                }
                            }

                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and swallowed. The result is whatever bRet held when the
                // throw happened, which is false unless an address had already been found.
                utilDebug.LogException(e, "StoreDB::GetMailboxSmtpAddress()");
            }
            finally
            {
                if (powershell != null) powershell.Dispose();
                powershell = null;
            }

            // Reached after the catch as well, so this single call pairs a successful Init on both
            // the normal and the exception path; after a failed Init the early return skips it
            // because bInitCmdlet is false.
            if (bInitCmdlet)
            {
                cmdlet.Uninit(false);
            }

            utilDebug.LogFuncCallOut("StoreDB::GetMailboxSmtpAddress()", "StoreDB.cs");

            return bRet;
        }

        //wrap a value as a single-quoted PowerShell literal so it cannot break out of the script
        private static String QuotePsLiteral(String strValue)
        {
            // Null becomes an empty quoted string, so the surrounding script still parses.
            if (null == strValue)
            {
                return "''";
            }

            // Each Replace doubles only its own character and never produces a quote of another
            // kind, so the order of the calls does not change the result.
            String strEscaped = strValue.Replace("'", "''")
                                        .Replace("\u2018", "\u2018\u2018")
                                        .Replace("\u2019", "\u2019\u2019")
                                        .Replace("\u201A", "\u201A\u201A")
                                        .Replace("\u201B", "\u201B\u201B");
            return "'" + strEscaped + "'";
        }

        /// <summary>
        /// Shared result of the last fill that found mailboxes; it is null until then, which
        /// GetCount reports as 0.
        /// </summary>
        CExchangeMB[] m_MbxList = null;
    }
}
