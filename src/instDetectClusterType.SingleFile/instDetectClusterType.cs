/*
 * Picks one of two Exchange queries by its first argument and reports the answer as the process
 * exit code. "GetServerRole" takes a server name, asks the Exchange management shell for that
 * server's role and maps the role text to a code from 0 to 4. "GetClusterType" can take a virtual
 * server name, lists mailbox servers with their clustered storage type, and keeps the first one
 * whose operational machines include this host. Each detector opens a PowerShell runspace in its
 * constructor, loading a snap-in chosen by a registry key, and its query method runs commands only
 * after that setup has set a static success flag. Each step is logged through a logger that opens
 * its file on the first message.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace instDetectClusterType
{
    class Program
    {
        static int Main(string[] args)
        {
            // string.Compare with true ignores case, so "getserverrole" selects this mode too.
            if(args.Length >=1 && string.Compare(args[0],"GetServerRole",true) ==0)
            {
                logger logw = new logger("instDetectServerRoleType.log");
                logw.Log("==>", "[program.cs] instDetectServerRoleType::Main");

                int result = 0;
                // The server name in the second argument is required; with only the mode argument
                // the exit code is -1. Any arguments after the second are ignored.
                if (args.Length == 1)
                {
                    logw.Log("error", "Invalid parameters, exit");
                    return -1;
                }
                string vsName = args[1];
                try
                {
                    DetectServerRoleType roleDetector = new DetectServerRoleType(ref logw);

                    // The role text is empty when the runspace did not initialize or the command
                    // returned nothing, and an empty text falls through to the unknown branch with
                    // code 0.
                    string roleType = roleDetector.GetServerRoleType(vsName);
                    // Uppercasing makes the substring checks ignore case; one role text can name
                    // several roles, e.g. "Mailbox, ClientAccess" sets both flags and gives 3.
                    roleType = roleType.ToUpper();
                    bool isMailBoxServer = roleType.Contains("MAILBOX");
                    bool isClientAccessServer = roleType.Contains("CLIENTACCESS");
                    bool isEdgeServer = roleType.Contains("EDGE");

                     // Edge is tested first, so any role text containing EDGE gives 4 whatever
                     // other roles it names.
                     if(isEdgeServer)
                    {
                        logw.Log("dbg", "[program.cs] Server Role type is Edge");
                        result = 4;
                    }
                    else if(isClientAccessServer && isMailBoxServer)
                    {
                        logw.Log("dbg", "[program.cs] Server Role type is MailBox, ClientAccess");
                        result = 3;
                    }
                    else if(isClientAccessServer)
                    {
                        logw.Log("dbg", "[program.cs] Server Role type is ClientAccess");
                        result = 2;
                    }
                    else if (isMailBoxServer)
                    {
                        logw.Log("dbg", "[program.cs] Server Role type is MailBox");
                        result = 1;
                    }
                    else
                    {
                        logw.Log("dbg", "[program.cs] Server Role type is unknown");
                        result = 0;
                    }
                }
                catch (System.Exception e)
                {
                    // An exception, such as one thrown by the runspace invoke, gives the same code
                    // 0 as an unknown role; only the log tells them apart.
                    logw.Log("err", "[program.cs] " + e.Message);
                    result = 0;
                }
                logw.Log("msg", "[program.cs] return code is:" + result.ToString());
                logw.Log("<==", "[program.cs] instDetectServerRoleType::Main");
                return result;
            }
            else if(args.Length >=1 && string.Compare(args[0],"GetClusterType",true) ==0)
            {
                logger logw = new logger("instDetectClusterType.log");
                logw.Log("==>", "[program.cs] instDetectClusterType::Main");
                // -1 stays when no mailbox server matches this host or the storage type is neither
                // of the two exact strings below; it is logged as a normal server.
                int result = -1;

                try
                {
                    string vsName = "";
                    // Only exactly two arguments supply a name; with one, or with three or more,
                    // the name stays empty and every mailbox server is checked against this host.
                    if(args.Length == 2)
                    {
                        vsName = args[1];
                    }
                    DetectClusterType clusterDetector = new DetectClusterType(ref logw);
                    string strType = clusterDetector.GetClusterType(vsName);
                    // The match is exact and case-sensitive against the string form of the storage
                    // type.
                    if (strType == "NonShared")
                    {
                        logw.Log("dbg", "[program.cs] cluster type is ccr");
                        result = 0;
                    }
                    else if (strType == "Shared")
                    {
                        logw.Log("dbg", "[program.cs] cluster type is scc");
                        result = 1;
                    }
                }
                catch (System.Exception e)
                {
                    logw.Log("err", "[program.cs] " + e.Message);
                    // -2 keeps an exception apart from the -1 result for a server that is not
                    // clustered.
                    result = -2;
                }
                if (result == -1)
                {
                    logw.Log("msg", "[program.cs] this is a normal server");
                }

                logw.Log("msg", "[program.cs] return code is:" + result.ToString());
                logw.Log("<==", "[program.cs] instDetectClusterType::Main");
                return result;
            }
            else
            {
                // A missing or unknown mode writes to the cluster-type log and returns -1.
                logger logw = new logger("instDetectClusterType.log");
                logw.Log("error", "Invalid parameters, exit");
                return -1;
            }
        }

        // Wraps a value in single quotes for PowerShell, doubling any embedded single quote characters.
        internal static string QuoteForPowerShell(string value)
        {
            // Null becomes an empty string, so the result is two quote characters.
            if (value == null)
                value = "";
            // The class matches the ASCII apostrophe and four Unicode single quotes, which
            // PowerShell also treats as quote characters; $0$0 doubles each match, e.g. O'Neil
            // becomes 'O''Neil', so the value stays one literal argument.
            return "'" + Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }
    }

    /// <summary>
    /// Writes timestamped lines to a log file that is opened only when the first message arrives.
    /// Each line is flushed at once, so nothing is left in the buffer if the process ends.
    /// </summary>
    class logger
    {
        System.IO.StreamWriter logw = null;
        string m_strLogFileName = null;
        bool initialized = false; 

        public void Log(string level, string info)
        {
            if (!initialized)
                InitLog();
            // Each line holds the short date, the long time, the level in brackets and the
            // message.
            logw.WriteLine("{0} {1} {2} {3}", System.DateTime.Now.ToShortDateString(), System.DateTime.Now.ToLongTimeString(), "[" + level + "]", info);
            logw.Flush();
        }

        public logger(string logFileName)
        {
            m_strLogFileName = logFileName;
        }
        private void InitLog()
        {
            // The file goes in a Temp folder beside the system directory, e.g. C:\Windows\System32
            // gives C:\Windows\Temp\name.log; the user temp path is used only when SystemDirectory
            // is empty. AppendText creates the file or appends to it.
            string fullname = string.IsNullOrEmpty(Environment.SystemDirectory) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), m_strLogFileName) : System.IO.Directory.GetParent(Environment.SystemDirectory).ToString() + "\\Temp\\" + m_strLogFileName;
            logw = System.IO.File.AppendText(fullname);
            initialized = true;
        }
    }

    class DetectClusterType
    {
        /// <summary>
        /// The version decides which management snap-in Init loads.
        /// </summary>
        public enum eExchVersion
        {
            MSFT_EXCH_2007 = 0,
            MSFT_EXCH_2010
        };

        /// <summary>
        /// Static, so all instances share it; GetClusterType runs commands only when it is 1. An
        /// exception in Init leaves it at its previous value.
        /// </summary>
        static int m_iInitSuccessful = 0;

        public eExchVersion m_iExchVersion = eExchVersion.MSFT_EXCH_2007;
        /// <summary>
        /// Init runs here, so the runspace opens when the object is built; logw is set first
        /// because Init logs its failures.
        /// </summary>
        public DetectClusterType(ref logger log)
        {
            this.logw = log;
            Init();
        }
        logger logw = null;

        static Runspace m_runspace = null;

        RunspaceInvoke m_runspaceInvoke;


        /// <summary>
        /// The finalizer disposes the invoker and closes the runspace, which is static and shared
        /// by all instances.
        /// </summary>
        ~DetectClusterType()
        {
            if (m_runspaceInvoke != null)
                m_runspaceInvoke.Dispose();
            if (m_runspace != null)
                m_runspace.Close();
        }

        public void Init()
        {
            try
            {

                RunspaceConfiguration config = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;

                RegistryKey hklm = Registry.LocalMachine;
                // OpenSubKey returns null when the key is absent, so the presence of the v14 setup
                // key chooses the 2010 snap-in over the 2007 one.
                RegistryKey installKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v14\setup");
                PSSnapInInfo info = null;

                if (installKey != null)
                    m_iExchVersion = eExchVersion.MSFT_EXCH_2010;
                else
                    m_iExchVersion = eExchVersion.MSFT_EXCH_2007;

                if (m_iExchVersion == eExchVersion.MSFT_EXCH_2010)
                    info = config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                else
                    info = config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out snapInException);

                m_runspace = RunspaceFactory.CreateRunspace(config);

                m_runspace.Open();

                m_runspaceInvoke = new RunspaceInvoke(m_runspace);

                // Reaching this line means the snap-in load, runspace creation and Open did not
                // throw; an exception in any of them goes to the catch instead and leaves the flag
                // unchanged.
                if (m_runspaceInvoke != null)
                {
                    m_iInitSuccessful = 1;
                }
                else
                {
                    m_iInitSuccessful = 0;
                }
            }
            catch (System.Exception e)
            {
                // Failures are only logged; callers learn of them through the flag.
                logw.Log("err", "[program.cs] CmdletWrapper::Init()" + e.Message);
            }
        }

        public string GetClusterType(string strVirtualServerName)
        {
            
             logw.Log("==>", "[program.cs] DetectClusterType::GetClusterType");
            // The pipeline yields one object per mailbox server, each with the name and
            // clusteredstoragetype properties read below.
            string strCmd = "Get-MailboxServer | select name,clusteredstoragetype";

            string clusteredstoragetype = "";

            bool checkHostRelation = true;
            // An empty name turns filtering off, so every mailbox server is tested against this
            // host; the argument must not be null because Length is read.
            if(strVirtualServerName.Length == 0)
            {
                checkHostRelation = false;
            }

            if (m_iInitSuccessful == 1)
            {
                ICollection<PSObject> colResult; 
                // Exceptions from this invoke are not caught here; they reach Main, which returns
                // -2.
                colResult = m_runspaceInvoke.Invoke(strCmd);

                foreach (PSObject result in colResult)
                {
                    string serverName = result.Members["name"].Value.ToString();

                    // The name is compared ignoring case.
                    if(checkHostRelation && string.Compare(serverName,strVirtualServerName,true) !=0)
                    {
                        logw.Log("msg", "Skip checking the mailbox server " + serverName);
                    }
                    else
                    {
                        logw.Log("msg", "Check the mailbox server " + serverName);
                        // The first server whose operational machines include this host wins, and
                        // the loop stops with its storage type.
                        if(IsThisNodeRelatedVS(ref serverName))
                        {
                            clusteredstoragetype = result.Members["clusteredstoragetype"].Value.ToString();
                            break;
                        }
                    }
                }

                // Only an empty result is logged as an error; a non-empty result with no matching
                // server still returns an empty string.
                if (colResult.Count <= 0)
                {
                    logw.Log("err", "[program.cs] " + strCmd + " failed to get clusteredstoragetype");
                }
            }
            else
            {
                logw.Log("err", "[program.cs], failed to initialize power shell!");
            }
            logw.Log("<==", "[program.cs] DetectClusterType::GetClusterType");
            return clusteredstoragetype;
        }

        public bool IsThisNodeRelatedVS(ref string vsName)
        {
            logw.Log("==>", "[program.cs] DetectClusterType::IsThisNodeRelatedVS(" + vsName + ")");
            bool bFound = false;
            // The identity is quoted so a name containing quote characters stays one argument.
            string strCmd = "Get-ClusteredMailboxServerStatus -Identity " + Program.QuoteForPowerShell(vsName) + " | Select OperationalMachines";

            try
            {
                logw.Log("msg", "[program.cs] " + strCmd);
                ICollection<PSObject> result = m_runspaceInvoke.Invoke(strCmd);

                foreach (PSObject entry in result)
                {
                    // The cast expects a string array; a value of another type throws, is caught
                    // below, and the method returns false.
                    string[] nodeNameList = (string[])entry.Members["OperationalMachines"].Value;
                    foreach (string strNodeName in nodeNameList)
                    {
                        string clusterNodeName = strNodeName;
                        string hostName = Environment.MachineName;

                        logw.Log("msg", "[program.cs] hostName is:" + hostName + ", node name:" + clusterNodeName);

                        int top =  clusterNodeName.IndexOf("<");
                        int end = clusterNodeName.IndexOf(">");

                        if(end > top) // node name followed by its address in the form name<address>
                        {
                            clusterNodeName = clusterNodeName.Remove(top, end-top+1);
                            logw.Log("msg", "[program.cs] node name is: " + clusterNodeName);
                        }
                        // Both names are trimmed and lowercased so the match ignores case and
                        // surrounding spaces.
                        clusterNodeName = clusterNodeName.Trim();
                        clusterNodeName = clusterNodeName.ToLower();
                        hostName = hostName.Trim();
                        hostName = hostName.ToLower();
                        if (clusterNodeName == hostName)
                        {
                            bFound = true;
                            logw.Log("msg", "[program.cs] a virtual server related with this node is found");
                            // The break leaves only the inner loop; the outer loop goes on over
                            // any other entries, but bFound stays true.
                            break;
                        }
                    }
                }

                if (result.Count <= 0)
                {
                    logw.Log("err", "[program.cs] command: " + strCmd + " didn't return any thing");
                }
            }
            catch (System.Exception e)
            {
                // An error here is logged and the method returns false.
                logw.Log("err", "[program.cs] " + e.Message);
            }

            if (!bFound)
            {
                logw.Log("msg", "[program.cs] the virtual server is irrelevant with this node");
            }
            logw.Log("<==", "[program.cs] DetectClusterType::IsThisNodeRelatedVS");
            return bFound;
        }
    }

    /// <summary>
    /// Reads a server's role through the Exchange management shell. Unlike DetectClusterType it
    /// loads the E2010 snap-in only when the v15 setup key exists; without that key the flag stays
    /// 0 and GetServerRoleType returns an empty string.
    /// </summary>
    class DetectServerRoleType
    {
        /// <summary>
        /// This flag and the runspace below are static fields of this class, apart from those in
        /// DetectClusterType.
        /// </summary>
        static int m_iInitSuccessful = 0;

        public DetectServerRoleType(ref logger log)
        {
            this.logw = log;
            Init();
        }
        logger logw = null;

        static Runspace m_runspace = null;

        RunspaceInvoke m_runspaceInvoke;


        ~DetectServerRoleType()
        {
            if (m_runspaceInvoke != null)
                m_runspaceInvoke.Dispose();
            if (m_runspace != null)
                m_runspace.Close();
        }

        public void Init()
        {
            try
            {

                RunspaceConfiguration config = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;

                RegistryKey hklm = Registry.LocalMachine;
                // Absence of this key skips runspace creation entirely and leads to the else
                // branch, which clears the flag.
                RegistryKey installKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\setup");
                PSSnapInInfo info = null;
                if (installKey != null)
                {
                    info = config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);

                    m_runspace = RunspaceFactory.CreateRunspace(config);

                    m_runspace.Open();

                    m_runspaceInvoke = new RunspaceInvoke(m_runspace);

                    if (m_runspaceInvoke != null)
                    {
                        m_iInitSuccessful = 1;
                    }
                    else
                    {
                        m_iInitSuccessful = 0;
                    }
                }
                else
                    m_iInitSuccessful = 0;
            }
            catch (System.Exception e)
            {
                logw.Log("err", "[program.cs] DetectServerRoleType::Init()" + e.Message);
            }
        }

        public string GetServerRoleType(string strServerName)
        {
            logw.Log("==>", "[program.cs] DetectServerRoleType::GetServerRoleType");
            // The server name is quoted so it is passed as one literal identity.
            string strCmd = string.Format("Get-ExchangeServer -Identity {0}  | select ServerRole", Program.QuoteForPowerShell(strServerName));

            string strServerRole = "";
            if (m_iInitSuccessful == 1)
            {
                logw.Log("msg", "[program.cs] to execute command: " + strCmd);
                // Exceptions from this invoke are not caught here; Main catches them and returns
                // 0.
                ICollection<PSObject> colResult = m_runspaceInvoke.Invoke(strCmd);
                if (colResult.Count <= 0)
                {
                    logw.Log("err", "[program.cs] " + strCmd + " failed to get GetServerRoleType");
                }
                else
                {
                    // If several objects come back, the role of the last one is returned.
                    foreach (PSObject result in colResult)
                    {
                        // The string form of the ServerRole value is the text Main searches for
                        // role names.
                        string serverRole = result.Members["ServerRole"].Value.ToString();
                        logw.Log("msg", "[program.cs] " + serverRole);
                        strServerRole = serverRole;
                    }
                }
            }
            else
            {
                logw.Log("err", "[program.cs], failed to initialize power shell!");
            }
            logw.Log("<==", "[program.cs] DetectServerRoleType::GetServerRoleType");
            return strServerRole;
        }
    }
}
