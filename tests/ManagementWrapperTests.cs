using System;
using AlmeZo.ZALVINEX.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Exchange management wrappers as the product's COM caller uses them, on the local branch
    /// (the Exchange snap-in) and the remote branch (EWSLocalCall = "0": WSMan to
    /// http://&lt;machine&gt;/PowerShell). Each job runs in a fresh application domain.
    /// </summary>
    public class ManagementWrapperTests
    {
        const string Org = "data-management-org.json";

        static ExchangeTestHost Host(bool remote, params string[] keys)
        {
            return new ExchangeTestHost(Org, keys.Length == 0 ? new[] { ExchangeTestHost.V14 } : keys).Remote(remote);
        }

        static bool IsRemote { get { return !CmdletWrapper.m_bConfigureLocalCall; } }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExchangeServerJobs(bool remote)
        {
            Host(remote).Run(GetType(), nameof(ExchangeServerJobsBody));
        }

        static void ExchangeServerJobsBody()
        {
            var wrapper = new CmdletWrapper();
            Assert.True(wrapper.Init());
            var server = new ExchangeServer();
            Assert.Equal("EX01;EX02;EDGE01;LAB$1;", server.GetAllServer());

            Assert.False(server.Open("NOSUCH"));
            Assert.Equal(ServerRoleBitValues.NoRole, server.GetServerRole());
            Assert.Equal("", server.GetStoreGroups());
            Assert.True(server.Open("LAB$1"));
            Assert.Equal(ServerRoleBitValues.UnifiedMessagingServer, server.GetServerRole());
            Assert.True(server.Open("EDGE01"));
            Assert.Equal(ServerRoleBitValues.GatewayServer, server.GetServerRole());
            Assert.True(server.Open("ex01"));
            Assert.Equal("ex01", server.GetName());
            Assert.Equal(ServerRoleBitValues.MailboxServer | ServerRoleBitValues.ClientAccessServer | ServerRoleBitValues.BridgeheadServer, server.GetServerRole());

            Assert.Equal("SG1;RSG;", server.GetStoreGroups());
            Assert.Equal("DB1;DB2;", server.GetMailboxDBs());
            Assert.Equal("PF1;", server.GetPublicFolderDBs());
            Assert.Equal(@"EX01\Submission;EX01\Unreachable;EX01\3;", server.GetQueues());
            Assert.Equal(@"EX01\Submission;EX01\3;", server.GetQueuesByGTCount(4));
            Assert.Equal("", server.GetQueuesByGTCount(100));

            Assert.Equal("EX02", server.GetClientAccssServer("ex02"));
            Assert.Equal("EX01", server.GetClientAccssServer("NOSUCH"));
            Assert.Equal("ex02.test.local", server.GetClientAccessServerFQDN("EX02"));
            Assert.Equal("NOSUCH", server.GetClientAccessServerFQDN("NOSUCH"));
            Assert.Equal("test.local;second.test;", server.GetAuthoritativeAcceptedDomains());
            Assert.Equal(IsRemote ? "bob@test.local" : "bob@test.local;", server.GetSmtpAddressByDisplayName("Bob Brown"));
            Assert.Equal(IsRemote ? "" : "", server.GetSmtpAddressByDisplayName("Nobody"));

            Assert.Equal("Alice Adams;", server.GetUserName("alice"));
            Assert.Equal("", server.GetUserName("nobody"));
            Assert.True(server.IsUserHaveManagementRole("Mailbox Import Export", "admin"));
            // Bob holds the role only through a delegating assignment, which the local branch
            // leaves out and the remote branch does not.
            Assert.Equal(IsRemote, server.IsUserHaveManagementRole("Mailbox Import Export", "bob"));
            Assert.False(server.IsUserHaveManagementRole("Mailbox Import Export", "alice"));
            wrapper.Uninit();
        }
    }
}
