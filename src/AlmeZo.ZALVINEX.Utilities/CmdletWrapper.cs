/*
 * Hosts Exchange management cmdlets in PowerShell runspaces shared across the process and turns
 * their output into strings, lists and dictionaries. Init opens either a local runspace loaded
 * with an Exchange snap-in or a remote WS-Management runspace to the machine's own PowerShell
 * endpoint. A registry flag, read once, chooses between them. Each runspace is reference counted,
 * so Uninit closes it only when its count drops to zero. Cmdlet strings run through the local
 * RunspaceInvoke, while PowerShell objects run on the remote runspace, which is rebuilt if it is
 * no longer open. One static lock serializes initialization, teardown and every invocation.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Data;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;


namespace AlmeZo.ZALVINEX.Utilities
{
    #region ICmdletWrapper
    //
    // Description: Exchange wrapper interface
    //--
    [Guid("00b6f2d5-8f03-3cd5-8835-23386fb8a25f")]
    public interface ICmdletWrapper
    {
        /// <summary>
        /// Returns true when the selected runspace is usable. Each call should be paired with one
        /// Uninit that passes the same flag, because both use it together with the registry setting
        /// to pick the local or remote counter.
        /// </summary>
        bool Init(bool bForceLocalCall = false);
        void Uninit(bool bForeceLocalCall = false);
    }
    #endregion

    #region CmdletWrapper
    //
    // Description: Exchange cmdlet wrapper implementation
    //--
    [Guid("f3653982-6d77-3247-8f50-178207a38930")]
    public class CmdletWrapper : ICmdletWrapper
    {
        /// <summary>
        /// Set only on the local path of Init from the Exchange setup registry keys. A v15 or v14
        /// setup key both yield MSFT_EXCH_2010; with neither present it is MSFT_EXCH_2007.
        /// </summary>
        public enum eExchVersion
        {
            MSFT_EXCH_2007 = 0,
            MSFT_EXCH_2010 = 1
        };
        private const string zalvinexRegCV = "SOFTWARE\\AlmeZo\\ScanMail for Exchange\\CurrentVersion";
        /// <summary>
        /// Reference counts for the remote and local runspaces. The first successful open sets 1,
        /// later Init calls add one, and Uninit subtracts one and closes at zero or below. Being
        /// static, they are shared by every instance.
        /// </summary>
        private static int m_iRemoteInitSuccessful = 0;
        private static int m_iLocalInitSuccessful = 0;
        private static Runspace m_RemoteRunspace = null;
        private static Runspace m_LocalRunspace = null;
        /// <summary>
        /// Guards the registry read, both counters, runspace creation and disposal, and every
        /// Invoke. Cmdlet calls from different threads therefore run one at a time.
        /// </summary>
        private static object m_lockInitialize = new object();
        private const string zalvinexRegHomeDir = "HomeDir";

        public static eExchVersion m_iExchVersion = eExchVersion.MSFT_EXCH_2007;
        /// <summary>
        /// Stays true unless the registry value read in Init is exactly "0". When false, calls made
        /// without bForceLocalCall go to the remote runspace.
        /// </summary>
        public static bool m_bConfigureLocalCall = true;
        /// <summary>
        /// Makes the registry flag be read only once per process. Later changes to the value are
        /// not picked up until restart.
        /// </summary>
        private static bool m_RegistryRead = false;
        private const string zalvinexRegLocalCall = "EWSLocalCall";
        private static string zalvinexRegIdleTimeout = "WSMIdleTimeout";
        private static string zalvinexRegOpenTimeout = "WSMOpenTimeout";
        private static string zalvinexRegOperationTimeout = "WSMOperationTimeout";
        private static string zalvinexRegAuthenticationMechanism = "WSMAuthenticationMechanism";
        /// <summary>
        /// Runs under the shared lock. It first loads the local-call setting, then opens or reuses
        /// one of the two runspaces and reports whether that runspace's counter is positive. A
        /// failed open is logged and leaves the counter at zero or below, so the result is false.
        /// </summary>
        public bool Init(bool bForceLocalCall = false)
        {
            try
            {
                lock (m_lockInitialize)
                {
                    if (m_RegistryRead == false)
                    {
                        RegistryKey hKeyZalvinex = Registry.LocalMachine.OpenSubKey(zalvinexRegCV);
                        if (null != hKeyZalvinex)
                        {
                            // The value is read twice, once to test for presence and once to
                            // convert it. A missing value or an empty string leaves
                            // m_bConfigureLocalCall unchanged.
                            if (null != hKeyZalvinex.GetValue(zalvinexRegLocalCall))
                            {
                                string strLocalCall = hKeyZalvinex.GetValue(zalvinexRegLocalCall).ToString();
                                if (!string.IsNullOrEmpty(strLocalCall))
                                {
                                    // Only the exact text "0" switches to remote calls; "1",
                                    // "false" or any other value keeps the local path.
                                    if (strLocalCall.Equals("0"))
                                    {
                                        m_bConfigureLocalCall = false;
                                        utilDebug.LogMsg("CmdletWrapperInit m_bConfigureLocalCall is false",
                                                     "CmdletWrapper::Init()");
                                    }
                                }
                            }
                            hKeyZalvinex.Close();
                        }
                        m_RegistryRead = true;
                    }
                    // bForceLocalCall overrides the registry setting for this call only and does
                    // not change m_bConfigureLocalCall.
                    if ((bForceLocalCall == true) || (m_bConfigureLocalCall == true))
                    {
                        // Counter at zero or below means nothing is open yet, or an earlier open
                        // failed, so the runspace is built again.
                        if (m_iLocalInitSuccessful <= 0)
                        {
                            try
                            {
                                RunspaceConfiguration rc = RunspaceConfiguration.Create();
                                PSSnapInException snapinException = null;
                                bool bExchange2010 = false;
                                RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine;
                                // The newer setup key is checked first. If either key exists, the
                                // E2010 snap-in is loaded below.
                                RegistryKey setupKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\setup");
                                if (setupKey != null)
                                {
                                    bExchange2010 = true;
                                    setupKey.Close();
                                }
                                if (bExchange2010 == false)
                                {
                                    setupKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v14\setup");
                                    if (setupKey != null)
                                    {
                                        bExchange2010 = true;
                                        setupKey.Close();
                                    }
                                }
                                if (bExchange2010)
                                    m_iExchVersion = eExchVersion.MSFT_EXCH_2010;
                                else
                                    m_iExchVersion = eExchVersion.MSFT_EXCH_2007;
                                // snapinInfo and snapinException are not inspected afterwards.
                                // Success is decided only by whether creating and opening the
                                // runspace throws.
                                PSSnapInInfo snapinInfo = null;
                                if (m_iExchVersion == eExchVersion.MSFT_EXCH_2010)
                                    snapinInfo = rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapinException);
                                else
                                    snapinInfo = rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out snapinException);
                                m_LocalRunspace = RunspaceFactory.CreateRunspace(rc);
                                m_LocalRunspace.Open();
                                // The RunspaceInvoke wraps the local runspace and is what
                                // Invoke(string) uses. It exists only after a successful local
                                // open.
                                m_runspaceInvoke = new System.Management.Automation.RunspaceInvoke(m_LocalRunspace);
                                // Reached only when Open did not throw. A failure jumps to the
                                // catch with the counter unchanged.
                                m_iLocalInitSuccessful = 1;
                            }
                            catch (Exception ex)
                            {
                                utilDebug.LogException(ex, "CmdletWrapper::Init()");
                            }
                        }
                        else
                        {
                            // Already open: count one more user. For example, three Init calls
                            // give 3, and two Uninit calls leave 1 with the runspace still open.
                            m_iLocalInitSuccessful++;
                        }
                        return (m_iLocalInitSuccessful > 0);
                    }
                    else
                    {
                        if (m_iRemoteInitSuccessful <= 0)
                        {
                            try
                            {
                                // The connection settings come from GetConnection. An exception
                                // there, for example from a registry value of the wrong type, is
                                // caught and logged below.
                                WSManConnectionInfo connectionInfo = GetConnection();

                                m_RemoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                                m_RemoteRunspace.Open();
                                m_iRemoteInitSuccessful = 1;
                            }
                            catch (Exception ex)
                            {
                                utilDebug.LogException(ex, "CmdletWrapper::Init()");
                            }
                        }
                        else
                        {
                            // Same reference counting as the local branch, applied to the remote
                            // runspace.
                            m_iRemoteInitSuccessful++;
                        }
                        return (m_iRemoteInitSuccessful > 0);
                    }
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Chooses local or remote by the same test as Init, so a mismatched flag would decrement
        /// the other counter. At zero or below it releases the runspace and pins the counter at 0,
        /// so an extra Uninit cannot leave a negative count.
        /// </summary>
        public void Uninit(bool bForceLocalCall = false)
        {
            try
            {
                lock (m_lockInitialize)
                {
                    if (m_bConfigureLocalCall || bForceLocalCall)
                    {
                        m_iLocalInitSuccessful--;
                        if (m_iLocalInitSuccessful <= 0)
                        {
                            // Release wrapper local call if count is 0
                            try
                            {
                                if (m_LocalRunspace != null)
                                {
                                    // The RunspaceInvoke is disposed before its runspace is
                                    // closed. Both references are kept, so the next Init recreates
                                    // them.
                                    m_runspaceInvoke.Dispose();
                                    m_LocalRunspace.Close();
                                }
                                // Inside the try, so if disposal throws, the counter stays at its
                                // decremented value and the next Init still sees it at or below
                                // zero and reopens.
                                m_iLocalInitSuccessful = 0;
                            }
                            catch (Exception ex)
                            {
                                utilDebug.LogException(ex, "CmdletWrapper::Uninit() local runspace");
                            }
                        }
                    }
                    else
                    {
                        m_iRemoteInitSuccessful--;

                        if (m_iRemoteInitSuccessful <= 0)
                        {
                            // Release wrapper remote call if count is 0
                            try
                            {
                                if (m_RemoteRunspace != null)
                                {
                                    // Close is called without Dispose. Invoke(PowerShell) later
                                    // notices the closed state and disposes and replaces the
                                    // runspace.
                                    m_RemoteRunspace.Close();
                                }
                                m_iRemoteInitSuccessful = 0;
                            }
                            catch (Exception ex)
                            {
                                utilDebug.LogException(ex, "CmdletWrapper::Uninit() remote runspace");
                            }
                        }
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Set only by the local branch of Init, and disposed in Uninit.
        /// </summary>
        static System.Management.Automation.RunspaceInvoke m_runspaceInvoke = null;

        /// <summary>
        /// Runs a cmdlet string on the local runspace under the shared lock and returns its output
        /// objects. Init must have succeeded on the local path first.
        /// </summary>
        internal static ICollection<PSObject> Invoke(string strCmdlet)
        {
            try
            {
                lock (m_lockInitialize)
                {
                    return m_runspaceInvoke.Invoke(strCmdlet);
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Runs the cmdlet once, then for each requested property name joins that property's
        /// non-empty values from every result, each followed by ";". The joined text is appended to
        /// any existing dictionary entry. For example, with "A" already mapped to "p;" and results
        /// having A = "x", "", "y", the entry becomes "p;x;y;". Returns false, with partial updates
        /// kept, if anything throws.
        /// </summary>
        internal static bool GetAllObjectsValuesWithMailboxNames(string strCmdlet, ref List<string> strNames, ref Dictionary<string, string> dictNameValue)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(strCmdlet);

                string strValues = "";
                foreach (string strName in strNames)
                {
                    strValues = "";
                    foreach (PSObject result in psOutput)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        // Skips results that lack the property, hold null, or whose text is empty,
                        // so no empty ";" segments are added.
                        if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                        {
                            strValues += sGroupName.Value;
                            strValues += ";"; // for CombinePath function
                        }
                    }
                    // Appending, rather than replacing, lets several calls accumulate into one
                    // entry. GetAllObjectsValuesWithNames is the variant that overwrites.
                    bool bExist = dictNameValue.ContainsKey(strName);
                    if(bExist)
                    {
                        dictNameValue[strName] = dictNameValue[strName] + strValues;
                    }
                    else
                    {
                        dictNameValue[strName] = strValues;
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }
        /// <summary>
        /// Adds each distinct non-empty value of one property from the cmdlet output to strNames,
        /// keeping entries already there. The duplicate test is an ordinal, case-sensitive
        /// List.Contains, so "Sales" and "sales" are both kept.
        /// </summary>
        internal static bool GetAllDistributionGroupNames(string strCmdlet, string Properties, ref List<string> strNames)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(strCmdlet);

                foreach (PSObject result in psOutput)
                {
                    PSPropertyInfo sGroupName = result.Properties[Properties];

                    if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                    {
                        if (!strNames.Contains(sGroupName.Value.ToString()))
                            strNames.Add(sGroupName.Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }
        /// <summary>
        /// Same as the string overload, but the PowerShell object runs on the remote runspace
        /// through Invoke(PowerShell).
        /// </summary>
        internal static bool GetAllDistributionGroupNames(PowerShell psCmdlet, string Properties, ref List<string> strNames)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(psCmdlet);

                foreach (PSObject result in psOutput)
                {
                    PSPropertyInfo sGroupName = result.Properties[Properties];

                    if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                    {
                        if (!strNames.Contains(sGroupName.Value.ToString()))
                            strNames.Add(sGroupName.Value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }

        /// <summary>
        /// Like GetAllObjectsValuesWithMailboxNames, but each name's entry is replaced by the
        /// values from this call alone. A name with no matching values is set to an empty string.
        /// </summary>
        internal static bool GetAllObjectsValuesWithNames(string strCmdlet, ref List<string> strNames, ref Dictionary<string, string> dictNameValue)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(strCmdlet);

                string strValues = "";
                foreach (string strName in strNames)
                {
                    strValues = "";
                    foreach (PSObject result in psOutput)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                        {
                            strValues += sGroupName.Value;
                            strValues += ";"; // for CombinePath function
                        }
                    }
                    dictNameValue[strName] = strValues;
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }

        /// <summary>
        /// Concatenates one property from every result with ";" after each. Unlike the methods
        /// above, a property that exists but is null or empty still adds a lone ";". For example,
        /// values "a", null, "b" give "a;;b;". On an exception it returns whatever was built so
        /// far.
        /// </summary>
        internal static string GetAllObjectsName(string strCmdlet, string strName)
        {
            string psResult = "";
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(strCmdlet);

                foreach (PSObject result in psOutput)
                {
                    PSPropertyInfo sGroupName = result.Properties[strName];

                    if (sGroupName != null)
                    {
                        psResult += sGroupName.Value;
                         psResult += ";"; // for CombinePath function
                    }

                }
	}
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return psResult;

        }

        /// <summary>
        /// Collects the property from at most count results, counting only objects that have it, so
        /// objects without the property do not use up the limit. With count 2 and values "a", "b",
        /// "c" the result is "a;b;". A count of zero or less returns "".
        /// </summary>
        internal static string GetPartOfObjectsName(string strCmdlet, string strName, int count)
        {
            string psResult = "";
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(strCmdlet);

                int nCount = 0;
                foreach (PSObject result in psOutput)
                {
                    if (nCount < count)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        if (sGroupName != null)
                        {
                            psResult += sGroupName.Value;
                            psResult += ";"; // for CombinePath function
                            nCount++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return psResult;

        }
        /// <summary>
        /// Builds the WS-Management connection to the local machine's PowerShell endpoint with the
        /// Exchange configuration URI and no explicit credentials. Timeouts and authentication come
        /// from optional registry values, with 43200000 ms defaults when the key is absent.
        /// Certificate CA, name and revocation checks are turned off for this connection.
        /// </summary>
        private static WSManConnectionInfo GetConnection()
        {
            string localHost = System.Environment.MachineName;
            PSCredential creds = null;
            // Targets this machine by its NetBIOS name over plain HTTP.
            string shellUri = "http://" + localHost + "/PowerShell";
            WSManConnectionInfo connection = new WSManConnectionInfo(new Uri(shellUri),
                @"http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                creds);
            connection.SkipCACheck = true;
            connection.SkipCNCheck = true;
            connection.SkipRevocationCheck = true;
            RegistryKey hKeyZalvinex = Registry.LocalMachine.OpenSubKey(zalvinexRegCV);
            if (null != hKeyZalvinex)
            {
                // 43200000 ms is 12 hours. A stored idle timeout outside 60000 to 43200000 ms
                // falls back to the default rather than being clamped, so 30000 becomes 43200000,
                // not 60000.
                int iIdleTimeout = 43200000;
                if (null != hKeyZalvinex.GetValue(zalvinexRegIdleTimeout))
                {
                    // The cast requires a DWORD registry value; a string value throws here, and
                    // the exception reaches the caller of GetConnection.
                    iIdleTimeout = (int)hKeyZalvinex.GetValue(zalvinexRegIdleTimeout);
                    if (iIdleTimeout < 60000 || iIdleTimeout > 43200000)
                    {
                        iIdleTimeout = 43200000;
                    }
                }
                connection.IdleTimeout = iIdleTimeout;
                utilDebug.LogMsg("WSManConnectionInfo IdleTimeout is [" + iIdleTimeout.ToString() + "] ms", "utilCmdletWrapper.cs");

                int iOpenTimeout = 43200000;
                if (null != hKeyZalvinex.GetValue(zalvinexRegOpenTimeout))
                {
                    // Unlike the idle timeout, the open and operation timeouts are used as stored,
                    // with no range check.
                    iOpenTimeout = (int)hKeyZalvinex.GetValue(zalvinexRegOpenTimeout);
                }
                connection.OpenTimeout = iOpenTimeout;
                utilDebug.LogMsg("WSManConnectionInfo OpenTimeout is [" + iOpenTimeout.ToString() + "] ms", "utilCmdletWrapper.cs");

                int iOperationTimeout = 43200000;
                if (null != hKeyZalvinex.GetValue(zalvinexRegOperationTimeout))
                {
                    iOperationTimeout = (int)hKeyZalvinex.GetValue(zalvinexRegOperationTimeout);
                }
                connection.OperationTimeout = iOperationTimeout;
                utilDebug.LogMsg("WSManConnectionInfo OperaTiontimeout is [" + iOperationTimeout.ToString() + "] ms", "utilCmdletWrapper.cs");

                // Defaults to Kerberos. Convert.ToBoolean turns a DWORD 0 or the text "False" into
                // false, which selects Basic, and any nonzero number into Kerberos.
                bool bAuthenticationMechanism = true;
                if (null != hKeyZalvinex.GetValue(zalvinexRegAuthenticationMechanism))
                {
                    bAuthenticationMechanism = Convert.ToBoolean(hKeyZalvinex.GetValue(zalvinexRegAuthenticationMechanism));
                }
                if (bAuthenticationMechanism)
                    connection.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                else
                    connection.AuthenticationMechanism = AuthenticationMechanism.Basic;
                utilDebug.LogMsg("WSManConnectionInfo AuthenticationMechanism is [" + bAuthenticationMechanism.ToString() + "]", "utilCmdletWrapper.cs");
                hKeyZalvinex.Close();
	}
            else
            {
                // With no settings key present, every timeout is 12 hours and Kerberos is used.
                connection.IdleTimeout = 43200000;
                connection.OpenTimeout = 43200000;
                connection.OperationTimeout = 43200000;
                connection.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
            }

            return connection;
        }

        /// <summary>
        /// Runs a PowerShell object on the shared remote runspace under the lock. If the runspace
        /// is no longer Opened, for example after Uninit closed it or the connection dropped, it is
        /// disposed and rebuilt from fresh connection settings before use. The remote counter is
        /// left untouched.
        /// </summary>
        internal static ICollection<PSObject> Invoke(PowerShell psCmdlet)
        {
            try
            {
                lock (m_lockInitialize)
                {
                    if (m_RemoteRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
                    {
                        utilDebug.LogMsg("Runspace closed, need to recreate it", "utilCmdletWrapper.cs");

                        WSManConnectionInfo connectionInfo = GetConnection();

                        // The old runspace is disposed before the field is replaced, so only one
                        // remote runspace is held at a time.
                        m_RemoteRunspace.Dispose();
                        m_RemoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                        m_RemoteRunspace.Open();
                    }
                    // Assigning the runspace on every call ties each PowerShell object to the
                    // current runspace, even one rebuilt just above.
                    psCmdlet.Runspace = m_RemoteRunspace;
                    return psCmdlet.Invoke();
                }
            }
            finally
            {

            }
        }

        /// <summary>
        /// Remote counterpart of the string overload: for each name it joins non-empty values with
        /// ";" and appends the result to any existing entry.
        /// </summary>
        internal static bool GetAllObjectsValuesWithMailboxNames(PowerShell psCmdlet, ref List<string> strNames, ref Dictionary<string, string> dictNameValue)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(psCmdlet);

                string strValues = "";
                foreach (string strName in strNames)
                {
                    strValues = "";
                    foreach (PSObject result in psOutput)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                        {
                            strValues += sGroupName.Value;
                            strValues += ";"; // for CombinePath function
                        }
                    }
                    bool bExist = dictNameValue.ContainsKey(strName);
                    if (bExist)
                    {
                        dictNameValue[strName] = dictNameValue[strName] + strValues;
                    }
                    else
                    {
                        dictNameValue[strName] = strValues;
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }

        /// <summary>
        /// Remote counterpart: each name's entry is overwritten with this call's joined values, or
        /// with "" when none match.
        /// </summary>
        internal static bool GetAllObjectsValuesWithNames(PowerShell psCmdlet, ref List<string> strNames, ref Dictionary<string, string> dictNameValue)
        {
            bool bResult = true;
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(psCmdlet);

                string strValues = "";
                foreach (string strName in strNames)
                {
                    strValues = "";
                    foreach (PSObject result in psOutput)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        if (sGroupName != null && sGroupName.Value != null && sGroupName.Value.ToString().Length > 0)
                        {
                            strValues += sGroupName.Value;
                            strValues += ";"; // for CombinePath function
                        }
                    }
                    dictNameValue[strName] = strValues;
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return bResult;
        }

        /// <summary>
        /// Remote counterpart: null or empty values still add a ";", and a partial string is
        /// returned if iteration throws.
        /// </summary>
        internal static string GetAllObjectsName(PowerShell psCmdlet, string strName)
        {
            string psResult = "";
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(psCmdlet);

                foreach (PSObject result in psOutput)
                {
                    PSPropertyInfo sGroupName = result.Properties[strName];

                    if (sGroupName != null)
                    {
                        psResult += sGroupName.Value;
                        psResult += ";"; // for CombinePath function
                    }

                }
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return psResult;

        }

        /// <summary>
        /// Remote counterpart: it stops after count objects that have the property, and a count of
        /// zero or less yields "".
        /// </summary>
        internal static string GetPartOfObjectsName(PowerShell psCmdlet, string strName, int count)
        {
            string psResult = "";
            try
            {
                // Initialize the PowerShell instance with the cmdlet specified 
                ICollection<PSObject> psOutput = Invoke(psCmdlet);

                int nCount = 0;
                foreach (PSObject result in psOutput)
                {
                    if (nCount < count)
                    {
                        PSPropertyInfo sGroupName = result.Properties[strName];

                        if (sGroupName != null)
                        {
                            psResult += sGroupName.Value;
                            psResult += ";"; // for CombinePath function
                            nCount++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "CmdletWrapper::GetAllObjectsName()");
            }
            return psResult;

        }
    }
    #endregion
}
