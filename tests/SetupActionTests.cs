using System;
using System.Linq;
using AlmeZo.ZALVINEX.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>SetupActionImp, as setup calls it: always on the local branch.</summary>
    public class SetupActionTests
    {
        static ExchangeTestHost Host()
        {
            // The changes the bodies make to the org data show in OrgJson afterwards.
            return new ExchangeTestHost("data-management-org.json", ExchangeTestHost.V14);
        }

        [Fact]
        public void TransportAgentInstallEnableDisablePriorityUninstall()
        {
            var host = Host();
            host.Run(GetType(), nameof(TransportAgentBody));
            // Uninstall removed the agent from the org data, not just disabled it.
            Assert.DoesNotContain("ZALVINEX Agent", host.OrgJson);
        }

        static void TransportAgentBody()
        {
            var setup = new SetupActionImp();
            Assert.True(setup.InstallTransportAgent("ZALVINEX Agent", "AlmeZo.ZALVINEX.hookE12TransportAgent.hookE12RoutingAgentFactory", "/opt/zalvinex/hookE12TransportAgent.dll"));
            // A second install under the same name fails, whatever the factory or path.
            Assert.False(setup.InstallTransportAgent("ZALVINEX Agent", "Other", "/x.dll"));
            Assert.True(setup.EnableTransportAgent("ZALVINEX Agent"));
            Assert.True(setup.SetTransportAgentPriority("ZALVINEX Agent", 3));
            Assert.True(setup.ExecutePSCommand("if (-not (Get-TransportAgent 'ZALVINEX Agent').Enabled) { throw 'not enabled' }"));
            // GetClusterType runs the command and gives the named property as a string, so
            // priorities and flags compare as "3" and "False".
            Assert.Equal("3", setup.GetClusterType("Get-TransportAgent -Identity 'ZALVINEX Agent'", "Priority"));
            Assert.True(setup.DisableTransportAgent("ZALVINEX Agent"));
            Assert.Equal("False", setup.GetClusterType("Get-TransportAgent -Identity 'ZALVINEX Agent'", "Enabled"));
            Assert.True(setup.UninstallTransportAgent("ZALVINEX Agent"));
            // A second uninstall fails because the agent is gone.
            Assert.False(setup.UninstallTransportAgent("ZALVINEX Agent"));
            Assert.False(setup.EnableTransportAgent("nosuch"));
            // An error from the command makes ExecutePSCommand return false, and the throw checks
            // in these tests rely on this.
            Assert.False(setup.ExecutePSCommand("Get-ExchangeServer -NoSuchParameter 1"));
        }

        [Fact]
        public void EuqMailboxAndDatabase()
        {
            var host = Host();
            host.Run(GetType(), nameof(EuqMailboxBody));
            string org = host.OrgJson;
            // The report database made for this machine stays, and the second mailbox is gone.
            Assert.Contains("EUQ_ReportDatabase_" + Environment.MachineName, org);
            Assert.DoesNotContain("EUQ_SECOND", org);
        }

        static void EuqMailboxBody()
        {
            var setup = new SetupActionImp();
            string db;
            Assert.True(setup.GetFirstMailboxDatabaseEx("EX01", out db));
            Assert.Equal("DB1", db);
            // A server with no database gives false.
            Assert.False(setup.GetFirstMailboxDatabaseEx("EX02", out db));
            Assert.True(setup.GetFirstMailboxDatabase(out db));
            Assert.Equal("HOSTDB", db);

            // The user exists: Enable-Mailbox, in the report database made for this machine.
            Assert.True(setup.CreateEUQMailbox("EUQ_REPORT", "test.local", "Users"));
            // The report database is named "EUQ_ReportDatabase_" plus the machine name, and it
            // ends up mounted.
            Assert.Equal("EUQ_ReportDatabase_" + Environment.MachineName, setup.GetClusterType("Get-Mailbox EUQ_REPORT", "Database"));
            Assert.Equal("True", setup.GetClusterType("Get-MailboxDatabase EUQ_ReportDatabase_" + Environment.MachineName + " -Status", "Mounted"));
            // A second database creation finds the first.
            Assert.True(setup.CreateEUQMailboxDatabase(out db));
            Assert.Equal("EUQ_ReportDatabase_" + Environment.MachineName, db);

            // No such user: New-Mailbox, a room; the Ex form also lifts RPC encryption and grants SYSTEM.
            string euq = "EUQ_" + System.Net.Dns.GetHostName();
            Assert.True(setup.CreateEUQMailboxEx(euq, "test.local", "OU=EUQ", "EX02"));
            Assert.Equal("RoomMailbox", setup.GetClusterType("Get-Mailbox " + euq, "RecipientTypeDetails"));
            Assert.Equal(euq + "@test.local", setup.GetClusterType("Get-Mailbox " + euq, "PrimarySmtpAddress"));
            Assert.Equal("False", setup.GetClusterType("Get-RpcClientAccess -Server EX02", "EncryptionRequired"));
            // The Ex form grants SYSTEM on the new mailbox.
            Assert.Equal("SYSTEM", setup.GetClusterType("Get-MailboxPermission " + euq, "User"));

            Assert.True(setup.AddPermissionToEUQMailbox(euq, "Administrator"));
            Assert.True(setup.ExecutePSCommand("if (-not (Get-MailboxPermission " + euq + " -User Administrator)) { throw 'no right' }"));
            Assert.True(setup.RemovePermissionToEUQMailbox(euq, "Administrator"));
            // Removing a right that is not held fails.
            Assert.False(setup.RemovePermissionToEUQMailbox(euq, "Administrator"));
            Assert.False(setup.AddPermissionToEUQMailbox("nosuch", "Administrator"));

            Assert.True(setup.CreateEUQMailboxEx("EUQ_SECOND", "test.local", "OU=EUQ", "EX02"));
            Assert.True(setup.DeleteEUQMailbox("EUQ_SECOND"));
            Assert.False(setup.DeleteEUQMailbox("EUQ_SECOND"));
            // Deleting the mailbox also removes the AD user.
            Assert.False(setup.IsADUserExist("EUQ_SECOND"));
        }

        [Fact]
        public void PrivilegesImpersonationAndEncryption()
        {
            var host = Host();
            host.Run(GetType(), nameof(PrivilegesBody));
            // Removal took the impersonation assignment out of the org data.
            Assert.DoesNotContain("ZalvinexImpersonate", host.OrgJson);
        }

        static void PrivilegesBody()
        {
            var setup = new SetupActionImp();
            Assert.True(setup.IsAccountHasExchangeAdminPrivilege("admin"));
            Assert.False(setup.IsAccountHasExchangeAdminPrivilege("viewer"));
            Assert.False(setup.IsAccountHasExchangeAdminPrivilege("nobody"));

            Assert.True(setup.AddImpersonatePrivilegeForExchangeServerGroup());
            // The assignment is named ZalvinexImpersonate and given to the Exchange Servers group,
            // and adding it twice fails.
            Assert.Equal("Exchange Servers", setup.GetClusterType("Get-ManagementRoleAssignment ZalvinexImpersonate", "RoleAssigneeName"));
            Assert.False(setup.AddImpersonatePrivilegeForExchangeServerGroup());
            Assert.True(setup.RemoveImpersonatePrivilegeForExchangeServerGroup());
            Assert.False(setup.RemoveImpersonatePrivilegeForExchangeServerGroup());

            // No EUQ mailbox for this host yet: no server.
            Assert.Equal("", setup.GetNonRPCEncryptionRequiredClientAccessServer());
            Assert.True(setup.ExecutePSCommand("New-Mailbox -Name EUQ_" + System.Net.Dns.GetHostName() + " -Database HOSTDB"));
            // With the EUQ mailbox for this host in place, EX02 is named, and its RPC encryption
            // reads off afterwards.
            Assert.Equal("EX02", setup.GetNonRPCEncryptionRequiredClientAccessServer());
            Assert.Equal("False", setup.GetClusterType("Get-RpcClientAccess -Server EX02", "EncryptionRequired"));

            // This host starts with RPC encryption required.
            Assert.Equal("True", setup.GetClusterType("Get-RpcClientAccess -Server " + System.Net.Dns.GetHostName(), "EncryptionRequired"));
            Assert.True(setup.DisableCASEncryption(System.Net.Dns.GetHostName()));
            Assert.Equal("False", setup.GetClusterType("Get-RpcClientAccess -Server " + System.Net.Dns.GetHostName(), "EncryptionRequired"));
            // Mailbox servers report clustered storage as Disabled.
            Assert.Equal("Disabled", setup.GetClusterType("Get-MailboxServer | select name,clusteredstoragetype", "ClusteredStorageType"));
        }
    }
}
