using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.IO;
//Add EWS (Managed API) reference using statements
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// Each instance owns one message being composed, so instances are not shared between
    /// notifications. The static fields hold the PowerShell objects, the URL cache and the
    /// certificate logging date, and all instances share them.
    /// </summary>
    [Guid("1B8F3344-F7FE-4c14-BEC0-3DF9E99E09B0")]
    public class NotificationEWS : INotification
    {
        /// <summary>
        /// Tick count of the last time the discovery script was started. GetEWSPosition compares it
        /// with the current time to allow at most one refresh per hour. Its starting value of 0
        /// makes the first difference very large, so the first call always refreshes.
        /// </summary>
        static public Int64 ticksLast = 0;
        /// <summary>
        /// The pipeline that holds the discovery script. InitEWS creates it, GetEWSPosition runs
        /// it, and UninitEWS disposes it.
        /// </summary>
        static PowerShell m_psEWS = null;
        /// <summary>
        /// Handle of the pending asynchronous script run. GetEWSPosition polls it and then passes
        /// it to EndInvoke.
        /// </summary>
        static IAsyncResult m_asyncEWS = null;
        /// <summary>
        /// Use count for the remote-session path. A value of zero or less means the session must be
        /// built again. InitEWS raises it and UninitEWS lowers it.
        /// </summary>
        static int m_iRemoteInitSuccessful = 0;
        /// <summary>
        /// Use count for the local-runspace path. It follows the same rules as the remote count.
        /// </summary>
        static int m_iLocalInitSuccessful = 0;
        /// <summary>
        /// Runspace that hosts the imported remote Exchange session. It is closed when the session
        /// is torn down, or when setup fails partway.
        /// </summary>
        static Runspace m_RemoteRunspace = null;
        /// <summary>
        /// Chooses the local snap-in path (true) or the remote PowerShell session path (false).
        /// InitEWS sets it to false only once, from the registry.
        /// </summary>
        static public bool m_bConfigureLocalCall = true;
        /// <summary>
        /// Makes InitEWS read the EWSLocalCall registry value only once per process, so later
        /// registry edits need a restart to take effect.
        /// </summary>
        static bool m_RegistryRead = false;
        /// <summary>
        /// Cache of up to five discovered EWS URLs. A slot counts only when m_bValid is true. Each
        /// refresh fills the slots from the front and resets the rest.
        /// </summary>
        static stEWSInfo[] arrayEWSURLInfo = new stEWSInfo[]{ new stEWSInfo("", false), new stEWSInfo("", false), new stEWSInfo("", false), new stEWSInfo("", false), new stEWSInfo("", false)};
        /// <summary>
        /// The last nonempty URL stored by the most recent successful refresh. While it is empty,
        /// GetEWSPosition refreshes on every call. It is also the fallback that gets tested when no
        /// local URL is found.
        /// </summary>
        static string m_strEWSPosition = "";
        /// <summary>
        /// Lock that guards the static PowerShell state and the URL cache in InitEWS, UninitEWS and
        /// GetEWSPosition.
        /// </summary>
        static object m_LockObject = new object();

        /// <summary>
        /// HKLM subkey that holds the settings read here: HomeDir, EWSInternalUrl and EWSLocalCall.
        /// HomeDir is joined directly with relative file names, so it must end with a path
        /// separator.
        /// </summary>
        static string zalvinexRegCV = "SOFTWARE\\AlmeZo\\ScanMail for Exchange\\CurrentVersion";
        static string zalvinexRegHomeDir = "HomeDir";
        static string zalvinexRegEWSInternalUrl = "EWSInternalUrl";
        /// <summary>
        /// Only the presence of the Release value under this key is checked. Its number is not
        /// read.
        /// </summary>
        public const string REGISTRY_KEY_DOTNET_FRAMEWORK_V40FULL_PATH = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";
        /// <summary>
        /// TLS 1.2 server settings of SCHANNEL. A nonzero Enabled DWORD here, together with the
        /// .NET 4 key above, selects the TLS 1.2 variant of the discovery script.
        /// </summary>
        public const string REGISTRY_KEY_TLS12_PATH = "SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2\\Server";
        /// <summary>
        /// Name of the file that receives the rewritten HTML body. It is put under HomeDir when
        /// that value exists, and otherwise it is relative to the working directory.
        /// </summary>
        static string mhtmlFileName = "MHtmlBody_CS_modified.txt";
        /// <summary>
        /// Short date of the last certificate callback. A change in it marks the first callback of
        /// a new day, and only that callback may write to the event log.
        /// </summary>
        static string s_previousDate = "";
        static utilEventLog s_eventLog = new utilEventLog(resE12Hook.strings.IDS_ZALVINEX_EVENT_LOG_SOURCE);
        /// <summary>
        /// Registry value that turns the remote-session path on when it is exactly "0".
        /// </summary>
        static string zalvinexRegLocalCall = "EWSLocalCall";

        /// <summary>
        /// Session object returned by New-PSSession. Both Import-PSSession and Remove-PSSession
        /// need it.
        /// </summary>
        static private object m_psSessionConnection = null;

        protected ExchangeService m_service;
        protected EmailMessage m_message;
        /// <summary>
        /// Counter for inline image content IDs. It starts at 0 and grows with each image, so the
        /// IDs within one message are distinct.
        /// </summary>
        private int m_iImageNum;
        /// <summary>
        /// Set once a body has been stored. It makes PutBody and CreateMHTMLBody refuse a second
        /// body.
        /// </summary>
        private bool m_bAlreadySetBody;
        /// <summary>
        /// Result of CheckSupportTLS12Requirement. InitEWS refreshes it on each call and uses it to
        /// pick the script file.
        /// </summary>
        private bool m_bSupportTLS12;

        /// <summary>
        /// The validation callback is assigned to the process-wide ServicePointManager, so it
        /// applies to every HTTPS connection in the AppDomain, not only to EWS. The service uses
        /// the Exchange2010 schema, and the message is bound to this service so that Send goes
        /// through it.
        /// </summary>
        public NotificationEWS()
        {
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
            m_service = new ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010);
            m_message = new EmailMessage(m_service);
            m_bAlreadySetBody = false;
        }

        /// <summary>
        /// Prepares the shared pipeline that runs the discovery script and returns true when a
        /// usable pipeline exists. The first successful call builds it and sets the count to 1.
        /// Later calls only increment the count, so every true result must be balanced by one
        /// UninitEWS.
        /// </summary>
        public bool InitEWS()
        {
            // This registry probe runs before the lock is taken. An exception thrown here leaves
            // InitEWS without entering the try.
            m_bSupportTLS12 = CheckSupportTLS12Requirement();
            try
            {
                // The lock is released in the finally on every return or exception. Monitor is
                // reentrant, so GetEWSPosition can call this method while it already holds the
                // same lock.
                System.Threading.Monitor.Enter(m_LockObject);
                if (!m_RegistryRead)
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(zalvinexRegCV, false);
                    if (null != key)
                    {
                        if (null != key.GetValue(zalvinexRegLocalCall))
                        {
                            string strLocalCall = key.GetValue(zalvinexRegLocalCall).ToString();
                            // Only the exact string "0" switches to the remote path. Any other
                            // value, or a missing value or key, keeps the local path.
                            if (!string.IsNullOrEmpty(strLocalCall) && strLocalCall.Equals("0"))
                            {
                                m_bConfigureLocalCall = false;
                                utilDebug.LogMsg("InitEWS() m_bConfigureLocalCall is false");
                            }
                        }
                        key.Close();
                    }
                    m_RegistryRead = true;
                }

                if (m_bConfigureLocalCall)
                {
                    if (m_iLocalInitSuccessful <= 0)
                    {
                        try
                        {
                            // If the key or the HomeDir value is missing, this chain throws. The
                            // catch below logs it, the count stays at zero or less, and the method
                            // returns false.
                            String zalvinexHomeDir = Microsoft.Win32.Registry.LocalMachine
                                       .OpenSubKey(zalvinexRegCV)
                                       .GetValue(zalvinexRegHomeDir).ToString();
                            String strFullPath = zalvinexHomeDir;
                            if (m_bSupportTLS12)
                                strFullPath += "PSScript\\GetEWSInternalURL4TLS12.ps1";
                            else
                                strFullPath += "PSScript\\GetEWSInternalURL.ps1";
                            // The script path is wrapped twice: inside single quotes for the call
                            // operator, and inside the double-quoted argument of
                            // Invoke-Expression. Doubling a single quote escapes it in the inner
                            // string, and a backtick escapes backtick and $ in the outer one. For
                            // example, C:\A'B$\ becomes C:\A''B`$\.
                            string strEWSCmd = "Invoke-Expression \"&'" + strFullPath.Replace("'", "''").Replace("`", "``").Replace("$", "`$") + "'\"";
                            utilDebug.LogMsg("EWS Command:" + strEWSCmd);

                            // PowerShell.Create gives the pipeline its own new local runspace. The
                            // snap-in below is added to that runspace's configuration.
                            m_psEWS = PowerShell.Create().AddScript(strEWSCmd);
                            PSSnapInException pSSnapInException = null;
                            // Adding the Exchange 2010 snap-in lets the script call Exchange
                            // cmdlets in this process. A failure comes back through
                            // pSSnapInException instead of being thrown, which is why it is
                            // checked separately below.
                            m_psEWS.Runspace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.Powershell.E2010",
                                out pSSnapInException);
                            // The count is set right after the snap-in call, before the snap-in
                            // failure check, so that check only logs.
                            m_iLocalInitSuccessful = 1;
                            utilDebug.LogMsg("InitEWS successfully: m_iLocalInitSuccessful=1");
                            if (pSSnapInException != null)
                            {
                                utilDebug.LogOpFail("Can not add ps snapin: Microsoft.Exchange.Management.Powershell.E2010");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            utilDebug.LogException(ex);
                        }
                    }
                    else
                    {
                        // The pipeline already exists, so this use only raises the count that
                        // UninitEWS will later lower.
                        m_iLocalInitSuccessful++;
                        utilDebug.LogMsg("PowerShell EWS object has been created");
                    }
                    return (m_iLocalInitSuccessful > 0);
                }
                else
                {
                    // Remote path: open a Kerberos session to this machine's Exchange PowerShell
                    // endpoint, import its cmdlets into a local runspace, and bind the script
                    // pipeline to that runspace.
                    if (m_iRemoteInitSuccessful <= 0)
                    {
                        try
                        {
                            String zalvinexHomeDir = Microsoft.Win32.Registry.LocalMachine
                                       .OpenSubKey(zalvinexRegCV)
                                       .GetValue(zalvinexRegHomeDir).ToString();
                            String strFullPath = zalvinexHomeDir;
                            if (m_bSupportTLS12)
                                strFullPath += "PSScript\\GetEWSInternalURL4TLS12.ps1";
                            else
                                strFullPath += "PSScript\\GetEWSInternalURL.ps1";
                            // The script is run directly with the call operator, with no outer
                            // double-quoted layer, so only single quotes need doubling. A path
                            // ending in x'y\ becomes x''y\.
                            string strEWSCmd = "&'" + strFullPath.Replace("'", "''") + "'";
                            utilDebug.LogMsg("EWS Script to run:" + strEWSCmd);

                            string strServerName = System.Environment.MachineName;
                            // Plain http to this machine's own /PowerShell endpoint. The
                            // authentication is Kerberos, not anything on the transport.
                            string strConnectionUri = "http://" + strServerName + "/PowerShell";
                            // CreateRunspace with no arguments opens a local runspace. The session
                            // commands below run in it and bring the remote cmdlets into it.
                            m_RemoteRunspace = RunspaceFactory.CreateRunspace();
                            m_RemoteRunspace.Open();

                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                PSCommand cmd = new PSCommand();
                                cmd.AddCommand("New-PSSession");
                                cmd.AddParameter("ConfigurationName", "Microsoft.Exchange");
                                cmd.AddParameter("ConnectionUri", new Uri(strConnectionUri));
                                cmd.AddParameter("Authentication", "Kerberos");
                                powerShell.Commands = cmd;
                                powerShell.Runspace = m_RemoteRunspace;
                                // The first returned object is taken as the session. If nothing
                                // comes back, indexing throws and the catch closes the runspace.
                                Collection<PSObject> results = powerShell.Invoke();
                                m_psSessionConnection = results[0];
                                utilDebug.LogMsg("New-PSSession");
                            }

                            // Process scope changes the policy only for this runspace's process.
                            // This allows the module generated by Import-PSSession and the script
                            // to load.
                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                PSCommand cmd = new PSCommand();
                                cmd.AddCommand("Set-ExecutionPolicy");
                                cmd.AddParameter("Scope", "Process");
                                cmd.AddParameter("ExecutionPolicy", "Unrestricted");
                                powerShell.Commands = cmd;
                                powerShell.Runspace = m_RemoteRunspace;
                                powerShell.Invoke();
                                utilDebug.LogMsg("Set-ExecutionPolicy");
                            }

                            // Import-PSSession creates local proxy commands for the remote
                            // Exchange cmdlets inside m_RemoteRunspace. The discovery script can
                            // then call them as if they were local.
                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                PSCommand cmd = new PSCommand();
                                cmd.AddCommand("Import-PSSession");
                                cmd.AddParameter("Session", m_psSessionConnection);
                                powerShell.Commands = cmd;
                                powerShell.Runspace = m_RemoteRunspace;
                                powerShell.Invoke();
                                utilDebug.LogMsg("Import-PSSession");
                            }

                            // The script pipeline is bound to the runspace that holds the imported
                            // cmdlets. Without that binding it would run in a fresh runspace
                            // without them.
                            m_psEWS = PowerShell.Create().AddScript(strEWSCmd);
                            m_psEWS.Runspace = m_RemoteRunspace;
                            utilDebug.LogMsg("InitEWS successfully: m_iRemoteInitSuccessful=1");
                            // The count becomes 1 only after every setup step has succeeded. Any
                            // earlier exception leaves it at zero or less.
                            m_iRemoteInitSuccessful = 1;
                        }
                        catch (System.Exception ex)
                        {
                            utilDebug.LogException(ex);
                            // A partly built runspace is closed and cleared, so the next InitEWS
                            // starts from scratch rather than reusing a runspace with no session.
                            if (m_RemoteRunspace != null)
                            {
                                m_RemoteRunspace.Close();
                                m_RemoteRunspace = null;
                            }
                        }
                    }
                    else
                    {
                        // The session already exists, so this use only raises the remote count.
                        m_iRemoteInitSuccessful++;
                        utilDebug.LogMsg("PowerShell EWS object has been created, m_iRemoteInitSuccessful:" + m_iRemoteInitSuccessful.ToString());
                    }
                    return (m_iRemoteInitSuccessful > 0);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(m_LockObject);
            }
        }

        /// <summary>
        /// Releases one use of the shared PowerShell objects taken by InitEWS. The local path
        /// decrements its count and disposes the pipeline if present. The remote path tears down
        /// the session, the pipeline and the runspace only when its count reaches zero or below.
        /// </summary>
        public void UninitEWS()
        {
            try
            {
                System.Threading.Monitor.Enter(m_LockObject);
                if (m_bConfigureLocalCall)
                {
                    m_iLocalInitSuccessful--;
                    if (null != m_psEWS)
                    {
                        m_psEWS.Dispose();
                        m_psEWS = null;
                        utilDebug.LogMsg("UninitEWS():Remove m_psEWS");
                    }
                    utilDebug.LogMsg("UInitEWS(), m_iLocalInitSuccessful:" + m_iLocalInitSuccessful.ToString());
                }
                else
                {
                    m_iRemoteInitSuccessful--;
                    utilDebug.LogMsg("UInitEWS(), m_iRemoteInitSuccessful:" + m_iRemoteInitSuccessful.ToString());
                    if (m_iRemoteInitSuccessful <= 0)
                    {
                        try
                        {
                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                PSCommand cmd = new PSCommand();
                                // Confirm is set to false so that removing the session never waits
                                // for an interactive prompt.
                                cmd.AddCommand("Remove-PSSession");
                                cmd.AddParameter("Session", m_psSessionConnection);
                                cmd.AddParameter("Confirm", false); 
                                powerShell.Commands = cmd;
                                powerShell.Runspace = m_RemoteRunspace;
                                powerShell.Invoke();
                                utilDebug.LogMsg("Remove Session", "~NotificationEWS()");
                            }

                            if (null != m_psEWS)
                            {
                                m_psEWS.Dispose();
                                m_psEWS = null;
                                utilDebug.LogMsg("UninitEWS():Remove m_psEWS");
                            }

                            // The runspace is closed but the field keeps its reference. The next
                            // InitEWS replaces it with a new runspace.
                            if (m_RemoteRunspace != null)
                            {
                                m_RemoteRunspace.Close();
                                utilDebug.LogMsg("UninitEWS():Remove m_runspace");
                            }

                            // The count is reset to exactly zero, even if extra UninitEWS calls
                            // had pushed it negative. This keeps later InitEWS/UninitEWS pairs
                            // balanced.
                            m_iRemoteInitSuccessful = 0;
                        }
                        catch (System.Exception ex)
                        {
                            // On failure the count stays at its decremented value, zero or less,
                            // so the next InitEWS rebuilds the session.
                            utilDebug.LogMsg(ex.Message, "UninitEWS()");
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(m_LockObject);
            }
        }

        /// <summary>
        /// Returns true only when the .NET 4 Full key has a Release value and the TLS 1.2 Server
        /// key has a nonzero Enabled value. For example, Enabled=1 gives true, while Enabled=0 or a
        /// missing key or value gives false. The cast assumes Enabled is stored as a DWORD.
        /// </summary>
        private static bool CheckSupportTLS12Requirement()
        {
            int tls12Enabled = 0;
            RegistryKey net45Key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_DOTNET_FRAMEWORK_V40FULL_PATH);
            object objRelease = (net45Key == null) ? null : net45Key.GetValue("Release");
            if (net45Key != null)
                net45Key.Close();
            if (objRelease == null)
            {
                return false;
            }
            RegistryKey tls12Key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_TLS12_PATH);
            if (tls12Key == null)
            {
                return false;
            }
            object objEnabled = tls12Key.GetValue("Enabled");
            tls12Key.Close();
            if (objEnabled == null)
            {
                return false;
            }
            tls12Enabled = (int)objEnabled;
            if (0 == tls12Enabled)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the sender from the first usable entry in a list separated by ';' or ','. An entry
        /// of the form Name &lt;mailbox&gt; gives the part inside the brackets, and an entry
        /// without brackets is used whole. Returns false for null input, or when every entry is
        /// empty.
        /// </summary>
        public bool PutFrom(string strFrom)
        {
            bool bResult = false;
            try
            {
                if (null == strFrom)
                {
                    bResult = false;
                }
                else
                {
                    String[] strReceiverList = strFrom.Split(new char[] { ';', ',' });
                    for (int i = 0; i < strReceiverList.Length; i++)
                    {
                        String strEntry = strReceiverList[i].Trim();
                        String strMailboxName;

                        // Only the first '<' and the first '>' are looked at. A bracket pair in
                        // the display name would therefore be taken as the mailbox.
                        int iLeft = strEntry.IndexOf('<');
                        int iRight = strEntry.IndexOf('>');

                        if ((-1 == iLeft) || (-1 == iRight))
                        {
                            strMailboxName = strEntry.Trim();

                            utilDebug.LogOpFail("Parsed sender fail, Origin name = " + strEntry + "; Left pos = " +
                                iLeft + "; Right pos = " + iRight);
                        }
                        else
                        {
                            String strDisplayName = strEntry.Substring(0, Math.Max(iLeft - 1, 0)).Trim();
                            strMailboxName = strEntry.Substring(iLeft + 1, iRight - iLeft - 1).Trim();

                            utilDebug.LogMsg("strDisplayName = " + strDisplayName + "; strMailboxName = " + strMailboxName);
                            strMailboxName = strMailboxName.Trim();
                        }
                        // One fixed placeholder sender is replaced by the bare name
                        // "administrator". Because that name has no '@', Send impersonates it as a
                        // principal name, not an SMTP address.
                        if (strMailboxName == "administrator@do.not.reply")
                        {
                            strMailboxName = "administrator";
                        }
                        if ((null != strMailboxName) && (strMailboxName.Length > 0))
                        {
                            // The loop stops at the first nonempty mailbox, so later entries are
                            // ignored. The string-to-EmailAddress conversion sets only the
                            // address.
                            m_message.From = (EmailAddress)strMailboxName;
                            bResult = true;
                            break;
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutFrom(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Replaces the whole To list with the entries from a list separated by ';' or ','. Null or
        /// empty input returns false and leaves the list unchanged. Input such as ";," clears the
        /// list, adds nothing, and still returns true.
        /// </summary>
        public bool PutTo(string strTo)
        {
            bool bResult = false;
            try
            {
                if ((null != strTo) && (0 != strTo.Length))
                {
                    String[] strToList = strTo.Split(new char[] { ';', ',' });
                    // The list is cleared only after the input has passed the null/empty check.
                    // This is what makes PutTo a replacement, while AddTo appends to the current
                    // list.
                    m_message.ToRecipients.Clear();
                    for (int i = 0; i < strToList.Length; i++)
                    {
                        String strAddress = strToList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.ToRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutTo(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Works like PutTo but on the Cc list: it replaces the list, skips blank entries, and
        /// returns false for null or empty input.
        /// </summary>
        public bool PutCc(string strCc)
        {
            bool bResult = false;
            try
            {
                if ((null != strCc) && (0 != strCc.Length))
                {
                    String[] strCcList = strCc.Split(new char[] { ';', ',' });
                    m_message.CcRecipients.Clear();
                    for (int i = 0; i < strCcList.Length; i++)
                    {
                        String strAddress = strCcList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.CcRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutCc(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Works like PutTo but on the Bcc list, with the same replace and blank-skipping rules.
        /// </summary>
        public bool PutBcc(string strBcc)
        {
            bool bResult = false;
            try
            {
                if ((null != strBcc) && (0 != strBcc.Length))
                {
                    String[] strBccList = strBcc.Split(new char[] { ';', ',' });
                    m_message.BccRecipients.Clear();
                    for (int i = 0; i < strBccList.Length; i++)
                    {
                        String strAddress = strBccList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.BccRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutBcc(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Any non-null subject is accepted, including an empty one. Only null returns false.
        /// </summary>
        public bool PutSubject(string strSubject)
        {
            bool bResult = false;
            try
            {
                if (null == strSubject)
                {
                    bResult = false;
                }
                else
                {
                    m_message.Subject = strSubject;
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutSubject(), Exception: " + ex.Message);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Sets a plain-text body once. The m_bAlreadySetBody flag is shared with CreateMHTMLBody,
        /// so whichever of the two is called first wins and the other returns false.
        /// </summary>
        public bool PutBody(string strBody)
        {
            bool bResult = false;
            try
            {
                if (m_bAlreadySetBody)
                {
                    utilDebug.LogOpFail("NotificationEWS::PutBody() Message already has body.");
                    bResult = false;
                }
                else if (null == strBody)
                {
                    bResult = false;
                }
                else
                {
                    // U+FFFE and U+FFFF are Unicode noncharacters. Every occurrence is removed
                    // from the body before it goes into the message.
                    Char[] chaIgnore ={ System.Convert.ToChar(0xfffe), System.Convert.ToChar(0xffff) };
                    foreach (char ch in chaIgnore)
                    {
                        String strIgnore = ch.ToString();
                        strBody = strBody.Replace(strIgnore, "");
                    }
                    m_message.Body = new MessageBody(BodyType.Text, strBody);
                    m_bAlreadySetBody = true;
                    bResult = true;
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::PutBody(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Adds a file as an attachment. Content type "message/rfc822" makes the file an embedded
        /// message item built from its MIME bytes. Any other type makes a plain file attachment,
        /// and in that case strContentType itself is not used. A null path or display name returns
        /// false. A null content type throws in CompareTo, which the catch turns into false.
        /// </summary>
        public bool AddAttachment(string strAttachmentFullPathName, string strDisplayName, string strContentType)
        {
            bool bResult = false;
            String strCmpContentType = "message/rfc822";

            try
            {
                if ((null == strAttachmentFullPathName) || (null == strDisplayName))
                {
                    bResult = false;
                }
                else if (strContentType.CompareTo(strCmpContentType) == 0)
                {
                    // sptsvr passes file with MIME content type "message/rfc822", handle using ItemAttachment for Item itself
                    FileStream fs = new FileStream(strAttachmentFullPathName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The file length is cast to int and read in one Read call into a buffer of
                    // that size, so the whole file sits in memory.
                    int iAttachmentFileSize = (int)fs.Length;
                    Byte[] updatedMimeContent = new Byte[iAttachmentFileSize];
                    fs.Read(updatedMimeContent, 0, iAttachmentFileSize);
                    fs.Close();

                    utilDebug.LogMsg("updatedMimeContent=" + updatedMimeContent.ToString());

                    // An item attachment carries the file as a real message the recipient can
                    // open, rather than as an opaque file.
                    ItemAttachment<EmailMessage> AttachedMessage = m_message.Attachments.AddItemAttachment<EmailMessage>();

                    // The MIME bytes are passed through unchanged, and US-ASCII is given as their
                    // character set.
                    MimeContent mContentNewMessage = new MimeContent("US-ASCII", updatedMimeContent); 
                    AttachedMessage.Name = strDisplayName;
                    AttachedMessage.Item.MimeContent = mContentNewMessage;
                    bResult = true;
                }
                else
                {
                    // The attachment is named strDisplayName, and its content comes from the file
                    // at the given path.
                    m_message.Attachments.AddFileAttachment(strDisplayName, strAttachmentFullPathName);
                    bResult = true;
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::AddAttachment(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Turns an HTML report into an HTML body with inline images. Each src="..." is replaced by
        /// a cid: reference, and the referenced file, resolved against the report's folder, is
        /// attached with a matching ContentId. The rewritten HTML is written to a file under
        /// HomeDir and then set as the body. The body can be set only once.
        /// </summary>
        public bool CreateMHTMLBody(string strHtmlFileName)
        {
            bool bResult = false;

            try
            {
                if (m_bAlreadySetBody)
                {
                    utilDebug.LogOpFail("NotificationEWS::CreateMHTMLBody() Message already has body.");
                    bResult = false;
                }
                else
                {
                    string strHtmlFileContent;
                    // Encoding.Default is the system ANSI code page, so the report is expected in
                    // that encoding.
                    StreamReader sr = new StreamReader(strHtmlFileName, Encoding.Default);
                    strHtmlFileContent = sr.ReadToEnd();
                    sr.Close();

                    string strModifiedHtml = "";
                    int iSrcStartPos = 0;
                    int iSrcEndPos = 0;
                    // Each pass consumes the text up to and including one src value. Only the
                    // exact lowercase text src=" matches, so single-quoted or upper-case
                    // attributes stay unchanged. For <img src="a.png">, start=5+5=10, end=15,
                    // path="a.png", kept prefix "<img src=", giving <img src="cid:image0.png">.
                    while ((strHtmlFileContent != null) && (strHtmlFileContent.Length > 0))
                    {
                        iSrcStartPos = strHtmlFileContent.IndexOf("src=\"");
                        if (-1 == iSrcStartPos)
                        {
                            //No more image
                            break;
                        }
                        else
                        {
                            iSrcStartPos += 5;
                            iSrcEndPos = strHtmlFileContent.IndexOf("\"", iSrcStartPos);
                            if (-1 == iSrcEndPos)
                            {
                                //There is src, but could not get the end of image path correctly
                                break;
                            }
                            else
                            {
                                string strImagePathname = strHtmlFileContent.Substring(iSrcStartPos, (iSrcEndPos - iSrcStartPos));
                                utilDebug.LogMsg("Image pathname=" + strImagePathname);
                                // Stopping one character before the path drops the opening quote,
                                // which is then rewritten together with the new cid value.
                                strModifiedHtml += strHtmlFileContent.Substring(0, iSrcStartPos - 1);
                                string strNewTag = "";
                                GetNewTag(strImagePathname, ref strNewTag);
                                strModifiedHtml += "\"cid:" + strNewTag + "\"";

                                // The folder is everything up to the last backslash. With no
                                // backslash, iReportDirPos is -1, the folder is empty, and the
                                // image path is resolved against the working directory.
                                int iReportDirPos = strHtmlFileName.LastIndexOf('\\');
                                string strReportDirectory = strHtmlFileName.Substring(0, iReportDirPos + 1);
                                utilDebug.LogMsg("strReportDirectory=" + strReportDirectory);
                                FileAttachment fileAttachment = m_message.Attachments.AddFileAttachment(strReportDirectory + strImagePathname);
                                // The ContentId matches the cid: reference written into the HTML,
                                // which is how mail clients link the inline image to its tag.
                                fileAttachment.ContentId = strNewTag;
                                fileAttachment.ContentLocation = strNewTag;
                                // The remaining text continues after the closing quote, so the
                                // next IndexOf searches only the part not yet processed.
                                strHtmlFileContent = strHtmlFileContent.Substring(iSrcEndPos + 1);
                                iSrcStartPos = iSrcEndPos = 0;
                            }

                        }
                    }
                    // The tail after the last image, or the whole text if there were no images, is
                    // appended unchanged.
                    strModifiedHtml += strHtmlFileContent;

          

                    RegistryKey key = Registry.LocalMachine.OpenSubKey(zalvinexRegCV, false);
                    string mhtFilename = mhtmlFileName;
                    if (null != key)
                    {
                        if (null != key.GetValue(zalvinexRegHomeDir))
                        {
                            string strZalvinexHomeDir = key.GetValue(zalvinexRegHomeDir).ToString();
                            mhtFilename = strZalvinexHomeDir + mhtFilename;
                        }

                        key.Close();
                    }

                    // CreateText overwrites any existing file. All instances and calls write to
                    // this same file name.
                    FileInfo fileInfo = new FileInfo(mhtFilename);
                    StreamWriter fw = fileInfo.CreateText();
                    fw.Write(strModifiedHtml);
                    fw.Close();

                    utilDebug.LogMsg("strModifiedHtml=" + strModifiedHtml);


                    // The body set here is the rewritten HTML string, not the file on disk. The
                    // file is only a copy of the same text.
                    m_message.Body = new MessageBody(BodyType.HTML, strModifiedHtml);
                    m_bAlreadySetBody = true;

                    bResult = true;
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::CreateMHTMLBody(), Exception: " + ex.Message);
                bResult = false;
            }


            return bResult;
        }

        /// <summary>
        /// Appends entries to the To list without clearing it and without checking for duplicates.
        /// Null or empty input returns false.
        /// </summary>
        public bool AddTo(string strTo)
        {
            bool bResult = false;
            try
            {
                if ((null != strTo) && (0 != strTo.Length))
                {
                    String[] strToList = strTo.Split(new char[] { ';', ',' });
                    
                    for (int i = 0; i < strToList.Length; i++)
                    {
                        String strAddress = strToList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.ToRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::AddTo(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Appends to the Cc list, with the same splitting, blank-skipping and no duplicate check
        /// as AddTo.
        /// </summary>
        public bool AddCc(string strCc)
        {
            bool bResult = false;
            try
            {
                if ((null != strCc) && (0 != strCc.Length))
                {
                    String[] strCcList = strCc.Split(new char[] { ';', ',' });
                    
                    for (int i = 0; i < strCcList.Length; i++)
                    {
                        String strAddress = strCcList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.CcRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::AddCc(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Appends to the Bcc list, with the same rules as AddTo.
        /// </summary>
        public bool AddBcc(string strBcc)
        {
            bool bResult = false;
            try
            {
                if ((null != strBcc) && (0 != strBcc.Length))
                {
                    String[] strBccList = strBcc.Split(new char[] { ';', ',' });
                   
                    for (int i = 0; i < strBccList.Length; i++)
                    {
                        String strAddress = strBccList[i].Trim();
                        if (strAddress.Length > 0)
                        {
                            m_message.BccRecipients.Add(strAddress);
                        }
                    }
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::AddBcc(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Builds a content ID of the form "image", then the counter, then the file's extension,
        /// and advances the counter. For example, "pics/logo.gif" with the counter at 2 gives
        /// "image2.gif". A name without a dot gives just "image2". It always returns true.
        /// </summary>
        private bool GetNewTag(string strFilename, ref string strNewTag)
        {
            int iPointPos = strFilename.LastIndexOf('.');
            if (-1 == iPointPos)
            {
                utilDebug.LogOpFail("NotificationEWS::GetNewTag() An image doesn't have extension, possible HTML parse error.");
                strNewTag = "image";
                strNewTag += m_iImageNum;
            }
            else
            {
                // The extension is whatever follows the last dot anywhere in the path string.
                string strExtension = strFilename.Substring(iPointPos + 1);
                strNewTag = "image";
                strNewTag += m_iImageNum;
                strNewTag += ('.' + strExtension);
            }
            m_iImageNum++;

            return true;
        }

        /// <summary>
        /// Sends the composed message and returns true only when the EWS send succeeds. Every
        /// failure is logged and turned into false, never thrown to the caller.
        /// </summary>
        public bool Send()
        {
            bool bResult = false;

            try
            {
                utilDebug.LogFuncCallIn("NotificationEWS::Send()");

                // The callback is assigned again before each send, because the ServicePointManager
                // setting is process-wide and other code in the process can replace it.
                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

                // Throwing here leads to the outer catch, so an empty sender makes Send return
                // false without contacting the server.
                if (null == m_message.From.Address || m_message.From.Address.Length == 0)
                {
                    Exception ex = new Exception("Invalid sender setting, abort NotificationEWS::Send()");
                    throw ex;
                }

                //Check whether it is an email address for from
                if (m_message.From.Address.IndexOf('@') == -1)
                {
                    // A sender without '@' is impersonated by principal name. This includes the
                    // "administrator" name that PutFrom maps to.
                    m_service.ImpersonatedUserId =
                    new ImpersonatedUserId(ConnectingIdType.PrincipalName, m_message.From.Address);
                }
                else
                {
                    m_service.ImpersonatedUserId =
                    new ImpersonatedUserId(ConnectingIdType.SmtpAddress, m_message.From.Address);
                }
                
                // The listener and the request/response flags are configured, but TraceEnabled is
                // false, so nothing is traced unless that value is changed.
                m_service.TraceListener = new TraceListener();
                m_service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;
                m_service.TraceEnabled = false;

                utilDebug.LogMsg("Subject=" + m_message.Subject);
                utilDebug.LogMsg("Body=" + m_message.Body.Text);
                utilDebug.LogMsg("From=" + m_message.From.Address);

                for (int i = 0; i < m_message.ToRecipients.Count; i++)
                {
                    String strTo = m_message.ToRecipients[i].Address;
                    utilDebug.LogMsg("To:" + strTo);
                }

                // The URL comes from the registry value or the derived local default, not from the
                // cache that GetEWSPosition fills.
                string strEWSPos = GetLocalEWSPos();
                // The inner catch keeps a bad URL or a failed send separate from the setup
                // failures above. Both are logged, and bResult stays false in either case.
                try
                {
                    m_service.Url = new Uri(strEWSPos);
                    utilDebug.LogMsg("URL:" + m_service.Url);
                    m_message.Send();
                    utilDebug.LogMsg("Send successfully");
                    bResult = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogOpFail("Failed to call NotificationEWS::Send(), Error Description:" + ex.Message);
                    utilDebug.LogOpFail(ex.StackTrace);
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Failed to call NotificationEWS::Send(), Error Description:" + ex.Message);
                utilDebug.LogOpFail(ex.StackTrace);
            }
            utilDebug.LogFuncCallOut("NotificationEWS::Send()");
            return bResult;
        }

        public string GetLocalEWSPos()
        {
            string responseUrlString = string.Empty;

            try
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(zalvinexRegCV, false);
                if (null != key)
                {
                    if (null != key.GetValue(zalvinexRegEWSInternalUrl))
                    {
                        responseUrlString = key.GetValue(zalvinexRegEWSInternalUrl).ToString();
                        if (responseUrlString.Length > 0)
                        {
                            utilDebug.LogMsg("Read EWS Internal Url from registry key, value: " + responseUrlString);
                            key.Close();
                            utilDebug.LogFuncCallOut("GetEWSPosition");
                        }
                    }
                    key.Close();
                }

                // An empty registry value is treated the same as a missing one and falls through
                // to the derived default.
                if (string.IsNullOrEmpty(responseUrlString))
                {
                    responseUrlString = "https://" + GetLocalFQDN() + ":444";
                    responseUrlString += "/EWS/Exchange.asmx";
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogException(ex, "Utilities.GetLocalEWSPos(), use local ews pos");
                responseUrlString = "https://localhost:444/EWS/Exchange.asmx";
            }
            utilDebug.LogMsg("Local EWS: " + responseUrlString, "Utilities.GetLocalEWSPos()");
            return responseUrlString;
        }

        /// <summary>
        /// Builds this machine's FQDN from the host name and the IP domain name. For host "srv1"
        /// and domain "lab.local" it gives "srv1.lab.local". A host name that already ends in
        /// ".lab.local", in any letter case, is left unchanged. If the domain lookup fails, the
        /// bare host name is used, and if the host name lookup fails, the result is "localhost".
        /// </summary>
        private string GetLocalFQDN()
        {
            string dn = string.Empty;

            try
            {
                dn = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch
            {
            }
            string hn = "localhost";
            try
            {
                hn = System.Net.Dns.GetHostName();
                if (!string.IsNullOrEmpty(dn))
                {
                    if (!hn.ToLowerInvariant().EndsWith("." + dn.ToLowerInvariant()))
                    {
                        hn = hn + "." + dn;
                    }
                }
            }
            catch
            {
                hn = "localhost";
            }
            return hn;
        }

        /// <summary>
        /// Finds the EWS URL and reports it in strEWSPosition. Unless bForceUsePowershell is set, a
        /// nonempty registry URL is returned at once and bEWSHiddenKeySet is set to true.
        /// Otherwise, under the lock, the discovery script is run at most once per hour to refill
        /// the cache. The method then prefers a URL that names this machine, and as a last resort
        /// tests the most recently stored URL.
        /// </summary>
        public bool GetEWSPosition(bool bForceUsePowershell, ref bool bEWSHiddenKeySet, ref string strEWSPosition)
        {
            utilDebug.LogFuncCallIn("GetEWSPosition");

            bool bResult = false;

            if (!bForceUsePowershell)
            {
                // The registry path skips the lock, the cache and PowerShell entirely.
                // bEWSHiddenKeySet is changed only on this path.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(zalvinexRegCV, false);
                if (null != key)
                {
                    if (null != key.GetValue(zalvinexRegEWSInternalUrl))
                    {
                        strEWSPosition = key.GetValue(zalvinexRegEWSInternalUrl).ToString();
                        if (strEWSPosition.Length > 0)
                        {
                            bResult = true;
                            utilDebug.LogMsg("Read EWS Internal Url from registry key, value: " + strEWSPosition);
                            key.Close();
                            utilDebug.LogFuncCallOut("GetEWSPosition");
                            bEWSHiddenKeySet = true;
                            return bResult;
                        }
                    }
                    key.Close();
                }
            }
            try
            {
                System.Threading.Monitor.Enter(m_LockObject);
                System.DateTime dt = System.DateTime.Now;
                long ticksNow = dt.Ticks;
                // A negative difference means the clock moved backwards. The condition below
                // treats that case as due for a refresh.
                long ticksDiff = ticksNow - ticksLast;
                TimeSpan tsDiff = new TimeSpan(ticksDiff);
                bool bCallEwsToGetUpdate = false;


                //only call EWS powershell one time per hour
                if (m_strEWSPosition.Length == 0 ||
                    tsDiff.TotalSeconds > 3600 ||   //one hour
                        ticksDiff < 0)
                {
                    // InitEWS is entered while this thread already holds m_LockObject. Monitor's
                    // reentrancy lets its own Enter succeed.
                    bool bInited = InitEWS();
                    if (bInited)
                    {
                        try
                        {
                            // The script runs asynchronously but is waited for by polling once per
                            // second, so this call blocks for as long as the script runs, while
                            // holding the lock.
                            m_asyncEWS = m_psEWS.BeginInvoke();
                            utilDebug.LogMsg("BeginInvoke for search EWS search");
                            // The timestamp is taken when the run starts. A run that fails still
                            // delays the next refresh by an hour, unless m_strEWSPosition is still
                            // empty.
                            ticksLast = ticksNow;
                            while (false == m_asyncEWS.IsCompleted)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                            utilDebug.LogMsg("It will call EndInvoke for EWS search");
                            PSDataCollection<PSObject> coll = m_psEWS.EndInvoke(m_asyncEWS);
                            utilDebug.LogMsg("EndInvoke for EWS search, Result count:  " + coll.Count.ToString());
                            // Only the first output object is parsed; the break below ends the
                            // loop. Its text is expected to be a list of URLs separated by ';'.
                            foreach (PSObject psObject in coll)
                            {
                                strEWSPosition = psObject.ToString();
                                utilDebug.LogMsg("Got the EWS urls from cmdlet: " + strEWSPosition);
                                string[] strEWSURLList = strEWSPosition.Split(new char[] { ';' });
                                int i = 0;
                                foreach (string strEWSUrl in strEWSURLList)
                                {
                                    // At most five nonempty URLs are stored, in output order.
                                    // Further entries are skipped. m_strEWSPosition ends up
                                    // holding the last URL stored.
                                    if (strEWSUrl.Length > 0 && i < 5)
                                    {
                                        arrayEWSURLInfo[i].m_strEWSURL = strEWSUrl;
                                        arrayEWSURLInfo[i].m_bValid = true;
                                        m_strEWSPosition = strEWSUrl;
                                        bCallEwsToGetUpdate = true;
                                        bResult = true;
                                        i++;
                                        utilDebug.LogMsg("Insert EWS URL into cache: " + strEWSUrl);
                                    }
                                }
                                // Slots left over from an earlier, longer result are reset, so
                                // their stale URLs stop counting as valid.
                                for (; i < arrayEWSURLInfo.Length; i++)
                                    arrayEWSURLInfo[i] = new stEWSInfo("", false);
                                break;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            utilDebug.LogException(ex);
                        }
                        // This call is paired with the InitEWS above and runs even after a script
                        // failure, so the use count stays balanced.
                        UninitEWS();
                    }
                }
                int iArraySize = arrayEWSURLInfo.Length;
                for (int i = 0; i < iArraySize; i++)
                {
                    if (bCallEwsToGetUpdate)
                    {
                        String strLocalName = System.Net.Dns.GetHostEntry("localhost").HostName;
                        utilDebug.LogMsg("local host FQDN: " + strLocalName);
                        strEWSPosition = arrayEWSURLInfo[i].m_strEWSURL;
                        if ((0 <= strEWSPosition.IndexOf(strLocalName, System.StringComparison.OrdinalIgnoreCase)) ||
                            (0 <= strEWSPosition.IndexOf("localhost", System.StringComparison.OrdinalIgnoreCase)) ||
                            (0 <= strEWSPosition.IndexOf("127.0.0.1", System.StringComparison.OrdinalIgnoreCase)))
                        {
                            bResult = true;
                            utilDebug.LogMsg("Got the local EWS url from cmdlet: " + strEWSPosition);
                            break;
                        }
                        // A non-local URL is cleared on each miss. If no slot matches,
                        // strEWSPosition ends up empty and the fallback below can apply.
                        strEWSPosition = "";
                        bResult = false;
                    }
                    else
                    {
                        if (arrayEWSURLInfo[i].m_bValid)
                        {
                            strEWSPosition = arrayEWSURLInfo[i].m_strEWSURL;
                            bResult = true;
                            utilDebug.LogMsg("Got the EWS url from cache: " + strEWSPosition);
                            break;
                        }

                    }
                }
                // The fallback accepts the most recently stored URL only if it answers a test
                // request.
                if (strEWSPosition.Length == 0 && m_strEWSPosition.Length != 0)
                {
                    utilDebug.LogMsg("Failed to get EWS from cmdlet, test cached url: " + m_strEWSPosition);
                    if (TestConnection(m_strEWSPosition))
                    {
                        utilDebug.LogMsg("Cached URL is OK, use cached url" + m_strEWSPosition);
                        strEWSPosition = m_strEWSPosition;
                        bResult = true;
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(m_LockObject);
            }
            utilDebug.LogFuncCallOut("GetEWSPosition");
            return bResult;
        }

        /// <summary>
        /// Reports whether the URL answers. It returns true for HTTP 200, for a certificate trust
        /// failure, and for a 401 response, because each of these means a server responded. Other
        /// WebException cases return false. Exceptions that are not a WebException are not caught
        /// here.
        /// </summary>
        private bool TestConnection(string url)
        {
            utilDebug.LogMsg("TestConnection: " + url);
            bool bResult = false;
            try
            {
                // Create a request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Get the response
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Console.WriteLine("response: status code = " + response.StatusCode);
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    bResult = true;
                }
                response.Close();
            }
            catch (WebException e)
            {
                // The process-wide certificate callback rejects every certificate with policy
                // errors, and such a rejection appears here as TrustFailure, which this method
                // counts as reachable.
                if (e.Status == WebExceptionStatus.TrustFailure)
                {
                    utilDebug.LogMsg("TestConnection ok.");
                    bResult = true;
                }
                else  if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    //401 (Unauthorized) status code causes a ProtocolError WebExceptionStatus. But it indeed means connecting OK.
                    if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bResult = true;  
                    }
                    e.Response.Close();
                }
                else
                {
                    utilDebug.LogMsg("TestConnection failed. " + e.Message);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Sets the message class of the item. Any non-null string is accepted, including an empty
        /// one. Only null returns false.
        /// </summary>
        public bool SetMsgClass(string strClass)
        {
            bool bResult = false;
            try
            {
                if (null == strClass)
                {
                    bResult = false;
                }
                else
                {
                    m_message.ItemClass = strClass;
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::SetMsgClass(), Exception: " + ex.Message);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Certificate policy for the whole process. It accepts only a certificate with no SSL
        /// policy errors, and every other case returns false. The first callback of each new date
        /// may write one event log entry for the case it hits, and each rejection is also written
        /// to the debug log. For example, a self-signed certificate with a matching name, whose
        /// only chain status is UntrustedRoot, ends at the self-signed event.
        /// </summary>
        static bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The short-date string depends on the culture but is only compared for change. The
            // date is updated even when the callback accepts, so an event entry is possible only
            // if the first callback of the day rejects.
            string strNow = System.DateTime.Now.ToShortDateString();
            bool bDayChanged = false;
            if (s_previousDate != strNow)
            {
                s_previousDate = strNow;
                bDayChanged = true;
            }
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                utilDebug.LogMsg("Server certificate success, normal SSL certificates", "NotificationEWS::CertificateValidationCallBack()");
                return true;
            }
            else if (0 != (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors))
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    // Any chain status other than NoError rejects at once. The only exception is
                    // UntrustedRoot on a certificate whose subject equals its issuer, which is
                    // skipped here and classified after the loop.
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // A self-signed certificate with an untrusted root is reported as such below, and refused.
                            continue;
                        }
                        else
                        {
                            if (X509ChainStatusFlags.NoError != status.Status)
                            {
                                if (bDayChanged)
                                    s_eventLog.WriteEventLog(utilEventLog.EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM,
                                        resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM);
                                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM, "NotificationEWS::CertificateValidationCallBack()");
                                return false;
                            }
                        }
                    }
                }
                // With chain errors present, a name mismatch or a missing certificate is reported
                // as a mismatch. Only when neither applies is the self-signed event written.
                if (0 != (sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)))
                {
                    if (bDayChanged)
                        s_eventLog.WriteEventLog(utilEventLog.EVTID_SSL_CERTIFICATE_MISMATCH,
                            resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH);
                    utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH, "NotificationEWS::CertificateValidationCallBack()");
                    return false;
                }
                if (bDayChanged)
                    s_eventLog.WriteEventLog(utilEventLog.EVTID_SELF_SIGNED_CERTIFICATE,
                        resE12Hook.strings.IDS_EVTID_SELF_SIGNED_CERTIFICATE);
                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_SELF_SIGNED_CERTIFICATE, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }
            else if (0 != (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                if (bDayChanged)
                    s_eventLog.WriteEventLog(utilEventLog.EVTID_SSL_CERTIFICATE_MISMATCH,
                        resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH);
                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_SSL_CERTIFICATE_MISMATCH, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }
            else if (0 != (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable))
            {
                if (bDayChanged)
                    s_eventLog.WriteEventLog(utilEventLog.EVTID_NO_SSL_CERTIFICATE,
                        resE12Hook.strings.IDS_EVTID_NO_SSL_CERTIFICATE);
                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_NO_SSL_CERTIFICATE, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }
            else
            {
                if (bDayChanged)
                    s_eventLog.WriteEventLog(utilEventLog.EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM,
                        resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM);
                utilDebug.LogOpFail(resE12Hook.strings.IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM, "NotificationEWS::CertificateValidationCallBack()");
                return false;
            }
        }

        /// <summary>
        /// Adds an Internet header to the message as an extended property in the InternetHeaders
        /// set. An empty value returns false without adding anything. Reading both Length
        /// properties makes a null name or value throw, and the catch turns that into false.
        /// </summary>
        public bool SetXHeader(string strHeaderName, string strHeaderValue)
        {
            bool bResult = false;
            try
            {
                int iHeaderNameLength = strHeaderName.Length;
                if (0 != strHeaderValue.Length)
                {
                    ExtendedPropertyDefinition extDef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, strHeaderName, MapiPropertyType.String);
                    // The header goes out with the message when it is sent; a message being
                    // composed has no Id, so it cannot be updated on the server first.
                    m_message.SetExtendedProperty(extDef, strHeaderValue);
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }

            }
            catch (System.Exception ex)
            {
                utilDebug.LogOpFail("Exception in Notification::SetXHeader(), Exception: " + ex.Message);
                bResult = false;
            }

            return bResult;
        }


        /// <summary>
        /// One slot of the URL cache. It is a value type, but GetEWSPosition assigns its fields
        /// through the array element, so those assignments change the stored slot directly.
        /// </summary>
        private struct stEWSInfo
        {
            public stEWSInfo(string strEWSURL, bool bValid)
            {
                m_strEWSURL = strEWSURL;
                m_bValid = bValid;
            }

            public string m_strEWSURL;
            public bool m_bValid;
        }
    }
}
