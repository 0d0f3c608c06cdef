/*
 * Tests the notification sender end to end. Host copies the library's script folder into a home
 * directory and sets the product key's HomeDir to it. Each body then fills a NotificationEWS,
 * sends it, and reads the delivered items back through Inbox, which impersonates the recipient
 * over EWS. The tests cover input checks and delivery rules, the MHTML body that rewrites image
 * references, where the EWS URL comes from and how long it is cached, and the certificate
 * validation callback that constructing a NotificationEWS installs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using AlmeZo.ZALVINEX.Utilities;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace Tests
{
    /// <summary>NotificationEWS as the product's COM caller uses it, on the EWS stand-in.</summary>
    public class NotificationTests
    {
        /// <summary>
        /// Organisation data file shared by every host in this class.
        /// </summary>
        const string Org = "data-mail-org.json";

        /// <summary>A host whose HomeDir holds the library's PSScript folder.</summary>
        static ExchangeTestHost Host(bool remote = false)
        {
            var host = new ExchangeTestHost(Org, ExchangeTestHost.V14).Remote(remote);
            string home = Path.Combine(host.OrgDir, "home") + "/";
            Directory.CreateDirectory(Path.Combine(home, "PSScript"));
            // File.Copy without overwrite throws if the target already exists, so this relies on
            // each host having a fresh OrgDir.
            foreach (string f in Directory.GetFiles(Path.Combine(TestEnvironment.BinDir, "PSScript")))
                File.Copy(f, Path.Combine(home, "PSScript", Path.GetFileName(f)));
            return host.Value(ExchangeTestHost.ProductKey, "HomeDir", home);
        }

        /// <summary>
        /// Rebuilds the home folder from inside a body, where the host object is out of reach; this
        /// only works if EXCHANGE_STANDIN_DIR names the host's OrgDir.
        /// </summary>
        static string Home { get { return Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR"), "home"); } }

        /// <summary>The messages in a mailbox's Inbox, read back through the EWS stand-in.</summary>
        internal static Item[] Inbox(string mailbox)
        {
            var service = new ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010) { Url = new Uri("https://ews.test/EWS/Exchange.asmx") };
            // Impersonating by SMTP address lets one service read any mailbox; ItemView(100) caps
            // the result at 100 items.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
            return service.FindItems(WellKnownFolderName.Inbox, new ItemView(100)).Items.ToArray();
        }

        /// <summary>
        /// The MIME bytes are decoded as UTF-8 so the header checks can use plain string searches.
        /// </summary>
        static string Mime(Item item) { return System.Text.Encoding.UTF8.GetString(item.MimeContent.Content); }

        [Fact]
        public void ComposeAndSend()
        {
            Host().Value(ExchangeTestHost.ProductKey, "EWSInternalUrl", "https://ex01.test.local/EWS/Exchange.asmx").Run(GetType(), nameof(ComposeAndSendBody));
        }

        static void ComposeAndSendBody()
        {
            string dir = TestEnvironment.NewTempFolder("attach");
            File.WriteAllText(Path.Combine(dir, "report.txt"), "scan report");
            File.WriteAllText(Path.Combine(dir, "original.eml"), "From: x@y.test\r\nSubject: Original\r\n\r\nEICAR\r\n");

            var note = new NotificationEWS();
            // Null or empty values are refused, and Send fails while no sender, recipient or body
            // is set.
            Assert.False(note.PutFrom(null));
            Assert.False(note.PutTo(""));
            Assert.False(note.PutSubject(null));
            Assert.False(note.PutBody(null));
            Assert.False(note.AddAttachment(null, "x", "text/plain"));
            Assert.False(note.Send());

            // The display-name form is accepted, but the From header carries only the address, as
            // checked below.
            Assert.True(note.PutFrom("Alice Adams <alice@test.local>"));
            // Recipients without a mailbox are accepted here and dropped at send; only the four
            // mailboxes checked below receive the message.
            Assert.True(note.PutTo("someone@else.test; bob@test.local"));
            Assert.True(note.AddTo("carol@test.local"));
            Assert.True(note.PutCc("nobody@else.test"));
            Assert.True(note.PutCc("administrator@test.local"));
            Assert.True(note.PutBcc("x@else.test"));
            // The Bcc recipient receives the message, but its address appears nowhere in the MIME.
            Assert.True(note.AddBcc("discovery@test.local"));
            Assert.True(note.PutSubject("Virus found \u00e9"));
            // The characters U+FFFE and U+FFFF are removed, so the delivered text reads "line one
            // done".
            Assert.True(note.PutBody("line one\uFFFE\uFFFF done"));
            // A body can be set only once.
            Assert.False(note.PutBody("second body"));
            Assert.True(note.AddAttachment(Path.Combine(dir, "report.txt"), "report.txt", "text/plain"));
            Assert.True(note.AddAttachment(Path.Combine(dir, "original.eml"), "original.eml", "message/rfc822"));
            Assert.True(note.SetMsgClass("IPM.Note.ZALVINEX"));
            Assert.True(note.SetXHeader("X-ZALVINEX-Notice", "yes"));
            // An empty header value is refused.
            Assert.False(note.SetXHeader("X-Empty", ""));
            Assert.True(note.Send());

            foreach (string mailbox in new[] { "bob@test.local", "carol@test.local", "administrator@test.local", "discovery@test.local" })
            {
                Item item = Assert.Single(Inbox(mailbox));
                Assert.Equal("Virus found \u00e9", item.Subject);
                Assert.Equal("line one done", item.Body.Text);
                Assert.Equal("IPM.Note.ZALVINEX", item.ItemClass);
                string mime = Mime(item);
                Assert.Contains("From: alice@test.local", mime);
                Assert.Contains("X-ZALVINEX-Notice: yes", mime);
                Assert.DoesNotContain("discovery@test.local", mime);
                Assert.Contains("filename=\"report.txt\"", mime);
                Assert.Contains("Content-Type: message/rfc822", mime);
                Assert.Contains("Subject: Original", mime);
            }
            // The sender gets no copy of the message.
            Assert.Empty(Inbox("alice@test.local"));

            // The do-not-reply sender sends as the administrator's principal name.
            var fromAdmin = new NotificationEWS();
            Assert.True(fromAdmin.PutFrom("Admin <administrator@do.not.reply>"));
            Assert.True(fromAdmin.PutTo("alice@test.local"));
            Assert.True(fromAdmin.PutBody("hello"));
            Assert.True(fromAdmin.Send());
            Assert.Contains("From: administrator@test.local", Mime(Assert.Single(Inbox("alice@test.local"))));

            // A sender without a mailbox, or no recipient with one: nothing is sent.
            var stranger = new NotificationEWS();
            Assert.True(stranger.PutFrom("stranger@else.test"));
            Assert.True(stranger.PutTo("alice@test.local"));
            Assert.True(stranger.PutBody("hello"));
            Assert.False(stranger.Send());
            var nowhere = new NotificationEWS();
            Assert.True(nowhere.PutFrom("bob@test.local"));
            Assert.True(nowhere.PutTo("someone@else.test"));
            Assert.True(nowhere.PutBody("hello"));
            Assert.False(nowhere.Send());
        }

        [Fact]
        public void MhtmlBodyTurnsImagesIntoInlineAttachments()
        {
            Host().Value(ExchangeTestHost.ProductKey, "EWSInternalUrl", "https://ex01.test.local/EWS/Exchange.asmx").Run(GetType(), nameof(MhtmlBody));
        }

        static void MhtmlBody()
        {
            string dir = TestEnvironment.NewTempFolder("report");
            // Two image references, which the MHTML body turns into cid: references numbered from
            // 0.
            File.WriteAllText(Path.Combine(dir, "report.html"), "<html><body><img src=\"logo.png\"> and <img src=\"pic.gif\"></body></html>");
            File.WriteAllBytes(Path.Combine(dir, "logo.png"), new byte[] { 137, 80, 78, 71 });
            File.WriteAllBytes(Path.Combine(dir, "pic.gif"), new byte[] { 71, 73, 70 });

            var note = new NotificationEWS();
            Assert.True(note.PutFrom("bob@test.local"));
            Assert.True(note.PutTo("carol@test.local"));
            // The product names the report with a Windows path; its folder ends at the last '\'.
            Assert.True(note.CreateMHTMLBody(dir + "\\report.html"));
            // Once an MHTML body is set, neither a second MHTML body nor a plain body is accepted.
            Assert.False(note.CreateMHTMLBody(dir + "\\report.html"));
            Assert.False(note.PutBody("text"));
            // The rewritten HTML is also written to the home folder. Each image becomes cid:imageN
            // with its own extension kept, numbered in order of appearance: logo.png becomes
            // image0.png and pic.gif becomes image1.gif.
            string written = File.ReadAllText(Path.Combine(Home, "MHtmlBody_CS_modified.txt"));
            Assert.Equal("<html><body><img src=\"cid:image0.png\"> and <img src=\"cid:image1.gif\"></body></html>", written);
            Assert.True(note.Send());

            Item item = Assert.Single(Inbox("carol@test.local"));
            // The delivered body is exactly the rewritten HTML, and each image travels as an
            // inline part whose Content-ID matches its cid reference.
            Assert.Equal(written, item.Body.Text);
            string mime = Mime(item);
            Assert.Contains("Content-ID: <image0.png>", mime);
            Assert.Contains("Content-ID: <image1.gif>", mime);
            Assert.Contains("Content-Type: text/html", mime);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EwsPosition(bool remote)
        {
            Host(remote).Run(GetType(), nameof(EwsPositionBody));
            Host(remote).Value(ExchangeTestHost.ProductKey, "EWSInternalUrl", "https://ews.test.local/EWS/Exchange.asmx").Run(GetType(), nameof(EwsPositionFromTheRegistry));
        }

        static void EwsPositionBody()
        {
            var note = new NotificationEWS();
            Assert.Equal("https://" + Dns.GetHostName(), note.GetLocalEWSPos().Substring(0, 8 + Dns.GetHostName().Length));
            Assert.EndsWith(":444/EWS/Exchange.asmx", note.GetLocalEWSPos());

            bool hidden = false;
            string position = "";
            // Asked through the shell: the local URL is preferred.
            Assert.True(note.GetEWSPosition(false, ref hidden, ref position));
            Assert.False(hidden);
            Assert.Equal("https://localhost/EWS/Exchange.asmx", position);
            // Within the hour the cached URLs answer, without the shell.
            string org = Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR"), "org.json");
            string json = File.ReadAllText(org);
            // Deleting the org file shows that the next answer comes from the cache, since the
            // shell would have nothing to read.
            File.Delete(org);
            position = "";
            // Even when forced, a lookup within the hour is answered from the cache.
            Assert.True(note.GetEWSPosition(true, ref hidden, ref position));
            Assert.Equal("https://ex01.test.local/EWS/Exchange.asmx", position);

            // InitEWS and UninitEWS can each be called twice in a row without failing.
            Assert.True(note.InitEWS());
            Assert.True(note.InitEWS());
            note.UninitEWS();
            note.UninitEWS();

            // An hour on, the shell names one URL, not a local one: the earlier local URL is not
            // answered, and the remote one is tried and fails.
            File.WriteAllText(org, json.Replace("\"ClientAccess\", \"EwsInternalUrl\"", "\"Mailbox\", \"EwsInternalUrl\""));
            // Zeroing the static ticksLast makes the cache look older than an hour, so the shell
            // is asked again.
            NotificationEWS.ticksLast = 0;
            position = "";
            Assert.False(note.GetEWSPosition(true, ref hidden, ref position));
            // On failure, position is left empty.
            Assert.Equal("", position);
        }

        static void EwsPositionFromTheRegistry()
        {
            var note = new NotificationEWS();
            // An EWSInternalUrl on the product key replaces the position built from the host name.
            Assert.Equal("https://ews.test.local/EWS/Exchange.asmx", note.GetLocalEWSPos());
            bool hidden = false;
            string position = "";
            Assert.True(note.GetEWSPosition(false, ref hidden, ref position));
            // hidden comes back true when the answer is taken from the registry instead of the
            // shell.
            Assert.True(hidden);
            Assert.Equal("https://ews.test.local/EWS/Exchange.asmx", position);
            // Forced: the shell answers.
            hidden = false;
            Assert.True(note.GetEWSPosition(true, ref hidden, ref position));
            Assert.False(hidden);
            Assert.Equal("https://localhost/EWS/Exchange.asmx", position);
        }

        [Fact]
        public void CertificateValidation()
        {
            Host().Run(GetType(), nameof(CertificateValidationBody));
        }

        static void CertificateValidationBody()
        {
            new NotificationEWS();
            // The callback is captured after construction and called directly, with no real
            // connection.
            var check = ServicePointManager.ServerCertificateValidationCallback;
            string log = Path.Combine(TestEnvironment.EventLogDir, "ZALVINEX.log");
            // Counting the existing log lines first means only the lines written by these calls
            // are checked.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            // A chain error without a chain to look into: a self-signed certificate, refused.
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateNotAvailable));
            // A certificate with no policy errors is accepted.
            Assert.True(check(null, null, null, SslPolicyErrors.None));
            // Only the first problem of the day is written to the event log.
            string[] lines = File.ReadAllLines(log).Skip(before).ToArray();
            Assert.Single(lines);
            // The one line written is at Warning level and carries the event code shown.
            Assert.Contains("\tWarning\t0x8FFF3008\t", lines[0]);
        }
    }
}
