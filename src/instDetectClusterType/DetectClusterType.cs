/*
 * Uses an in-process PowerShell runspace with the Exchange management snap-in to find the
 * clustered storage type of a mailbox server that runs on this computer. The constructor stores
 * the logger and calls Init, which picks a snap-in by whether a setup registry key exists, opens
 * the runspace and sets the success flag. GetClusterType lists mailbox servers, optionally keeps
 * only the one named, and asks IsThisNodeRelatedVS whether the local machine name is among each
 * server's operational machines. The first server that matches supplies the returned
 * clusteredstoragetype, and the finalizer releases the invoker and the runspace.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace instDetectClusterType {

internal class DetectClusterType
{
    public enum eExchVersion
    {
        MSFT_EXCH_2007,
        MSFT_EXCH_2010
    }

    private logger logw;

    /// <summary>
    /// Static, so it is shared by every instance. Each Init clears it first, so an Init that throws
    /// leaves it 0.
    /// </summary>
    private static int m_iInitSuccessful;

    private static Runspace m_runspace;

    private RunspaceInvoke m_runspaceInvoke;

    public eExchVersion m_iExchVersion;

    public void Init()
    {
        m_iInitSuccessful = 0;
        try
        {
            RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
            PSSnapInException warning = null;
            // Only the key's presence matters, so it is closed at once; when it is absent the
            // version falls back to MSFT_EXCH_2007 and the Admin snap-in is loaded instead.
            RegistryKey setupKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\ExchangeServer\\v14\\setup");
            if (setupKey != null)
            {
                setupKey.Close();
                m_iExchVersion = eExchVersion.MSFT_EXCH_2010;
            }
            else
                m_iExchVersion = eExchVersion.MSFT_EXCH_2007;

            // The warning returned through the out parameter is not read afterwards.
            if (m_iExchVersion == eExchVersion.MSFT_EXCH_2010)
                runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
            else
                runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);

            m_runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
            m_runspace.Open();
            m_runspaceInvoke = new RunspaceInvoke(m_runspace);
            // The flag becomes 1 only after the runspace has opened and the invoker wraps it;
            // GetClusterType checks the flag before running any command.
            if (m_runspaceInvoke != null)
                m_iInitSuccessful = 1;
            else
                m_iInitSuccessful = 0;
        }
        catch (Exception e)
        {
            // The exception is only logged, so the constructor still returns normally and the
            // caller sees the failure only as an empty result from GetClusterType.
            logw.Log("err", "[program.cs] CmdletWrapper::Init()" + e.Message);
        }
    }

    public DetectClusterType(ref logger log)
    {
        logw = log;
        Init();
    }

    /// <summary>
    /// Runs at garbage collection and releases the invoker before closing the runspace it wraps.
    /// </summary>
    ~DetectClusterType()
    {
        if (m_runspaceInvoke != null)
            m_runspaceInvoke.Dispose();

        if (m_runspace != null)
            m_runspace.Close();
    }

    /*
     * Parameters:
     *      strVirtualServerName: Get the cluster type of this special CMS. if it is empty, scan all mailbox
     *                            servers on the machine
     * return:
     *      "NonShared" or "Shared"
     *
     */
    public string GetClusterType(string strVirtualServerName)
    {
        logw.Log("==>", "[program.cs] DetectClusterType::GetClusterType");
        string result = "";
        // The select keeps only the name and clusteredstoragetype properties, which the loop below
        // reads by those exact member names.
        string cmdGetClusterType = "Get-MailboxServer | select name,clusteredstoragetype";
        bool bFilter = true;
        // Precondition: the argument must be non-null, since its Length is read; an empty string
        // turns filtering off and every listed server is checked.
        if (strVirtualServerName.Length == 0)
        {
            //won't filter by virtual server name
            bFilter = false;
        }

        if (m_iInitSuccessful == 1)
        {
            // This call is outside any try block, so a failing command propagates to the caller;
            // Main turns that into exit code -2.
            Collection<PSObject> coll = m_runspaceInvoke.Invoke(cmdGetClusterType);
            int count = coll.Count;
            foreach (PSObject item in coll)
            {
                string mbServerName = item.Members["name"].Value.ToString();

                // The name comparison ignores case, so an argument "MBX1" selects a server listed
                // as "mbx1".
                if (!bFilter || (string.Compare(mbServerName, strVirtualServerName, true) == 0))
                {
                    logw.Log("msg", "Check the mailbox server " + mbServerName);
                    // The first server whose operational machines include this node wins and the
                    // break stops the scan; if none match, result stays "".
                    if (IsThisNodeRelatedVS(ref mbServerName))
                    {
                        result = item.Members["clusteredstoragetype"].Value.ToString();
                        break;
                    }
                }
                else
                {
                    logw.Log("msg", "Skip checking the mailbox server " + mbServerName);
                }

            }

            // An empty listing is logged as an error, but a listing with no matching server
            // returns "" with no error logged.
            if (count <= 0)
                logw.Log("err", "[program.cs] " + cmdGetClusterType + " failed to get clusteredstoragetype");

        }
        else
        {
            logw.Log("err", "[program.cs], failed to initialize power shell!");
        }

        logw.Log("<==", "[program.cs] DetectClusterType::GetClusterType");
        return result;
    }

    /*
     * Description: check whether a virtual server is related with this node or not
     *
     * Parameters:
     *      vsName: in, the virtual server name
     *
     * Return:
     *      true: this node is related this virtual server.
     *      false:
     */
    public bool IsThisNodeRelatedVS(ref string vsName)
    {
        // Returns true only when a node name from OperationalMachines equals this computer's name
        // after the annotation is stripped, both values are trimmed and case is lowered.
        logw.Log("==>", "[program.cs] DetectClusterType::IsThisNodeRelatedVS(" + vsName + ")");
        bool bRelated = false;

        // QuoteArgument makes the server name a single-quoted literal, so it reaches the cmdlet as
        // one argument.
        string cmdIsRelated = "Get-ClusteredMailboxServerStatus -Identity " + QuoteArgument(vsName) + " | Select OperationalMachines";

        try
        {
            logw.Log("msg", "[program.cs] " + cmdIsRelated);

            Collection<PSObject> resultsRelated = m_runspaceInvoke.Invoke(cmdIsRelated);

            foreach (PSObject itemRelated in resultsRelated)
            {
                // The cast expects OperationalMachines to hold a string array; any other type
                // throws and lands in the catch below.
                string[] nodeNames = (string[])itemRelated.Members["OperationalMachines"].Value;
                foreach (string nodeName in nodeNames)
                {
                    string tmpName = nodeName;
                    string localHost = System.Environment.MachineName;
                    logw.Log("msg", "[program.cs] hostName is:" + localHost + ", node name:" + tmpName);

                    // try to detect whether the node name contain something like:
                    // contoso-test1 <Heartbeat=Online; PreferenceOrder=0; Preferred>
                    int iStart = tmpName.IndexOf("<");
                    // Example: "node1 <Heartbeat=Online; PreferenceOrder=0; Preferred>" has the
                    // span from '<' through '>' removed, leaving "node1 ", which the trim below
                    // reduces to "node1"; a name with neither bracket gives -1 for both indexes
                    // and is left unchanged.
                    int iEnd = tmpName.IndexOf(">");
                    if (iEnd > iStart)
                    {
                        tmpName = tmpName.Remove(iStart, (iEnd - iStart) + 1);
                        logw.Log("msg", "[program.cs] node name is: " + tmpName);
                    }

                    tmpName = tmpName.Trim();
                    tmpName = tmpName.ToLower();
                    localHost = localHost.Trim();
                    localHost = localHost.ToLower();
                    // Example: a node listed as "NODE1 " matches a machine named "node1", since
                    // both sides are trimmed and lower-cased first.
                    if (tmpName == localHost)
                    {
                        bRelated = true;
                        logw.Log("msg", "[program.cs] a virtual server related with this node is found");
                        // The break leaves only the inner loop; the outer loop keeps running, but
                        // bRelated stays true.
                        break;
                    }
                }
            }

            if (resultsRelated.Count <= 0)
                logw.Log("err", "[program.cs] command: " + cmdIsRelated + " didn't return any thing");

        }
        catch (Exception e)
        {
            // Any failure, including the cast above, is logged and the method returns false.
            logw.Log("err", "[program.cs] " + e.Message);
        }

        if (!bRelated)
        {
            logw.Log("msg", "[program.cs] the virtual server is irrelevant with this node");
        }

        logw.Log("<==", "[program.cs] DetectClusterType::IsThisNodeRelatedVS");
        return bRelated;
    }

    // wraps a value as a PowerShell single-quoted literal
    private static string QuoteArgument(string value)
    {
        if (value == null)
            value = "";
        // Inside a PowerShell single-quoted string, the typographic single quotes also end the
        // literal, so each of them is doubled just like the ASCII quote; for example O'Neil
        // becomes 'O''Neil', and null becomes ''.
        value = value.Replace("'", "''")
                     .Replace("\u2018", "\u2018\u2018")
                     .Replace("\u2019", "\u2019\u2019")
                     .Replace("\u201A", "\u201A\u201A")
                     .Replace("\u201B", "\u201B\u201B");
        return "'" + value + "'";
    }
}
}
