/*
 * Looks up one storage group, identified as "server\group", through the Get-StorageGroup cmdlet
 * and caches the first object returned so later calls can read its properties or list the
 * databases it holds. Open must run first: every other method except GetName returns false or an
 * empty string while no object is cached. CmdletWrapper.m_bConfigureLocalCall picks the route for
 * each call. When it is set, a script string with a quoted identity is built. Otherwise a
 * PSCommand with a bound parameter is built and run in a fresh PowerShell instance.
 */
namespace AlmeZo.ZALVINEX.Utilities
{
    using System;
    using  System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Text;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
	[Guid("7ec54eb6-6e81-39ef-93d5-bf414c5d6240")]
    public class StorageGroup : IStorageGroup
    {
        string m_strExServerName = null;
        string m_strSGName = null;
        PSObject m_StorageGroup = null;

        /// <summary>
        /// Builds a single-quoted PowerShell literal by doubling every quote character, which is
        /// how a single-quoted string escapes them. The ASCII apostrophe and the four typographic
        /// single quotes are all doubled. For example, O'Neil becomes 'O''Neil', and null becomes
        /// ''.
        /// </summary>
        private static string QuoteArgument(string strValue)
        {
            StringBuilder sb = new StringBuilder("'");
            foreach (char c in strValue ?? "")
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    sb.Append(c);
                }
                sb.Append(c);
            }
            sb.Append('\'');
            return sb.ToString();
        }

        /// <summary>
        /// Stores the names and clears the cached object before querying, so a failed call never
        /// leaves an earlier group in place. The result is true only when at least one object came
        /// back.
        /// </summary>
        public Boolean Open( string strExServerName,string strSGName )
        {
            m_strExServerName = strExServerName;
            m_strSGName = strSGName;
            m_StorageGroup = null;
            if (CmdletWrapper.m_bConfigureLocalCall)
            {  
                try
                {
                    // With server "SRV1" and group "SG1", the script becomes Get-StorageGroup
                    // -Identity 'SRV1\SG1'.
                    ICollection<PSObject> psobjects = CmdletWrapper.Invoke("Get-StorageGroup -Identity " + QuoteArgument(m_strExServerName + "\\" + m_strSGName));
                    foreach (PSObject psobject in psobjects)
                    {
                        // Only the first match is kept. Any further objects are ignored.
                        m_StorageGroup = psobject;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the query is logged and treated the same as not finding the
                    // group.
                    m_StorageGroup = null;
                    utilDebug.LogException(e, "StorageGroup::Open()");
                }
            }
            else
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    try
                    {
                        PSCommand comand = new PSCommand();
                        comand.AddCommand("Get-StorageGroup");
                        // The value is bound as a parameter rather than spliced into script text,
                        // so no quoting is needed on this route.
                        comand.AddParameter("Identity", m_strExServerName + "\\" + m_strSGName);
                        ps.Commands = comand;
                        ICollection<PSObject> psobjects = CmdletWrapper.Invoke(ps);
                        foreach (PSObject psobject in psobjects)
                        {
                            m_StorageGroup = psobject;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        m_StorageGroup = null;
                        utilDebug.LogException(e, "StorageGroup::Open()");
                    }
                }
            }
            return (m_StorageGroup == null) ? false : true;
        }
        public string GetName()
        {
            return m_strSGName;
        }
        public Boolean IsRecoveryStorageGroup()
        {
            if (m_StorageGroup != null)
            {
                try
                {
                    // A missing RecoveryOnly property gives false. If the value is not a Boolean,
                    // the cast throws, and the exception is logged before falling through to
                    // false.
                    PSPropertyInfo psObject = m_StorageGroup.Properties["RecoveryOnly"];
                    if (psObject != null)
                    {
                        return (Boolean)psObject.Value;
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StorageGroup::IsRecoveryStorageGroup()");
                }
            }
            return false;
        }
        public string GetTransactionLogFilePath()
        {
            string strFileName = "";
            if (m_StorageGroup != null)
            {
                try
                {
                    PSPropertyInfo psObject = m_StorageGroup.Properties["LogFolderPath"];
                    if (psObject != null)
                    {
                        // A null property value makes ToString throw. That exception is caught and
                        // logged, and the method returns the empty string.
                        strFileName = psObject.Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StorageGroup::GetTransactionLogFilePath()");
                }
            }
            return strFileName;
        }

        /// <summary>
        /// Passes the databases in this group to CmdletWrapper.GetAllObjectsName, which builds the
        /// returned string from each object's Name property. The result is empty when Open has not
        /// succeeded. On the script route the call sits outside any try, so whatever it throws
        /// reaches the caller.
        /// </summary>
        public string GetMailboxDBs()
        {
            string strNames = "";
            if (m_StorageGroup != null)
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    strNames = CmdletWrapper.GetAllObjectsName("Get-MailboxDatabase -StorageGroup " + QuoteArgument(m_strExServerName + "\\" + m_strSGName), "Name");
                }
                else
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        try
                        {
                            PSCommand comand = new PSCommand();
                            comand.AddCommand("Get-MailboxDatabase");
                            comand.AddParameter("StorageGroup", m_strExServerName + "\\" + m_strSGName);
                            ps.Commands = comand;
                            strNames = CmdletWrapper.GetAllObjectsName(ps, "Name");
                        }
                        catch (Exception e)
                        {
                            utilDebug.LogException(e, "StorageGroup::GetMailboxDBs()");
                        }
                    }
                }
            }
            return strNames;
        }

        /// <summary>
        /// Mirrors GetMailboxDBs but queries public folder databases with Get-PublicFolderDatabase,
        /// using the same server\group identity.
        /// </summary>
        public string GetPublicFolderDBs()
        {
            string strNames = "";
            if (m_StorageGroup != null)
            {
                if (CmdletWrapper.m_bConfigureLocalCall)
                {
                    strNames = CmdletWrapper.GetAllObjectsName("Get-PublicFolderDatabase -StorageGroup " + QuoteArgument(m_strExServerName + "\\" + m_strSGName), "Name");
                }
                else
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        try
                        {
                            PSCommand comand = new PSCommand();
                            comand.AddCommand("Get-PublicFolderDatabase");
                            comand.AddParameter("StorageGroup", m_strExServerName + "\\" + m_strSGName);
                            ps.Commands = comand;
                            strNames = CmdletWrapper.GetAllObjectsName(ps, "Name");
                        }
                        catch (Exception e)
                        {
                            utilDebug.LogException(e, "StorageGroup::GetPublicFolderDBs()");
                        }
                    }
                }
            }
            return strNames;
        }
    }
}
