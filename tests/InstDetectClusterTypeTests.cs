using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Both instDetectClusterType programs, run as the setup runs them.</summary>
    public class InstDetectClusterTypeTests
    {
        const string V14 = @"SOFTWARE\Microsoft\ExchangeServer\v14\setup";
        const string V15 = @"SOFTWARE\Microsoft\ExchangeServer\v15\setup";

        static string Org(string clusterNode, string storageType)
        {
            return @"{ ""Servers"": [
  { ""Name"": ""EX01"", ""Fqdn"": ""ex01.test.local"", ""ServerRole"": ""Mailbox, ClientAccess, HubTransport"" },
  { ""Name"": ""CAS01"", ""ServerRole"": ""ClientAccess"" },
  { ""Name"": ""MBX01"", ""ServerRole"": ""Mailbox"" },
  { ""Name"": ""EDGE01"", ""ServerRole"": ""Edge"" },
  { ""Name"": ""HUB01"", ""ServerRole"": ""HubTransport"" },
  { ""Name"": ""O'Neil"", ""ServerRole"": ""Edge"" },
  { ""Name"": ""D\u2019Arcy"", ""ServerRole"": ""ClientAccess"" },
  { ""Name"": ""OTHER01"", ""ServerRole"": ""Mailbox"", ""ClusteredStorageType"": ""Shared"",
    ""ClusterNodes"": [ { ""Name"": ""elsewhere"", ""Heartbeat"": ""Online"", ""PreferenceOrder"": 0, ""Preferred"": true } ] },
  { ""Name"": ""CMS01"", ""ServerRole"": ""Mailbox"", ""ClusteredStorageType"": """ + storageType + @""",
    ""ClusterNodes"": [ { ""Name"": ""nodeX"", ""Heartbeat"": ""Online"", ""PreferenceOrder"": 0, ""Preferred"": true },
                      { ""Name"": """ + clusterNode + @""", ""Heartbeat"": ""Online"", ""PreferenceOrder"": 1, ""Preferred"": false } ] }
] }";
        }

        class Host
        {
            public string Exe, Temp;
            public Dictionary<string, string> Env;

            public Host(string folder, string org, params string[] keys)
            {
                Exe = Path.Combine(TestEnvironment.ProjectBin(folder), "instDetectClusterType.exe");
                string orgDir = TestEnvironment.NewTempFolder("org");
                File.WriteAllText(Path.Combine(orgDir, "org.json"), org);
                // TMPDIR points at this folder, so the program's log files land where Log reads
                // them.
                Temp = TestEnvironment.NewTempFolder("tmp");
                Env = new Dictionary<string, string>
                {
                    { "MONO_REGISTRY_PATH", TestEnvironment.NewRegistry(keys) },
                    { "EXCHANGE_STANDIN_DIR", orgDir },
                    { "TMPDIR", Temp },
                };
            }

            public int Run(params string[] args)
            {
                int code = TestEnvironment.RunExe(Exe, null, Env, args).ExitCode;
                // A process exit code arrives as 0 to 255, so values above 127 are mapped back to
                // negatives. For example, 255 becomes 255 - 256 = -1.
                return code > 127 ? code - 256 : code;
            }

            public string Log(string name) { return File.ReadAllText(Path.Combine(Temp, name)); }
        }

        [Theory]
        [InlineData("src/instDetectClusterType")]
        [InlineData("src/instDetectClusterType.SingleFile")]
        public void GetServerRoleExitCodes(string folder)
        {
            // With the v15 key present, the roles map as follows: Mailbox plus ClientAccess plus
            // HubTransport gives 3, ClientAccess gives 2 (the name match ignores case), Mailbox
            // gives 1, Edge gives 4, and HubTransport alone or an unknown server gives 0. A
            // missing command or name gives -1.
            var host = new Host(folder, Org(Environment.MachineName, "NonShared"), V15);
            Assert.Equal(3, host.Run("GetServerRole", "EX01"));
            Assert.Equal(2, host.Run("GetServerRole", "cas01"));
            Assert.Equal(1, host.Run("GetServerRole", "MBX01"));
            Assert.Equal(4, host.Run("GetServerRole", "EDGE01"));
            Assert.Equal(0, host.Run("GetServerRole", "HUB01"));
            Assert.Equal(0, host.Run("GetServerRole", "NOSUCH"));
            Assert.Equal(-1, host.Run("GetServerRole"));
            Assert.Equal(-1, host.Run());
            // A name holding a quote reaches the cmdlet as one literal.
            Assert.Equal(4, host.Run("GetServerRole", "O'Neil"));
            Assert.Equal(2, host.Run("GetServerRole", "D\u2019Arcy"));

            // The role command logs to instDetectServerRoleType.log, not to a file named after the
            // program.
            string log = host.Log("instDetectServerRoleType.log");
            Assert.Contains("[msg] [program.cs] to execute command: Get-ExchangeServer -Identity 'EX01'  | select ServerRole", log);
            Assert.Contains("[dbg] [program.cs] Server Role type is MailBox, ClientAccess", log);
            Assert.Contains("[msg] [program.cs] return code is:3", log);
            Assert.Contains("[error] Invalid parameters, exit", log);
        }

        [Theory]
        [InlineData("src/instDetectClusterType")]
        [InlineData("src/instDetectClusterType.SingleFile")]
        public void GetServerRoleWithoutTheV15KeyIsZero(string folder)
        {
            // With only the v14 key, the role query cannot start PowerShell, and it returns 0
            // instead of Edge's 4.
            var host = new Host(folder, Org(Environment.MachineName, "NonShared"), V14);
            Assert.Equal(0, host.Run("GetServerRole", "EDGE01"));
            Assert.Contains("failed to initialize power shell", host.Log("instDetectServerRoleType.log"));
        }

        [Theory]
        [InlineData("src/instDetectClusterType", V14)]
        [InlineData("src/instDetectClusterType.SingleFile", V14)]
        [InlineData("src/instDetectClusterType", null)]
        [InlineData("src/instDetectClusterType.SingleFile", null)]
        public void GetClusterTypeOfTheServerThisMachineRuns(string folder, string key)
        {
            // GetClusterType is checked with the v14 key and with no Exchange key at all.
            string[] keys = key == null ? new string[0] : new[] { key };
            // This machine's name is upper-cased as CMS01's second node, so the node lookup must
            // ignore case. Without an argument, the program finds CMS01 through that node.
            // NonShared storage gives 0 and is logged as ccr and a normal server. OTHER01, whose
            // node is elsewhere, and an unknown name both give -1.
            var nonShared = new Host(folder, Org(Environment.MachineName.ToUpperInvariant(), "NonShared"), keys);
            Assert.Equal(0, nonShared.Run("GetClusterType"));
            Assert.Equal(0, nonShared.Run("GetClusterType", "cms01"));
            Assert.Equal(-1, nonShared.Run("GetClusterType", "OTHER01"));
            Assert.Equal(-1, nonShared.Run("GetClusterType", "NOSUCH"));
            string log = nonShared.Log("instDetectClusterType.log");
            Assert.Contains("node name:" + Environment.MachineName.ToUpperInvariant() + " <Heartbeat=Online; PreferenceOrder=1>", log);
            Assert.Contains("[dbg] [program.cs] cluster type is ccr", log);
            Assert.Contains("[msg] [program.cs] this is a normal server", log);

            // Shared storage on the cluster that holds this machine gives 1.
            var shared = new Host(folder, Org(Environment.MachineName, "Shared"), keys);
            Assert.Equal(1, shared.Run("GetClusterType", "CMS01"));

            // When no cluster lists this machine as a node, a call without a server name gives -1.
            var notHere = new Host(folder, Org("somewhere-else", "Shared"), keys);
            Assert.Equal(-1, notHere.Run("GetClusterType"));
        }
    }
}
