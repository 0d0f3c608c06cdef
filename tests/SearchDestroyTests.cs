/*
 * Checks SearchDestroy's discovery and filter lookups on both runspace branches, and its mailbox
 * searches and exports on the local branch only. The searches and exports take credentials and the
 * server FQDN on every call. Before searching, PutMessages writes .eml files under the mailboxes
 * folder of EXCHANGE_STANDIN_DIR, one directory per mailbox and folder path. Results are checked
 * through the returned counts and statuses and by reading the folder trees that copies and exports
 * create.
 */
using System;
using System.IO;
using System.Linq;
using AlmeZo.ZALVINEX.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SearchDestroy as the product's COM caller uses it: the lookups on CmdletWrapper's local or
    /// remote runspace, the searches and exports through WSMan runspaces opened with the given
    /// credentials.
    /// </summary>
    public class SearchDestroyTests
    {
        /// <summary>
        /// Server FQDN passed to every search and export call.
        /// </summary>
        const string Fqdn = "ex01.test.local";

        static ExchangeTestHost Host(bool remote)
        {
            return new ExchangeTestHost("data-search-org.json", ExchangeTestHost.V14).Remote(remote);
        }

        /// <summary>
        /// Root folder of the mailbox contents: one subfolder per mailbox, then per folder path.
        /// </summary>
        static string Store { get { return Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR"), "mailboxes"); } }

        static void Put(string mailbox, string folder, string from, string to, string subject, string body)
        {
            string dir = Path.Combine(Store, mailbox, folder);
            Directory.CreateDirectory(dir);
            // Each file gets a new GUID in "N" format as its name, so repeated calls never
            // overwrite each other.
            File.WriteAllText(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".eml"), "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject +
                "\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\n\r\n" + body + "\r\n");
        }

        static void PutMessages()
        {
            // Three of the four messages mention "invoice" in the subject or body, one of them in
            // an archive mailbox; only the second message does not.
            Put("alice@test.local", "primary/Top of Information Store/Inbox", "bob@test.local", "alice@test.local", "Invoice March", "Please pay");
            Put("alice@test.local", "primary/Top of Information Store/Sent Items", "alice@test.local", "bob@test.local", "Lunch", "Noon?");
            Put("bob@test.local", "primary/Top of Information Store/Inbox", "carol@test.local", "bob@test.local", "April", "The invoice is late");
            Put("bob@test.local", "archive/Top of Information Store/Inbox", "alice@test.local", "bob@test.local", "Old invoice", "Paid");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DiscoveryLookups(bool remote)
        {
            Host(remote).Run(GetType(), nameof(DiscoveryBody));
        }

        static void DiscoveryBody()
        {
            var sd = new SearchDestroy();
            string value, error;
            Assert.True(sd.GetDiscoveryGroupMembers(10, out value, out error));
            Assert.Equal("admin@test.local;", value);
            Assert.True(sd.GetDiscoveryMailboxes(10, out value, out error));
            Assert.Equal("discovery@test.local;", value);
            Assert.True(sd.GetDiscoveryHasFullPermissionOfMailbox("alice@test.local", "Discovery Management"));
            Assert.False(sd.GetDiscoveryHasFullPermissionOfMailbox("bob@test.local", "Discovery Management"));
            Assert.Equal("EX03", sd.GetDiscoveryCASName("discovery@test.local"));
            Assert.Equal("", sd.GetDiscoveryCASName("nobody@test.local"));
            // The script throws if encryption is still required on that server, so a true result
            // means it is off after the lookups above.
            Assert.True(new SetupActionImp().ExecutePSCommand("if ((Get-RpcClientAccess -Server EX03).EncryptionRequired) { throw 'still required' }"));
            int concurrency, mailboxes;
            Assert.True(sd.GetDiscoveryThrottling("discovery@test.local", out concurrency, out mailboxes));
            Assert.Equal(new[] { 3, int.MaxValue }, new[] { concurrency, mailboxes });
            Assert.True(sd.GetDiscoveryThrottling("alice@test.local", out concurrency, out mailboxes));
            Assert.Equal(new[] { 2, 5000 }, new[] { concurrency, mailboxes });
            // Carol's own policy sets no discovery limits: the Global one answers.
            Assert.True(sd.GetDiscoveryThrottling("carol@test.local", out concurrency, out mailboxes));
            Assert.Equal(new[] { 2, 5000 }, new[] { concurrency, mailboxes });
            Assert.True(sd.GetUserHasMailboxExportRole("admin", out error));
            Assert.False(sd.GetUserHasMailboxExportRole("alice", out error));
            sd.UninitSD();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FiltersAndLookups(bool remote)
        {
            Host(remote).Run(GetType(), nameof(FiltersBody));
        }

        static void FiltersBody()
        {
            var sd = new SearchDestroy();
            string value, error;
            // The surrounding spaces in the filter text are ignored.
            Assert.True(sd.FilterMailboxes(10, " Ali ", out value, out error));
            Assert.Equal("alice@test.local;", value);
            // The discovery mailbox does not appear among the results.
            Assert.True(sd.FilterMailboxes(10, "dis", out value, out error));
            Assert.Equal("", value);
            Assert.True(sd.FilterMailboxes(1, "test", out value, out error));
            Assert.Equal("", value);
            Assert.False(sd.FilterMailboxes(10, "al", out value, out error));
            Assert.True(sd.FilterDistributionGroups(10, "sal", out value, out error));
            Assert.Equal("sales@test.local;", value);
            // Wildcards in the filter are passed through as given.
            Assert.True(sd.FilterDatabase(10, "*DB*", out value, out error));
            Assert.Equal("DB1;DB2;", value);

            Assert.True(sd.GetMailboxIsexist("alice@test.local"));
            Assert.False(sd.GetMailboxIsexist("nobody@test.local"));
            Assert.True(sd.GetMailboxDatabaseIsExist("carol@test.local"));
            Assert.False(sd.GetMailboxDatabaseIsExist("nobody@test.local"));
            Assert.True(sd.GetMailboxDBIsmounted("alice@test.local"));
            // The third user's database is not mounted, yet the mounted-server lookup below still
            // names its server.
            Assert.False(sd.GetMailboxDBIsmounted("carol@test.local"));
            string server;
            Assert.True(sd.GetMailboxMountedServer("carol@test.local", out server));
            Assert.Equal("EX01", server);
            string dn;
            Assert.True(sd.GetMailboxDNByDisplayName("Alice Adams", false, out dn));
            Assert.Equal("/o=Test/ou=First/cn=Recipients/cn=alice", dn);
            // Passing true appends "/guid=" and the mailbox GUID to the DN.
            Assert.True(sd.GetMailboxDNByDisplayName("Alice Adams", true, out dn));
            Assert.Equal("/o=Test/ou=First/cn=Recipients/cn=alice/guid=a1a1a1a1-1111-1111-1111-111111111111", dn);
            Assert.False(sd.GetMailboxDNByDisplayName("Nobody", false, out dn));
            int count;
            // The count is summed over both databases in the ';'-separated list.
            Assert.True(sd.GetDatabaseMailboxCount("DB1;DB2", out count, out error));
            Assert.Equal(4, count);
            sd.UninitSD();
        }

        [Fact]
        public void MailboxSearchAndExport()
        {
            Host(false).Run(GetType(), nameof(SearchBody));
        }

        static void SearchBody()
        {
            PutMessages();
            var sd = new SearchDestroy();
            string error, status, number, size, errors;
            // Exchange 2010, estimate only, two source mailboxes.
            Assert.True(sd.NewMailboxSearch(false, "admin", "TEST", "P@ss", Fqdn, true, "Estimate", "invoice", "", "", "", "", "",
                "alice@test.local, bob@test.local", "discovery@test.local", out error));
            Assert.True(sd.GetMailboxSearch("admin", "TEST", "P@ss", Fqdn, true, "Estimate", out status, out number, out size, out errors, out error));
            Assert.Equal("Succeeded", status);
            // Three matches: the subject, body and archive hits on "invoice" counted in
            // PutMessages.
            Assert.Equal("3", number);
            // An estimate-only search creates no result folder in the discovery mailbox.
            Assert.False(Directory.Exists(Path.Combine(Store, "discovery@test.local", "primary", "Top of Information Store", "Estimate")));

            // Exchange 2013, copying, sender and message type filters.
            Assert.True(sd.NewMailboxSearch(true, "admin", "TEST", "P@ss", Fqdn, false, "Copy", "invoice", "Email", "alice@test.local", "", "", "",
                "alice@test.local,bob@test.local", "discovery@test.local", out error));
            Assert.True(sd.GetMailboxSearch("admin", "TEST", "P@ss", Fqdn, false, "Copy", out status, out number, out size, out errors, out error));
            // Adding the sender and message type filters leaves one match: the archived message.
            Assert.Equal("1", number);
            string copy = Directory.GetFiles(Path.Combine(Store, "discovery@test.local", "primary", "Top of Information Store", "Copy"), "*.eml", SearchOption.AllDirectories).Single();
            Assert.Contains(Path.Combine("Archive Mailbox", "Inbox"), copy);
            // Three levels above the copied file sits a folder named after the source mailbox's
            // display name followed by '-'.
            Assert.StartsWith("Bob Brown-", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(copy)))));

            // All mailboxes, piped into the search: the discovery mailbox's copy counts too.
            sd.SetPipeForSearchAllMailbox(true);
            Assert.True(sd.NewMailboxSearch(true, "admin", "TEST", "P@ss", Fqdn, true, "All", "", "", "", "bob@test.local", "", "", "", "discovery@test.local", out error));
            Assert.True(sd.GetMailboxSearch("admin", "TEST", "P@ss", Fqdn, true, "All", out status, out number, out size, out errors, out error));
            Assert.Equal("4", number);

            // An unknown source mailbox is reported in the errors.
            Assert.True(sd.NewMailboxSearch(false, "admin", "TEST", "P@ss", Fqdn, true, "Partly", "lunch", "", "", "", "", "", "alice@test.local,ghost@test.local", "discovery@test.local", out error));
            Assert.True(sd.GetMailboxSearch("admin", "TEST", "P@ss", Fqdn, true, "Partly", out status, out number, out size, out errors, out error));
            Assert.Equal("PartiallySucceeded", status);
            // The search as a whole reports PartiallySucceeded, and the errors name the unknown
            // source mailbox.
            Assert.Contains("ghost@test.local", errors);

            // Bad credentials: the exception text comes back.
            Assert.False(sd.NewMailboxSearch(false, "admin", "TEST", "wrong", Fqdn, true, "Denied", "x", "", "", "", "", "", "", "discovery@test.local", out error));
            // On failure, the exception text is returned through error.
            Assert.Contains("Access is denied", error);
            // An empty second credential argument makes the call fail.
            Assert.False(sd.StopMailboxSearch("admin", "", "P@ss", Fqdn, "Copy", out error));

            Assert.True(sd.StopMailboxSearch("admin", "TEST", "P@ss", Fqdn, "Copy", out error));
            Assert.False(sd.StopMailboxSearch("admin", "TEST", "P@ss", Fqdn, "NoSuchSearch", out error));
            Assert.True(sd.RemoveMailboxSearch("admin", "TEST", "P@ss", Fqdn, "Estimate", out error));
            Assert.True(sd.GetMailboxSearch("admin", "TEST", "P@ss", Fqdn, true, "Estimate", out status, out number, out size, out errors, out error));
            // A removed search still looks up successfully, but with an empty status.
            Assert.Equal("", status);

            string share = Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR"), "share");
            // The export copies the search's result folder to the share under its own name, which
            // holds the single copied message.
            Assert.True(sd.NewExportRequest("admin", "TEST", "P@ss", Fqdn, "discovery@test.local", "Copy", share, "Copy/*", out error));
            Assert.Single(Directory.GetFiles(Path.Combine(share, "Copy"), "*.eml", SearchOption.AllDirectories));
            string identity;
            Assert.True(sd.GetExportRequest("admin", "TEST", "P@ss", Fqdn, "Copy", out status, out identity, out error));
            Assert.Equal("Completed", status);
            // The identity is the mailbox display name, a backslash, then the request name; it is
            // the value RemoveExportRequest takes.
            Assert.Equal("Discovery Search Mailbox\\Copy", identity);
            Assert.True(sd.RemoveExportRequest("admin", "TEST", "P@ss", Fqdn, identity, out error));
            // Once removed, the request can neither be found nor removed a second time.
            Assert.False(sd.GetExportRequest("admin", "TEST", "P@ss", Fqdn, "Copy", out status, out identity, out error));
            Assert.False(sd.RemoveExportRequest("admin", "TEST", "P@ss", Fqdn, identity, out error));
            sd.UninitSD();
        }
    }
}
