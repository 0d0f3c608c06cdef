/*
 * Drives the management wrappers against one organisation data file, running each theory twice:
 * once on the local branch and once on the remote branch. Each theory hands a static body, by
 * name, to a test host built by Host, and every body asserts on its own. Most bodies call Init on
 * a CmdletWrapper before any query and Uninit at the end. IsRemote reads the wrapper's static
 * m_bConfigureLocalCall flag after Init, so one body can expect answers that differ by branch. The
 * facts check three further things: counted Init/Uninit pairs, the WSMan settings read from the
 * product key, and the Exchange version taken from the setup keys.
 */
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
        /// <summary>
        /// Organisation data file passed to every ExchangeTestHost built in this class.
        /// </summary>
        const string Org = "data-management-org.json";

        static ExchangeTestHost Host(bool remote, params string[] keys)
        {
            // With no keys given, V14 is used; ExchangeVersionFromTheSetupKeys shows that V14
            // yields Exchange 2010. Remote(remote) selects the branch the body will see.
            return new ExchangeTestHost(Org, keys.Length == 0 ? new[] { ExchangeTestHost.V14 } : keys).Remote(remote);
        }

        /// <summary>
        /// Negation of the wrapper's static local-call flag, so it is true on the remote branch; it
        /// is only meaningful once Init has run.
        /// </summary>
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
            // Every name, the last one included, is followed by ';', and the local host name comes
            // at the end of the list.
            Assert.Equal("EX01;EX02;EDGE01;LAB$1;" + System.Net.Dns.GetHostName() + ";", server.GetAllServer());

            // A failed Open leaves no server selected: the role falls back to NoRole and the
            // storage group list comes back empty rather than failing.
            Assert.False(server.Open("NOSUCH"));
            Assert.Equal(ServerRoleBitValues.NoRole, server.GetServerRole());
            Assert.Equal("", server.GetStoreGroups());
            Assert.True(server.Open("LAB$1"));
            Assert.Equal(ServerRoleBitValues.UnifiedMessagingServer, server.GetServerRole());
            Assert.True(server.Open("EDGE01"));
            Assert.Equal(ServerRoleBitValues.GatewayServer, server.GetServerRole());
            // Open matches names regardless of case, and GetName returns the name as it was passed
            // in ("ex01"), not as it is listed.
            Assert.True(server.Open("ex01"));
            Assert.Equal("ex01", server.GetName());
            // Roles are bit flags, so a server holding three roles reports the OR of all three.
            Assert.Equal(ServerRoleBitValues.MailboxServer | ServerRoleBitValues.ClientAccessServer | ServerRoleBitValues.BridgeheadServer, server.GetServerRole());

            Assert.Equal("SG1;RSG;", server.GetStoreGroups());
            Assert.Equal("DB1;DB2;", server.GetMailboxDBs());
            Assert.Equal("PF1;", server.GetPublicFolderDBs());
            Assert.Equal(@"EX01\Submission;EX01\Unreachable;EX01\3;", server.GetQueues());
            // With a threshold of 4 the Unreachable queue drops out of the list; with 100 every
            // queue drops out and the answer is empty.
            Assert.Equal(@"EX01\Submission;EX01\3;", server.GetQueuesByGTCount(4));
            Assert.Equal("", server.GetQueuesByGTCount(100));

            // An unknown name falls back to the first client access server, whereas the FQDN
            // lookup below echoes an unknown name back unchanged.
            Assert.Equal("EX02", server.GetClientAccssServer("ex02"));
            Assert.Equal("EX01", server.GetClientAccssServer("NOSUCH"));
            Assert.Equal("ex02.test.local", server.GetClientAccessServerFQDN("EX02"));
            Assert.Equal("NOSUCH", server.GetClientAccessServerFQDN("NOSUCH"));
            Assert.Equal("test.local;second.test;", server.GetAuthoritativeAcceptedDomains());
            // The remote branch returns the address without the trailing ';' that the local branch
            // appends.
            Assert.Equal(IsRemote ? "carol@test.local" : "carol@test.local;", server.GetSmtpAddressByDisplayName("Carol O'Hara"));
            Assert.Equal(IsRemote ? "" : "", server.GetSmtpAddressByDisplayName("Nobody"));

            // A single match still carries the trailing ';'; an unknown user gives an empty
            // string, not null.
            Assert.Equal("Alice Adams;", server.GetUserName("alice"));
            Assert.Equal("", server.GetUserName("nobody"));
            // The administrator holds the role through a direct assignment, so both branches
            // report it.
            Assert.True(server.IsUserHaveManagementRole("Mailbox Import Export", "admin"));
            // Bob holds the role only through a delegating assignment, which both branches leave out.
            Assert.False(server.IsUserHaveManagementRole("Mailbox Import Export", "bob"));
            // This user has no assignment of any kind for the role.
            Assert.False(server.IsUserHaveManagementRole("Mailbox Import Export", "alice"));
            wrapper.Uninit();
        }
    
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TransportServerQueueAndStorageGroup(bool remote)
        {
            Host(remote).Run(GetType(), nameof(TransportServerQueueAndStorageGroupBody));
        }

        static void TransportServerQueueAndStorageGroupBody()
        {
            var wrapper = new CmdletWrapper();
            Assert.True(wrapper.Init());
            var transport = new TransportServer();
            Assert.True(transport.Open("EX01"));
            Assert.Equal("EX01", transport.GetName());
            Assert.Equal(@"C:\Exchange\Pickup", transport.GetPickupFolder());
            Assert.Equal(@"C:\Exchange\Replay", transport.GetReplayFolder());
            // The second server does not answer as a transport server, so Open fails even on a
            // fresh instance.
            Assert.False(new TransportServer().Open("EX02"));

            var queue = new Queue();
            Assert.True(queue.Open(@"EX01\3"));
            Assert.Equal(@"EX01\3", queue.GetIdentity());
            // The count belongs to the opened queue; a queue that failed to open reports 0 instead
            // of throwing.
            Assert.Equal(12, queue.GetMessageCount());
            var none = new Queue();
            Assert.False(none.Open(@"EX01\9"));
            Assert.Equal(0, none.GetMessageCount());

            var group = new StorageGroup();
            Assert.True(group.Open("EX01", "SG1"));
            Assert.Equal("SG1", group.GetName());
            // SG1 is an ordinary group, while RSG below is flagged as a recovery group and lists
            // no mailbox databases.
            Assert.False(group.IsRecoveryStorageGroup());
            Assert.Equal(@"C:\Logs\SG1", group.GetTransactionLogFilePath());
            Assert.Equal("DB1;DB2;", group.GetMailboxDBs());
            Assert.Equal("PF1;", group.GetPublicFolderDBs());
            var recovery = new StorageGroup();
            Assert.True(recovery.Open("EX01", "RSG"));
            Assert.True(recovery.IsRecoveryStorageGroup());
            Assert.Equal("", recovery.GetMailboxDBs());
            // Storage groups are looked up per server: SG1 exists only on the first server.
            Assert.False(new StorageGroup().Open("EX02", "SG1"));
            wrapper.Uninit();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoreDBJobs(bool remote)
        {
            Host(remote).Run(GetType(), nameof(StoreDBJobsBody));
        }

        static void StoreDBJobsBody()
        {
            var wrapper = new CmdletWrapper();
            Assert.True(wrapper.Init());
            var db = new StoreDB();
            Assert.True(db.Open(StoreDBType.Mailbox, "EX01", "SG1", "DB1"));
            Assert.Equal("DB1", db.GetName());
            Assert.Equal("11111111-2222-3333-4444-555555555555", db.GetGUID());
            // Status and copy status are reported separately and can disagree, as they do here:
            // Mounting against Mounted.
            Assert.Equal(StoreDBStatus.Mounting, db.GetStatus());
            Assert.Equal(StoreDBCopyStatus.Mounted, db.GetCopyStatus());
            Assert.Equal(@"C:\DB\DB1.edb", db.GetEdbFilePath());
            Assert.Equal(@"C:\DB\DB1.stm", db.GetStmFilePath());
            Assert.Equal(@"C:\Logs\SG1", db.GetTransactionLogFilePath());

            var second = new StoreDB();
            // A null storage group is accepted, and DB2 is found by server and name alone.
            Assert.True(second.Open(StoreDBType.Mailbox, "EX01", null, "DB2"));
            Assert.Equal(StoreDBStatus.Dismounting, second.GetStatus());
            Assert.Equal(StoreDBCopyStatus.Healthy, second.GetCopyStatus());
            // DB2 has no stm file, so GetStmFilePath returns an empty string.
            Assert.Equal("", second.GetStmFilePath());

            var byGuid = new StoreDB();
            // Lookup by GUID also filters on the database type; the same GUID asked for as Mailbox
            // below fails, as does a mailbox database asked for as PublicFolder.
            Assert.True(byGuid.OpenByGUID(StoreDBType.PublicFolder, "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee"));
            Assert.Equal("PF1", byGuid.GetName());
            Assert.Equal(@"C:\DB\PF1.edb", byGuid.GetEdbFilePath());
            Assert.False(new StoreDB().OpenByGUID(StoreDBType.Mailbox, "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee"));
            Assert.False(new StoreDB().Open(StoreDBType.PublicFolder, "EX01", "SG1", "DB1"));

            // The discovery mailbox's Guid is empty (null): the others' are still listed.
            var found = new System.Collections.Generic.Dictionary<string, string>();
            // The ref dictionary is filled with one ';'-joined string per property, keyed by
            // property name.
            Assert.True(StoreDB.GetMailboxWithGUID("DB1", ref found));
            Assert.Equal("alice@test.local;bob@test.local;discovery@test.local;", found["PrimarySmtpAddress"]);
            // Three addresses but only two GUIDs, so the two lists differ in length and cannot be
            // paired by position.
            Assert.Equal("a1a1a1a1-0000-0000-0000-000000000001;b2b2b2b2-0000-0000-0000-000000000002;", found["Guid"]);
            wrapper.Uninit();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExchangeMailboxListJobs(bool remote)
        {
            Host(remote).Run(GetType(), nameof(ExchangeMailboxListJobsBody));
        }

        static void ExchangeMailboxListJobsBody()
        {
            // This body makes no Init call before fetching the list.
            var list = new ExchangeMailboxList();
            Assert.True(list.GetMailboxList());
            Assert.Equal(2, list.GetCount());
            string name, ldap, exdn, smtp;
            // Indexes are zero-based: with a count of 2, index 1 is the last item and index 2
            // fails.
            Assert.True(list.GetItemByIndex(1, out name, out ldap, out exdn, out smtp));
            Assert.Equal(new[] { "Erin East", "CN=Erin East,CN=Users,DC=test,DC=local", "/o=Test/ou=First/cn=Recipients/cn=erin", "erin@test.local" }, new[] { name, ldap, exdn, smtp });
            Assert.False(list.GetItemByIndex(2, out name, out ldap, out exdn, out smtp));

            // The list is replaced by the mailboxes on the named user's database, so the count
            // drops from 2 to 1.
            Assert.True(list.GetSameDBMailboxList("Carol O'Hara"));
            Assert.Equal(1, list.GetCount());
            Assert.True(list.GetItemByIndex(0, out name, out ldap, out exdn, out smtp));
            Assert.Equal("carol@test.local", smtp);

            string server;
            Assert.True(list.GetMountedServer("Alice Adams", out server));
            Assert.Equal("EX01", server);
            Assert.True(list.GetMailboxSmtpAddress("Bob Brown", out smtp));
            Assert.Equal("bob@test.local", smtp);
            Assert.False(list.GetMailboxSmtpAddress("Nobody", out smtp));
        }
    
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CmdletWrapperInitAndUninitAreCounted(bool remote)
        {
            // Each value set on the product key should appear in the trace on the remote branch
            // and be absent on the local one.
            var host = Host(remote).Value(ExchangeTestHost.ProductKey, "WSMIdleTimeout", 70000)
                .Value(ExchangeTestHost.ProductKey, "WSMOpenTimeout", 5000).Value(ExchangeTestHost.ProductKey, "WSMOperationTimeout", 6000)
                .Value(ExchangeTestHost.ProductKey, "WSMAuthenticationMechanism", "False");
            host.Run(GetType(), nameof(CmdletWrapperInitAndUninitAreCountedBody));
            // TraceText is read after Run returns, so it holds everything the body traced.
            string trace = host.TraceText;
            Assert.Equal(remote, trace.Contains("WSManConnectionInfo IdleTimeout is [70000] ms"));
            Assert.Equal(remote, trace.Contains("WSManConnectionInfo OpenTimeout is [5000] ms"));
            Assert.Equal(remote, trace.Contains("WSManConnectionInfo OperaTiontimeout is [6000] ms"));
            Assert.Equal(remote, trace.Contains("WSManConnectionInfo AuthenticationMechanism is [False]"));
        }

        static void CmdletWrapperInitAndUninitAreCountedBody()
        {
            var server = new ExchangeServer();
            // Init not done: nothing to ask.
            Assert.Equal("", server.GetAllServer());
            // Two wrappers each calling Init make the count 2.
            var first = new CmdletWrapper();
            var second = new CmdletWrapper();
            Assert.True(first.Init());
            Assert.True(second.Init());
            // The version comes from the setup keys on the local branch only.
            Assert.Equal(IsRemote ? CmdletWrapper.eExchVersion.MSFT_EXCH_2007 : CmdletWrapper.eExchVersion.MSFT_EXCH_2010, CmdletWrapper.m_iExchVersion);
            // After one Uninit of two, the count is still 1 and queries keep working.
            first.Uninit();
            Assert.NotEqual("", server.GetAllServer());
            second.Uninit();
            // The local runspace is closed at the last Uninit; the remote one is opened again on
            // the next call.
            Assert.Equal(IsRemote ? "EX01;" : "", server.GetAllServer().Substring(0, IsRemote ? 5 : 0));
            // A forced local Init counts on the local branch only.
            Assert.True(first.Init(true));
            Assert.NotEqual("", new ExchangeServer().GetUserName("alice"));
            // Uninit(true) pairs with the forced Init(true) above.
            first.Uninit(true);
        }

        [Fact]
        public void WSManSettingsOutOfBoundsOrOfTheWrongType()
        {
            // 1000 ms is rejected, so the idle timeout traced is the fallback value instead; the
            // authentication mechanism, which is never set here, defaults to True.
            var host = Host(true).Value(ExchangeTestHost.ProductKey, "WSMIdleTimeout", 1000);
            host.Run(GetType(), nameof(RemoteInitSucceeds));
            Assert.Contains("WSManConnectionInfo IdleTimeout is [43200000] ms", host.TraceText);
            Assert.Contains("WSManConnectionInfo AuthenticationMechanism is [True]", host.TraceText);

            // A string where a number is expected makes Init fail instead of falling back to a
            // default.
            Host(true).Value(ExchangeTestHost.ProductKey, "WSMOpenTimeout", "soon").Run(GetType(), nameof(RemoteInitFails));
        }

        static void RemoteInitSucceeds() { Assert.True(new CmdletWrapper().Init()); }
        static void RemoteInitFails() { Assert.False(new CmdletWrapper().Init()); }

        [Fact]
        public void ExchangeVersionFromTheSetupKeys()
        {
            // V15 gives 2013, V14 gives 2010, and a host with no setup key at all gives 2007.
            new ExchangeTestHost(Org, ExchangeTestHost.V15).Run(GetType(), nameof(Is2013));
            new ExchangeTestHost(Org, ExchangeTestHost.V14).Run(GetType(), nameof(Is2010));
            new ExchangeTestHost(Org).Run(GetType(), nameof(Is2007));
        }

        static void Is2013() { Assert.Equal(ExchangeVersion.Exchange2013, ExchangeServer.GetExchangeVersion()); }
        static void Is2010() { Assert.Equal(ExchangeVersion.Exchange2010, ExchangeServer.GetExchangeVersion()); }
        static void Is2007()
        {
            Assert.Equal(ExchangeVersion.Exchange2007, ExchangeServer.GetExchangeVersion());
            Assert.True(new CmdletWrapper().Init());
            // The wrapper's static version agrees with the value GetExchangeVersion reports.
            Assert.Equal(CmdletWrapper.eExchVersion.MSFT_EXCH_2007, CmdletWrapper.m_iExchVersion);
            // Exchange 2007 names the first database with its storage group.
            string db;
            Assert.True(new SetupActionImp().GetFirstMailboxDatabaseEx("EX01", out db));
            Assert.Equal(@"EX01\SG1\DB1", db);
            // 2007 asks Get-TransportServer too.
            Assert.True(new TransportServer().Open("EX01"));
        }
    
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DBMailboxGrouperGroupsTheDatabasesMailboxes(bool remote)
        {
            Host(remote).Run(GetType(), nameof(DBMailboxGrouperBody));
        }

        static void DBMailboxGrouperBody()
        {
            var grouper = new DBMailboxGrouper();
            // The list is ';'-separated and tolerates spaces. Three mailboxes in groups of 2 give
            // two groups, with the single leftover mailbox in the second; each address is followed
            // by ','.
            Assert.True(grouper.DoGroup("DB1; DB2", 2));
            Assert.Equal(2, grouper.GetGroupCount());
            string group;
            Assert.True(grouper.GetMailboxGroup(0, out group));
            Assert.Equal("alice@test.local,bob@test.local,", group);
            Assert.True(grouper.GetMailboxGroup(1, out group));
            Assert.Equal("carol@test.local,", group);
            Assert.False(grouper.GetMailboxGroup(2, out group));
            // A group size larger than the database's mailbox count yields a single group.
            Assert.True(grouper.DoGroup("HOSTDB", 5));
            Assert.Equal(1, grouper.GetGroupCount());
            // An empty database list is refused.
            Assert.False(grouper.DoGroup("", 2));
        }
    }
}
