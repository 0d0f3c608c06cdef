/*
 * Builds PowerShell command lines for the CS management cmdlets and runs them through the static
 * CmdletWrapper.Invoke. It reads selected properties from the returned PSObjects to set up and
 * tear down a trusted application pool, application and endpoint, to register a server application
 * and to enable or disable users. The constructor initializes the wrapper and turns off
 * confirmation prompts. bInitWrapperSuccess records whether that worked, and several public
 * methods refuse to run without it. Many operations first find the local pool through
 * GetLocalServerPoolID, then check existing objects by substring match before creating or removing
 * anything. Command failures are logged and turned into a false, empty or null result.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlmeZo.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Net;
using System.Threading;

namespace AlmeZo.IMSecurity.Utilities
{
    /// <summary>
    /// Interface implemenation for ISetupAction
    /// </summary>
    [GuidAttribute("12C7A3FA-2D9A-45fc-A2D2-D5396EF7D1BD")]
    public class SetupActionImp : ISetupAction
    {
        /// <summary>
        /// Wraps values that are spliced into commands directly, such as the server application
        /// identity, URI and script path. QuoteArgument also uses it to detect values that already
        /// carry enclosing quotes.
        /// </summary>
        const string quotation = "\"";
        /// <summary>
        /// PowerShell boolean literals. They are appended without quotes so that -Enabled and
        /// -Critical receive booleans rather than strings.
        /// </summary>
        const string trueValue = "$true";
        const string falseValue = "$false";
        /// <summary>
        /// Passed as the -Uri of the server application created by RegisterSipAppToLync.
        /// </summary>
        const string imsecUrl = "http://www.almezo.com/IMSecurity";
        /// <summary>
        /// Length of the pause RegisterSipAppToLync takes after creating the server application; it
        /// is passed directly to Thread.Sleep.
        /// </summary>
        const int ninety_sec = 90000; // in ms
        /// <summary>
        /// Set only by the constructor. While it is false, GetLocalServerPoolID,
        /// Register4UcmaApplicationEndPoint, EnableUserSipAddressFor2010, GetCsPool and both server
        /// application methods return an empty or false result without running a command. The
        /// finalizer also uses it to decide whether to call Uninit.
        /// </summary>
        bool bInitWrapperSuccess = false;
        /// <summary>
        /// This instance is used only for Init and Uninit; the commands themselves run through the
        /// static CmdletWrapper.Invoke.
        /// </summary>
        CmdletWrapper wrapper;

        /// <summary>
        /// constructor
        /// </summary>
        public SetupActionImp()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::SetupActionImp()");
            bInitWrapperSuccess = false;
            try
            {
                // An exception from creating or initializing the wrapper is logged and swallowed,
                // so the object is still constructed. Callers learn of the failure only through
                // methods that check bInitWrapperSuccess.
                wrapper = new CmdletWrapper();
                bInitWrapperSuccess = wrapper.Init();

                if (bInitWrapperSuccess)
                {
                    // Setting $ConfirmPreference to None turns off the automatic confirmation
                    // prompts of high-impact cmdlets, such as the Remove commands run later. This
                    // runs only after Init succeeded.
                    utilDebug.LogMsg("Init cmdlet wrapper ok; set $ConfirmPreference to None");

                    // set global comfirm to none
                    CmdletWrapper.Invoke("$ConfirmPreference = \"None\"");
                }
                else
                {
                    utilDebug.LogOpFail("Init cmdlet wrapper fail");
                }
            }
            catch (System.Exception e)
            {
                utilDebug.LogException(e);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::SetupActionImp()");
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~SetupActionImp()
        {
            // Runs on the finalizer thread during garbage collection. Uninit is skipped when Init
            // failed or the constructor threw, so a wrapper that never initialized is not torn
            // down.
            if (bInitWrapperSuccess)
            {
                wrapper.Uninit();
            }
        }

        /// <summary>
        /// Escape a value so that it stays literal inside a double-quoted shell string
        /// </summary>
        /// <param name="value">the value</param>
        /// <returns>the escaped value</returns>
        private static string EscapeForDoubleQuotes(string value)
        {
            // Null and empty input come back unchanged. QuoteArgument always passes a non-null
            // string here.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backticks are doubled first so that the backticks added by the later replacements
            // are not doubled again. The typographic quotes U+201C, U+201D and U+201E are escaped
            // too, since PowerShell treats them as double quotes. Example: a$b"c becomes a`$b`"c.
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$")
                .Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        /// <summary>
        /// Wrap a value as a literal double-quoted shell argument; a value already enclosed in quotes keeps its content
        /// </summary>
        /// <param name="value">the value</param>
        /// <returns>the quoted argument</returns>
        private static string QuoteArgument(string value)
        {
            // Null is treated as an empty string, which yields the argument "".
            string inner = value ?? string.Empty;
            // One enclosing pair of quotes is removed so that pre-quoted values, like the default
            // display name in Register4UcmaApplicationEndPoint, are not quoted twice. The length
            // check keeps a lone quote character from being stripped. Example: "IM Security
            // Administrator" gives inner text IM Security Administrator, and a"b becomes "a`"b".
            if (inner.Length >= 2 && inner.StartsWith(quotation) && inner.EndsWith(quotation))
            {
                inner = inner.Substring(1, inner.Length - 2);
            }
            return quotation + EscapeForDoubleQuotes(inner) + quotation;
        }

        #region public methods for CS POOL
        /// <summary>
        /// Invoke Cs pool regist Command 
        /// </summary>
        /// <param name="cmd">is the command</param>
        /// <returns>true if the command is succeed</returns>
        public bool InvokeCsCommand(string cmd)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::InvokeCsCommand()");
            // Success means only that Invoke did not throw. Output objects are discarded, and the
            // command text runs exactly as given, with no quoting.
            bool it_worked = false;
            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                CmdletWrapper.Invoke(cmd);
                it_worked = true;
                utilDebug.LogMsg("Executing command: success");
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::InvokeCsCommand()");
            return it_worked;
        }

        /// <summary>
        /// get the Cs Command Output
        /// </summary>
        /// <param name="cmd">is the command</param>
        /// <param name="keykord">the keykord of the output</param>
        /// <returns>the output of the cs cmd service </returns>
        public string[] GetCsCmdOutput(string cmd, string keykord)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::GetCsCmdOutput()");
            // Stays null when Invoke or a member lookup throws. Callers rely on this to tell a
            // failed listing from one with no objects, which yields an empty array.
            string[] strDatas = null;
            int iSize = 0;
            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                ICollection<PSObject> objs = CmdletWrapper.Invoke(cmd);
                utilDebug.LogMsg("Executing command: success");
                iSize = objs.Count;
                utilDebug.LogMsg("The number of the output " + iSize.ToString());
                // One slot per returned object, filled in enumeration order.
                strDatas = new string[iSize];
                int i = 0;
                foreach (PSObject element in objs)
                {
                    // A missing member throws here. The catch below then returns null, as it does
                    // when Invoke itself throws.
                    strDatas[i++] = element.Members[keykord].Value.ToString();
                }
                // Values are logged only after the whole array is filled, so nothing is logged
                // when a member lookup throws part way.
                i = 0;
                while (i < iSize)
                {
                    utilDebug.LogMsg(cmd + " " + i.ToString() + " " + strDatas[i]);
                    i++;
                }
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
                strDatas = null;
            }
            utilDebug.LogFuncCallOut("SetupActionImp::GetCsCmdOutput()");
            return strDatas;
        }

        /// <summary>
        /// Get the sip address of CS endpoint
        /// </summary>
        /// <param name="strSipAddress">get the sip address of CS endpoint</param>
        /// <returns>true if the command is succeeded</returns>
        public bool GetEndPointSipAddr(out string strSipAddress)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::GetEndPointSipAddr()");
            bool it_worked = false;
            // Left empty when no endpoint matches or the listing fails.
            strSipAddress = "";
            int iSize = 0;
            string cmd = "Get-CsTrustedApplicationEndpoint";
            // Looked up before the try. GetLocalServerPoolID logs its own failures and returns an
            // empty string, which a non-empty RegistrarPool can never equal, so nothing matches in
            // that case.
            string localPool = GetLocalServerPoolID();
            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                ICollection<PSObject> objs = CmdletWrapper.Invoke(cmd);
                utilDebug.LogMsg("Executing command: success");
                iSize = objs.Count;
                utilDebug.LogMsg("The number of the output " + iSize.ToString());     
                PSPropertyInfo pspiRegistrarPool;
                PSPropertyInfo pspiDisplayName;
                foreach (PSObject element in objs)
                {
                    // The code treats a null lookup as a missing property. A member that exists
                    // but is not a property makes the cast throw, which ends the search in the
                    // catch below with a false result.
                    pspiRegistrarPool = (PSPropertyInfo)element.Members["RegistrarPool"];
                    pspiDisplayName = (PSPropertyInfo)element.Members["DisplayName"];
                    if (pspiRegistrarPool != null && pspiDisplayName != null)
                    {
                        string regPool = "";
                        string dispName = "";
                        if (pspiRegistrarPool.Value != null)
                        {
                            regPool = pspiRegistrarPool.Value.ToString();
                        }
                        if (pspiDisplayName.Value != null)
                        {
                            dispName = pspiDisplayName.Value.ToString();
                        }
                        // Entries with an empty pool or display name are logged and skipped.
                        if (!string.IsNullOrEmpty(regPool) && !string.IsNullOrEmpty(dispName))
                        {
                            utilDebug.LogMsg("The EndPoint DisplayName is " + dispName);
                            // The first endpoint wins whose registrar pool equals the local pool
                            // ID exactly (case-sensitive) and whose display name contains IM
                            // Security. The default display name IM Security Administrator
                            // matches; a custom display name without that text is never found
                            // here, nor by the callers that rely on this lookup.
                            if (regPool.Equals(localPool) && dispName.Contains("IM Security"))
                            {
                                // SipAddress is read without a null check. A missing member
                                // throws, and the method returns false because it_worked is set
                                // only afterwards.
                                strSipAddress = element.Members["SipAddress"].Value.ToString();
                                it_worked = true;
                                break;
                            }
                        }
                        else
                        {
                            utilDebug.LogOpFail("RegistrarPool or DisplayName value is null");
                        }
                    }
                    else
                    {
                        if (pspiRegistrarPool == null)
                        {
                            utilDebug.LogOpFail("RegistrarPool property is null");
                        }
                        if (pspiDisplayName == null)
                        {
                            utilDebug.LogOpFail("DisplayName property is null");
                        }
                    }
                }                
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::GetEndPointSipAddr()");
            return it_worked;        
        }

        /// <summary>
        /// Register a new CS pool
        /// </summary>
        /// <param name="strPoolId">pool id</param>
        /// <returns>true if the command is succeeded</returns>
        public bool NewTrustApplicationPool(string strPoolId)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::NewTrustApplicationPool()");
            bool it_worked = false;
            string cmd1 = "New-CsTrustedApplicationPool";
            // Both -Identity and -Registrar get the same pool ID, so the new pool's registrar is
            // the pool ID itself. The option names start with an en dash, which PowerShell accepts
            // as a parameter prefix just like a hyphen.
            string[] option = { "–Identity", "–Registrar" };
            string[] values = { strPoolId, strPoolId };

            for (int i = 0; i < option.Length; i++)
            {
                // Example: pool ID pool1.example.com gives New-CsTrustedApplicationPool –Identity
                // "pool1.example.com" –Registrar "pool1.example.com".
                cmd1 = cmd1 + " " + option[i] + " " + QuoteArgument(values[i]);
            }

            // Do not create new pool is there is already one.
            // Then we do not need to check if the new pool is the same as exsiting pool
            // Because it is not possible to create 2 pools with the same pool ID.
            int i1 = 0;
            // Existing pools are listed first. A failed listing returns false without trying to
            // create anything.
            string[] result = GetCsCmdOutput("Get-CsTrustedApplicationPool", "PoolFqdn");
            if (result == null)
            {
                utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplicationPool()");
                return false;
            }

            for (i1 = 0; i1 < result.Length; i1++)
            {
                // This is a substring match, so any existing FQDN that contains the ID counts as
                // present. The method then returns true without running the command.
                if (result[i1].Contains(strPoolId))
                {
                    utilDebug.LogMsg("There is a TrustApplication pool named: " + result[i1]);
                    utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplicationPool()");
                    return true;
                }
            }

            try
            {
                utilDebug.LogMsg("Executing command: " + cmd1);
                CmdletWrapper.Invoke(cmd1);
                utilDebug.LogMsg("Executing command: success");
                it_worked = true;
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplicationPool()");
            return it_worked;
        }

        /// <summary>
        /// Register the UCMA application for IM Security
        /// </summary>
        /// <param name="ApplicationIdDef">application id</param>
        /// <param name="strPoolId">pool id</param>
        /// <param name="PortDef">port</param>
        /// <returns>true if the command is succeeded</returns>
        public bool NewTrustApplication(string ApplicationIdDef, string strPoolId, string PortDef)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::NewTrustApplication()");
            bool it_worked = false;
            string cmd = "New-CsTrustedApplication";
            string[] option = { "–ApplicationId", "–TrustedApplicationPoolFqdn", "-Port" };
            // Example with the defaults from Register4UcmaApplicationEndPoint:
            // New-CsTrustedApplication –ApplicationId "im_security" –TrustedApplicationPoolFqdn
            // "pool1.example.com" -Port "15001".
            string[] values = { ApplicationIdDef, strPoolId, PortDef };

            for (int i = 0; i < option.Length; i++)
            {
                cmd = cmd + " " + option[i] + " " + QuoteArgument(values[i]);
            }

            int i1 = 0;
            // A failed listing returns false before any command runs.
            string[] result = GetCsCmdOutput("Get-CsTrustedApplication", "Identity");
            if (result == null)
            {
                utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplication()");
                return false;
            }
      
            for ( i1 = 0; i1 < result.Length; i1++)
            {
                // An application counts as already present when its Identity contains both the
                // pool ID and the application ID, again by substring. In that case true is
                // returned and neither the topology command nor the replication command runs.
                if (result[i1].Contains(strPoolId) && result[i1].Contains(ApplicationIdDef))
                {
                    utilDebug.LogMsg("There are is a TrustApplication ID named: " + result[i1]);
                    utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplication()");
                    return true;
                }
            }

            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                CmdletWrapper.Invoke(cmd);
                utilDebug.LogMsg("Executing command: success");

                // Call the two cmds to prevent the fail: the application is not in the applicaiton list of HTTPLCSWeb.
                InvokeCsCommand("Enable-CsTopology");
                InvokeCsCommand("Invoke-CSManagementStoreReplication");
                // Set to true once New-CsTrustedApplication has run. The results of the two
                // follow-up commands are not read, so their failures do not change the outcome.
                it_worked = true;
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplication()");
            return it_worked;
        }

        /// <summary>
        /// create a new CS end point.
        /// </summary>
        /// <param name="strPoolId">the pool id</param>
        /// <param name="ApplicationIdDef">application id for IM Security</param>
        /// <param name="DisPlayNameDef">the display name for CS end point</param>
        /// <param name="strSipAddress">the sip address of the CS end point</param>
        /// <returns>true if the command is succeeded</returns>
        public bool NewTrustApplicationEndPoint(string strPoolId, string ApplicationIdDef, string DisPlayNameDef, string strSipAddress)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::NewTrustApplicationEndPoint()");
            bool it_worked = false;
            string strDisPlayName = string.Empty;
            // The out value is the SIP address of an existing IM Security endpoint on the local
            // pool, not a display name. When such an endpoint exists, true is returned without
            // creating anything or reading the other arguments.
            it_worked = GetEndPointSipAddr(out strDisPlayName);
            if (it_worked)
            {
                //only add one endpoint in the CS pool for IM Security  
                utilDebug.LogMsg("There is a TrustApplicationEndPoint: " + strDisPlayName);
                utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplicationEndPoint()");
                return true;
            }
            bool bResult = false;
            string cmd = "New-CsTrustedApplicationEndpoint";
            string[] option = { "-TrustedApplicationPoolFqdn", "–ApplicationId", "-DisPlayName" };
            string[] values = { strPoolId, ApplicationIdDef, DisPlayNameDef };
            string strSipUri = "";
            for (int i = 0; i < option.Length; i++)
            {
                cmd = cmd + " " + option[i] + " " + QuoteArgument(values[i]);
            }
            // Without a SIP address argument, the endpoint is created with no -SipAddress option.
            if (!string.IsNullOrEmpty(strSipAddress))
            {
                string[] strDomains = GetCsCmdOutput("Get-CsSipDomain", "Identity");
                // When the domain listing fails or returns nothing, the command still runs, just
                // without -SipAddress.
                if (strDomains != null && strDomains.Length > 0)
                {
                    strSipUri = "sip:" + strSipAddress + "@" + strDomains[0];
                    utilDebug.LogMsg("The sip address for TrustApplicationEndPoint: " + strSipUri);
                    cmd = cmd + " -SipAddress " + QuoteArgument(strSipUri);
                }
            }

            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                CmdletWrapper.Invoke(cmd);
                utilDebug.LogMsg("Executing command: success");
                bResult = true;
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::NewTrustApplicationEndPoint()");
            return bResult;
        }

        /// <summary>
        /// Register UCMA application to LYNC
        /// </summary>
        /// <param name="ApplicationId">the application id is default as im_security</param>
        /// <param name="Port">the default port is 15001</param>
        /// <param name="DisPlayName">the default value is IM Security Administrator</param>
        /// <param name="strSipAddress">the sip address of the CS end point</param>
        /// <returns>true if the command is succeeded</returns>
        public bool Register4UcmaApplicationEndPoint(string ApplicationId, string Port, string DisPlayName, string strSipAddress)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::Register4UcmaApplicationEndPoint()");
            bool it_worked = false;
            string strCsPool = string.Empty;
            string ApplicationIdDef = "im_security";
            string PortDef = "15001";
            // Defaults apply when the matching argument is null or empty. The display name default
            // already carries quotes, which QuoteArgument strips before quoting again.
            string DisPlayNameDef = "\"IM Security Administrator\"";

            // Returns false before any lookup when the constructor could not initialize the
            // wrapper; this early exit also skips the closing LogFuncCallOut.
            if (!bInitWrapperSuccess) 
            {
                utilDebug.LogOpFail("CmdletWrapper isn't initialized.");
                return false;
            }

            try
            {
                strCsPool = GetLocalServerPoolID();
            }
            catch (Exception e)
            {
                utilDebug.LogException(e);
                return false;
            }

            if (!string.IsNullOrEmpty(ApplicationId))
            {
                ApplicationIdDef = ApplicationId;
            }
            if (!string.IsNullOrEmpty(Port))
            {
                PortDef = Port;
            }
            if (!string.IsNullOrEmpty(DisPlayName))
            {
                DisPlayNameDef = DisPlayName;
            }
            utilDebug.LogMsg("configuration for ucma ApplicationId:" + ApplicationIdDef + " Port:" + PortDef + " DisPlayName:" + DisPlayNameDef);
            try {
                // An empty pool ID means this machine is in no pool or the lookup failed. Nothing
                // is created then, and false is returned.
                if (!string.IsNullOrEmpty(strCsPool))
                {
                    // The steps run in this order because each one creates what the next command
                    // names: first the pool used by the application, then the application ID and
                    // pool used by the endpoint. it_worked is overwritten at each step, so a
                    // failed step does not stop the later ones, and only the final lookup decides
                    // the result.
                    it_worked = NewTrustApplicationPool(strCsPool);
                    it_worked = NewTrustApplication(ApplicationIdDef, strCsPool, PortDef);
                    it_worked = NewTrustApplicationEndPoint(strCsPool, ApplicationIdDef, DisPlayNameDef, strSipAddress);
                    // The final lookup confirms that an IM Security endpoint exists on the local
                    // pool. Its SIP address is written into the by-value parameter, so it reaches
                    // the log below but not the caller.
                    it_worked = GetEndPointSipAddr(out strSipAddress);
                    utilDebug.LogMsg("the sip address of the endpoint is: " + strSipAddress);
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e);
                it_worked = false;
            }
            utilDebug.LogFuncCallOut("SetupActionImp::Register4UcmaApplicationEndPoint()");
            return it_worked;
        }

        /// <summary>
        /// execute the cmd for Remove
        /// </summary>
        /// <param name="cmd">is the original command</param>
        /// <param name="values">the values should be removed</param>
        /// <param name="ExtraString">the extra paramaters for remove</param>
        /// <returns>true if the command is succeeded</returns>
        public bool ExcuteRemoveCmd(string cmd, string values, string ExtraString)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::ExcuteRemoveCmd()");
            bool it_worked = false;
            string option = "-Identity";
            // cmd and ExtraString are appended as given after the quoted identity, so an empty
            // ExtraString leaves a trailing space. Example: Remove-CsTrustedApplicationPool with
            // pool1.example.com and -Force gives Remove-CsTrustedApplicationPool -Identity
            // "pool1.example.com" -Force.
            cmd = cmd + " " + option + " " + QuoteArgument(values) + " " + ExtraString;
            try
            {
                utilDebug.LogMsg("Executing command: " + cmd);
                CmdletWrapper.Invoke(cmd);
                utilDebug.LogMsg("Executing command: success");
                it_worked = true;
            }
            catch (System.Exception e)
            {
                utilDebug.LogOpFail("Executing command: failed");
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::ExcuteRemoveCmd()");
            return it_worked;
        }

        /// <summary>
        /// Unregister UCMA application to LYNC
        /// </summary>
        /// <returns>true if the command is succeeded</returns>
        public bool RemoveUcmaConfig()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::RemoveUcmaConfig()");
            bool it_worked = true;
            string RemovepoolCmd = "Remove-CsTrustedApplicationPool";
            // -Force is part of the command string here, so it lands before -Identity once
            // ExcuteRemoveCmd appends the identity.
            string RemoveApplicationCmd = "Remove-CsTrustedApplication -Force";
            string RemoveEndPointCmd = "Remove-CsTrustedApplicationEndpoint";
            string ExtraString = string.Empty;
            string strLocalPool = string.Empty;

            try
            {
                strLocalPool = GetLocalServerPoolID();
            }
            catch (Exception e)
            {
                utilDebug.LogException(e);
                return false;
            }

            bool bHasEndPoint = false;
            string transportAddr = string.Empty;
            // Removal runs in the reverse order of creation: endpoint, then application, then
            // pool. The endpoint is found through GetEndPointSipAddr and removed with its SIP
            // address as the identity.
            bHasEndPoint = GetEndPointSipAddr(out transportAddr);

            if (bHasEndPoint)
            {
                utilDebug.LogMsg("There is a TrustApplicationEndPoint: " + transportAddr);
                it_worked = ExcuteRemoveCmd(RemoveEndPointCmd, transportAddr, ExtraString);
            }
            else
            {
                // When no IM Security endpoint is found, nothing else is removed and the method
                // returns false.
                it_worked = false;
            }

            int i = 0;
            if (it_worked)
            {
                // Only the first application is removed whose Identity contains both the local
                // pool ID and the fixed text im_security, whatever application ID was used at
                // registration. If none matches, it_worked stays true and the pool check below
                // still runs.
                string[] result = GetCsCmdOutput("Get-CsTrustedApplication", "Identity");
                // A failed listing reports failure and removes nothing more.
                it_worked = (result != null);
                for (i = 0; it_worked && i < result.Length; i++)
                {
                    if (result[i].Contains(strLocalPool) && result[i].Contains("im_security"))
                    {
                        utilDebug.LogMsg("There are is a TrustApplication ID named: " + result[i]);
                        it_worked = ExcuteRemoveCmd(RemoveApplicationCmd, result[i], ExtraString);
                        break;
                    }
                }
            }

            if (it_worked)
            {
                // check if the current Trusted Application is going to be removed
                bool bShouldRemove = true;

                int i1 = 0;
                // Listed again after the application removal. Any identity that still contains the
                // local pool ID belongs to another application and keeps the pool in place.
                string[] result = GetCsCmdOutput("Get-CsTrustedApplication", "Identity");

                // if there are applications are using the trustapplication pool 
                // skip removing the trustapplication pool; a failed listing reports failure
                if (result == null)
                    it_worked = bShouldRemove = false;
                else if (result.Length != 0) {
                    for (i1 = 0; i1 < result.Length; i1++)
                    {
                        if (result[i1].Contains(strLocalPool))
                        {
                            utilDebug.LogMsg("There are is a TrustApplication ID named: " + result[i1]);
                            bShouldRemove = false;
                            break;
                        }
                    }
                }

                // The pool is removed with -Force only when the listing is empty or no identity in
                // it contains the local pool ID.
                if (bShouldRemove)
                {
                    ExtraString = "-Force";
                    it_worked = ExcuteRemoveCmd(RemovepoolCmd, strLocalPool, ExtraString);
                }
                else
                {
                    // When the pool stays, it_worked keeps its true value, so the method reports
                    // success with the pool left in place.
                    utilDebug.LogFuncCallOut("SetupActionImp::RemoveUcmaConfig() the trustapllication pool is used by other application, so we can not remove the trustapplication pool");
                }
            }
            utilDebug.LogFuncCallOut("SetupActionImp::RemoveUcmaConfig()");
            return it_worked;
        }
        #endregion

        /// <summary>
        /// Enable or disable the IM account in the LYNC 2010
        /// </summary>
        /// <param name="strServerName">the server name</param>
        /// <param name="strUserName">the user name</param>
        /// <param name="strSipAddress">the sip address</param>
        /// <param name="bEnable">true if enable the IM account</param>
        /// <returns>true if the command is succeeded</returns>
        public bool EnableUserSipAddressFor2010(String strServerName, String strUserName, String strSipAddress, Boolean bEnable)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::EnableUserSipAddressFor2010(" + strServerName + "," + strUserName + "," + strSipAddress + ")");
            bool bRetVal = false;

            // make sure wrapper is good to go.
            if (!bInitWrapperSuccess) {
                utilDebug.LogOpFail("CmdletWrapper isn't initialized.");
                return bRetVal;
            }

            try{
                // Disabling needs only the user identity. Enabling also needs the local pool,
                // which becomes -RegistrarPool.
                if (!bEnable) {
                    // disable account
                    String strDisableUserCmdLet = "Disable-CsUser -Identity "
                        + quotation + EscapeForDoubleQuotes(strUserName) + quotation
                        ;
                    utilDebug.LogMsg("Executing command: " + strDisableUserCmdLet);
                    CmdletWrapper.Invoke(strDisableUserCmdLet);
                    bRetVal = true;
                } else {
                    // enable account
                    String strPoolName = GetLocalServerPoolID();
                    // An empty pool ID, returned when this machine is in no pool or the lookup
                    // failed, skips the command and leaves the result false without an exception.
                    if (strPoolName != "")
                    {
                        string cmdLetTemplate = "Enable-CsUser -Identity \"{0}\" -RegistrarPool \"{1}\" -SipAddress \"{2}\"";
                        String cmd = string.Format(cmdLetTemplate, EscapeForDoubleQuotes(strUserName), strPoolName, EscapeForDoubleQuotes(strSipAddress));
                        utilDebug.LogMsg("Executing command: " + cmd);
                        CmdletWrapper.Invoke(cmd);
                        bRetVal = true;
                    }
                }
            } catch (System.Exception e) {
                utilDebug.LogException(e);
            }

            utilDebug.LogFuncCallOut("SetupActionImp::EnableUserSipAddressFor2010()");

            return bRetVal;
        }

        /// <summary>
        /// Get Cs pool by the CS online client
        /// </summary>
        /// <param name="strPools">the cs pool</param>
        /// <returns>true if the command is succeeded</returns>
        public bool GetCsPool(out string strPools)
        {
            // Set before any check, so the out value is an empty string on every failure path.
            strPools = "";
            utilDebug.LogFuncCallIn("SetupActionImp::GetCsPool");
            if (!bInitWrapperSuccess)
            {
                utilDebug.LogOpFail("CmdletWrapper isn't initialized.");
                return false;
            }
            try
            {
                String strCmd = "Get-CsPool";
                String strRetVal = "";
                ICollection<PSObject> objs = CmdletWrapper.Invoke(strCmd);
                foreach (PSObject element in objs)
                {
                    String strEnvIdentity = element.Members["Identity"].Value.ToString();
                    String strEnvPoolFQDN = element.Members["Fqdn"].Value.ToString();
                    String strEnvComputers = "";
                    // Computers is cast to ReadOnlyCollection<string>. A value of another type
                    // throws, and the method returns false through the catch.
                    ReadOnlyCollection<string> servers = (ReadOnlyCollection<string>)element.Members["Computers"].Value;
                    foreach (String server in servers)
                    {
                        utilDebug.LogMsg("Computer in pool: " + server);
                        strEnvComputers = strEnvComputers + server + ",";
                    }
                    // Each pool adds Identity#computers#Fqdn, with a comma after every computer
                    // and a semicolon after every pool. Example: pool p1 with computers a and b
                    // and FQDN p1.example.com gives p1#a,b,#p1.example.com;.
                    strRetVal = strRetVal + strEnvIdentity + "#" + strEnvComputers + "#" + strEnvPoolFQDN + ";";
                }
                if (strRetVal != "")
                {
                    strPools = strRetVal;
                }
                utilDebug.LogMsg("Get-CsPool return : " + strPools);
                // True only when at least one pool was listed. This return leaves before the
                // LogFuncCallOut below, which only the exception path reaches.
                return (strPools != "");
            }
            catch (System.Exception e)
            {
                utilDebug.LogException(e);
            }
            utilDebug.LogFuncCallOut("SetupActionImp::GetCsPool()");
            return false;
        }
        
        /// <summary>
        /// register IM Security to LYNC ( used by CS server admin tools)
        /// </summary>
        /// <param name="path">registered path</param>
        /// <returns>true if the command is succeeded</returns>
        public bool RegisterSipAppToLync(string path)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::RegisterSipAppToLync()");
            bool it_worked = false;
            // The script path is escaped and quoted here because the option loop below appends its
            // values unchanged.
            string strScriptName = quotation + EscapeForDoubleQuotes(path) + quotation;
            string strUri = quotation + imsecUrl + quotation;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string IMsecID = GetLocalServerPoolID();
                    // An empty pool ID skips registration and returns false.
                    if (IMsecID != "")
                    {
                        // Example: pool pool1.example.com gives the identity
                        // "Service:Registrar:pool1.example.com/IMSecurity". UnregisterSipAppToLync
                        // builds the same form.
                        string strIdentity = quotation + "Service:Registrar:" + IMsecID + "/IMSecurity" + quotation;
                        utilDebug.LogMsg("IM Security identity is: " + strIdentity);
                        string cmd = "New-CsServerApplication";
                        string[] option = { "-identity", "-Uri"
                            , "-Enabled", "-Critical", "-ScriptName"
                        };
                        // Each value is already in final form: quoted strings for the identity,
                        // URI and script path, and bare $true and $false for the two boolean
                        // options.
                        string[] values = { strIdentity, strUri
                            , trueValue, falseValue, strScriptName 
                        };
                        for (int i = 0; i < option.Length; i++)
                        {
                            cmd = cmd + " " + option[i] + " " + values[i];
                        }
                        // The command is logged only after Invoke returns, so a failing command
                        // shows in the log only through its exception.
                        CmdletWrapper.Invoke(cmd);
                        utilDebug.LogMsg("Executing command: " + cmd);
                        // Blocks the calling thread for 90 seconds after a successful Invoke
                        // before reporting success. An exception from Invoke skips the wait.
                        System.Threading.Thread.Sleep(ninety_sec);
                        utilDebug.LogMsg("Sleep " + ninety_sec.ToString() + " ms");
                        it_worked = true;
                    }
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e);
                }
            }
            utilDebug.LogFuncCallOut("SetupActionImp::RegisterSipAppToLync()");
            return it_worked;
        }

        /// <summary>
        /// UnRegisterSipAppToLync ( used by CS server admin tools)
        /// </summary>
        /// <returns>true if the command is succeeded</returns>
        public bool UnregisterSipAppToLync()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::UnregisterSipAppToLync()");
            bool it_worked = false;
            if (bInitWrapperSuccess)
            {
                try
                {
                    string IMsecID = GetLocalServerPoolID();
                    string cmd = "Remove-CsServerApplication";
                    // The pool ID is used as returned, with no empty check, so an empty one still
                    // produces a command, with the identity Service:Registrar:/IMSecurity.
                    string strIdentityValue = quotation + "Service:Registrar:" + IMsecID + "/IMSecurity" + quotation;
                    string[] option = { "-identity" };
                    string[] values = { strIdentityValue };

                    for (int i = 0; i < option.Length; i++)
                    {
                        cmd = cmd + " " + option[i] + " " + values[i];
                    }

                    // Success means only that the command did not throw; any output is ignored.
                    CmdletWrapper.Invoke(cmd);
                    utilDebug.LogMsg("Executing command: " + cmd);
                    it_worked = true;
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e);
                }
            }
            utilDebug.LogFuncCallOut("SetupActionImp::UnregisterSipAppToLync()");
            return it_worked;
        }

        /// <summary>
        /// get the cs server pool identity
        /// </summary>
        /// <returns>Pool Identity</returns>
        public string GetLocalServerPoolID()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::GetLocalServerPoolID()");
            string strCmd = "Get-CsPool";
            // Stays empty when the wrapper is not initialized, the command fails, or no pool lists
            // this machine. Callers treat empty as meaning no local pool.
            string strRetVal = "";
            if (bInitWrapperSuccess)
            {
                try
                {
                    utilDebug.LogMsg("SetupActionImp::GetLocalServerPoolID() run command " +strCmd);

                    ICollection<PSObject> objs = CmdletWrapper.Invoke(strCmd);

                    utilDebug.LogMsg("SetupActionImp::GetLocalServerPoolID() Executing command: sucess");
                    foreach (PSObject element in objs)
                    {
                        // Identity is read before the pool's computers are checked. A pool without
                        // it throws, and because any earlier match would already have ended the
                        // loop, the result is empty.
                        String strEnvIdentity = element.Members["Identity"].Value.ToString();

                        // field for machine name to pool name binding
                        String hostName = System.Net.Dns.GetHostByName("LocalHost").HostName;
                        // The DNS host name resolved for LocalHost is compared with each Computers
                        // entry, ignoring case, so entries must match that name form exactly apart
                        // from case. The first pool that contains it is returned, and both loops
                        // stop.
                        ReadOnlyCollection<string> computers = (ReadOnlyCollection<string>)element.Members["Computers"].Value;
                        foreach (String computer in computers)
                        {
                            if (String.Compare( computer, hostName, true ) == 0) {
                                strRetVal = strEnvIdentity;
                                break;
                            }
                        }

                        if (strRetVal != "") {
                            break;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e);
                }
            }
            utilDebug.LogFuncCallOut("SetupActionImp::GetLocalServerPoolID(). Pool Identity is: " + strRetVal);
            return strRetVal;
        }
    }
}
