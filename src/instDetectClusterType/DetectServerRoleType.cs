/*
 * Uses an in-process PowerShell runspace to read the Exchange server role of a named server. The
 * constructor stores the logger and calls Init, which opens a runspace with the E2010 snap-in only
 * when the v15 setup registry key exists and otherwise leaves the success flag at 0.
 * GetServerRoleType runs Get-ExchangeServer for the quoted name and returns the ServerRole text,
 * or "" when Init did not succeed or the command returned nothing.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace instDetectClusterType
{
    internal class DetectServerRoleType
    {
        private logger logw;

        /// <summary>
        /// Shared by every instance; an exception thrown inside Init leaves the value it already
        /// held, which is 0 for a first instance.
        /// </summary>
        private static int m_iInitSuccessful;

        private static System.Management.Automation.Runspaces.Runspace m_runspace;

        private System.Management.Automation.RunspaceInvoke m_runspaceInvoke;


        /// <summary>
        /// try to call a powershell interface
        /// ref: http://msdn.microsoft.com/en-us/library/ms714638(v=exchg.80).aspx
        /// </summary>
        public void Init()
        {
            try
            {
                RunspaceConfiguration compConfigure = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;

                // Only whether the key exists is checked; without it no runspace is opened and
                // GetServerRoleType only logs an error.
                if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\ExchangeServer\\v15\\setup") != null)
                {
                    compConfigure.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                    m_runspace = RunspaceFactory.CreateRunspace(compConfigure);

                    m_runspace.Open();
                    m_runspaceInvoke = new RunspaceInvoke(m_runspace);
                    if (m_runspaceInvoke != null)
                        m_iInitSuccessful = 1;
                    else
                        m_iInitSuccessful = 0;
                }
                else
                    m_iInitSuccessful = 0;
            }
            catch (System.Exception ex)
            {
                logw.Log("err", "[program.cs] DetectServerRoleType::Init()" + ex.Message);
            }

        }

        public DetectServerRoleType(ref logger log)
        {
            logw = log;
            Init();
        }

        ~DetectServerRoleType()
        {
            if (m_runspaceInvoke != null)
                m_runspaceInvoke.Dispose();

            if (m_runspace != null)
                m_runspace.Close();
        }

        public string GetServerRoleType(string strServerName)
        {
            logw.Log("==>", "[program.cs] DetectServerRoleType::GetServerRoleType");
            string strCmd = string.Format("Get-ExchangeServer -Identity {0}  | select ServerRole", QuoteArgument(strServerName));

            string result = "";

            if (m_iInitSuccessful == 1)
            {
                logw.Log("msg", "[program.cs] to execute command: " + strCmd);
                // Invoke is not wrapped in a try block here, so a failing command propagates to
                // Main, which maps it to exit code 0.
                Collection<PSObject> coll = m_runspaceInvoke.Invoke(strCmd);
                int count = coll.Count;
                if (count <= 0)
                    logw.Log("err", "[program.cs] " + strCmd + " failed to get GetServerRoleType");
                else
                {
                    // When several objects come back, each overwrites result, so the last
                    // ServerRole value is the one returned.
                    foreach (PSObject item in coll)
                    {
                        // Main upper-cases this text and searches it for role names as substrings,
                        // so a value that names several roles is still classified.
                        string strValue = item.Members["ServerRole"].Value.ToString();
                        logw.Log("msg", "[program.cs] " + strValue);
                        result = strValue;
                    }
                }


            }
            else
            {
                logw.Log("err", "[program.cs], failed to initialize power shell!");
            }

            logw.Log("<==", "[program.cs] DetectServerRoleType::GetServerRoleType");

            return result;
        }

        // wraps a value as a PowerShell single-quoted literal
        private static string QuoteArgument(string value)
        {
            // Quotes in the same way as DetectClusterType.QuoteArgument: each ASCII or typographic
            // single quote is doubled and the whole value is wrapped in single quotes.
            if (value == null)
                value = "";
            value = value.Replace("'", "''")
                         .Replace("\u2018", "\u2018\u2018")
                         .Replace("\u2019", "\u2019\u2019")
                         .Replace("\u201A", "\u201A\u201A")
                         .Replace("\u201B", "\u201B\u201B");
            return "'" + value + "'";
        }
    }
}
