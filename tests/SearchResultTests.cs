using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Xml;
using AlmeZo.ZALVINEX.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SearchResultMessageParser and SearchResultMessageDeleter on the EWS stand-in's store, laid
    /// out as a mailbox search leaves it: the target mailbox holds a folder named for the search,
    /// one subfolder per source mailbox, the source folder paths below.
    /// </summary>
    public class SearchResultTests
    {
        /// <summary>
        /// EWS endpoint passed to Init.
        /// </summary>
        const string Uri = "https://ex01.test.local/EWS/Exchange.asmx";

        static string Store { get { return Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR"), "mailboxes"); } }

        /// <summary>Writes a message into a folder of the store; gives its file.</summary>
        static string Put(string folder, string subject, string body, string id = null)
        {
            Directory.CreateDirectory(folder);
            // A given id becomes the file name, which the parser reports as the message id.
            string file = Path.Combine(folder, (id ?? Guid.NewGuid().ToString("N")) + ".eml");
            File.WriteAllText(file, "From: Alice Adams <alice@test.local>\r\nTo: Bob Brown <bob@test.local>\r\nSubject: " + subject +
                "\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n");
            return file;
        }

        /// <summary>
        /// Two lower-case hex digits per byte, with no separators: { 0x0a, 0xff } gives "0aff".
        /// </summary>
        static string Hex(byte[] key) { return string.Concat(key.Select(b => b.ToString("x2"))); }

        [Fact]
        public void ParseResultMessagesIntoXml()
        {
            new ExchangeTestHost("data-mail-org.json", ExchangeTestHost.V14).Run(GetType(), nameof(ParseBody));
        }

        static void ParseBody()
        {
            string task = Path.Combine(Store, "discovery@test.local", "primary", "Top of Information Store", "Search-1");
            // The folder below the task is the display name, '-' and a suffix. The parser reports
            // the mailbox without the '-' and the suffix.
            string kept = Put(Path.Combine(task, "Bob Brown-201412", "Primary Mailbox", "Inbox"), "Invoice", "Pay now");
            Put(Path.Combine(task, "Bob Brown-201412", "Primary Mailbox", "Inbox", "Old"), "Older", "Old body");
            Put(Path.Combine(task, "Carol Cole-201412", "Archive Mailbox", "Sent Items"), "Sent", "Body");
            // A result folder named "mailbox.domain", with no hyphen.
            Put(Path.Combine(task, "dave.test.local", "Primary Mailbox", "Inbox"), "Hello", "Hi");

            var parser = new SearchResultMessageParser();
            Assert.Equal(0, parser.Init("admin", "TEST", "secret", Uri));
            // A self-signed server certificate (a chain error) is refused.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            string xml = Path.Combine(Store, "..", "result.xml");
            // An unknown task gives 1.
            Assert.Equal(1, parser.ParseResultMessages("discovery@test.local", "NoSuchTask", xml + ".none", "\\"));
            // The output file of a failed parse is closed: it can be written again.
            File.WriteAllText(xml + ".none", "");
            Assert.Equal(0, parser.ParseResultMessages("discovery@test.local", "Search-1", xml, "\\"));

            var doc = new XmlDocument();
            doc.Load(xml);
            var messages = doc.SelectNodes("/root/message").Cast<XmlElement>().ToList();
            // Four messages, because the "Old" subfolder is walked too.
            Assert.Equal(4, messages.Count);
            XmlElement invoice = messages.Single(m => m.GetAttribute("srm_msg_subject") == "Invoice");
            Assert.Equal("Search-1", invoice.GetAttribute("srm_task_name"));
            Assert.Equal(Path.GetFileNameWithoutExtension(kept), invoice.GetAttribute("srm_msg_id"));
            // The search key is the MD5 of the whole file, in the same hex form.
            Assert.Equal(Hex(System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(kept))), invoice.GetAttribute("srm_msg_pr_search_key"));
            Assert.Equal("Bob Brown", invoice.GetAttribute("srm_orig_mbx"));
            // The source folder path is joined with the separator passed in.
            Assert.Equal("Primary Mailbox\\Inbox", invoice.GetAttribute("srm_orig_folder"));
            Assert.Equal("Bob Brown", invoice.GetAttribute("srm_msg_recipient"));
            Assert.Equal("Alice Adams", invoice.GetAttribute("srm_msg_sender"));
            Assert.Equal("Pay now", invoice.GetAttribute("srm_msg_body"));
            // The date is the file's last write time in sortable form, not the Date header.
            Assert.Equal(File.GetLastWriteTime(kept).ToString("s"), invoice.GetAttribute("srm_msg_date"));
            Assert.Equal("Primary Mailbox\\Inbox\\Old", messages.Single(m => m.GetAttribute("srm_msg_subject") == "Older").GetAttribute("srm_orig_folder"));
            Assert.Equal("Carol Cole", messages.Single(m => m.GetAttribute("srm_msg_subject") == "Sent").GetAttribute("srm_orig_mbx"));
            Assert.Equal("dave.test.local", messages.Single(m => m.GetAttribute("srm_msg_subject") == "Hello").GetAttribute("srm_orig_mbx"));

            Assert.Equal(0, parser.DeleteResultMessage(Path.GetFileNameWithoutExtension(kept)));
            Assert.False(File.Exists(kept));
            // 2 means no such message, since the first call removed the file.
            Assert.Equal(2, parser.DeleteResultMessage(Path.GetFileNameWithoutExtension(kept)));
            parser.SetStopParsingFlag(true);
            // While the stop flag is set, parsing and Init both give 3. It is cleared before the
            // folder delete.
            Assert.Equal(3, parser.ParseResultMessages("discovery@test.local", "Search-1", xml + ".stopped", "\\"));
            Assert.Equal(3, parser.Init("admin", "TEST", "secret", Uri));
            parser.SetStopParsingFlag(false);
            Assert.Equal(0, parser.DeleteResultFolder("discovery@test.local", "Search-1"));
            Assert.False(Directory.Exists(task));
            // The task folder is gone, so a second delete gives 1.
            Assert.Equal(1, parser.DeleteResultFolder("discovery@test.local", "Search-1"));
        }

        [Fact]
        public void DeleteTheOriginalMessageBySearchKey()
        {
            new ExchangeTestHost("data-mail-org.json", ExchangeTestHost.V14).Run(GetType(), nameof(DeleteBody));
        }

        static void DeleteBody()
        {
            string primary = Path.Combine(Store, "bob@test.local", "primary");
            string inbox = Path.Combine(primary, "Top of Information Store", "Inbox", "Projects");
            // 150 copies of one message (one search key), past the first page of 100.
            string first = Put(inbox, "Invoice", "Pay now");
            // 149 copies plus the first make 150.
            for (int i = 1; i < 150; i++) File.Copy(first, Path.Combine(inbox, Guid.NewGuid().ToString("N") + ".eml"));
            string other = Put(inbox, "Other", "Keep me");
            // The same subject and body give byte-identical files, so these share the key with the
            // 150 copies.
            string recoverable = Put(Path.Combine(primary, "Recoverable Items", "Deletions"), "Invoice", "Pay now");
            string archived = Put(Path.Combine(Store, "bob@test.local", "archive", "Top of Information Store", "Inbox"), "Invoice", "Pay now");
            string key = Hex(System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(first)));

            var deleter = new SearchResultMessageDeleter();
            // Init fails when no mailbox has the given display name.
            Assert.False(deleter.Init(Uri, "Nobody", "Primary Mailbox", "Archive Mailbox"));
            Assert.True(deleter.Init(Uri, "Bob Brown", "Primary Mailbox", "Archive Mailbox"));
            // A name mismatch along with a chain error is refused too.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(deleter.Delete("Primary Mailbox\\Inbox\\NoSuchFolder", "\\", key));
            // An empty folder path fails like an unknown one.
            Assert.False(deleter.Delete("", "\\", key));

            // All 150 go, past the first page, while the other message and the copies in other
            // folders stay.
            Assert.True(deleter.Delete("Primary Mailbox\\Inbox\\Projects", "\\", key));
            Assert.Equal(new[] { other }, Directory.GetFiles(inbox, "*.eml"));
            Assert.True(File.Exists(recoverable));
            // The folder names given to Init head the paths: "Primary Mailbox" reaches Recoverable
            // Items, and "Archive Mailbox" reaches the archive.
            Assert.True(deleter.Delete("Primary Mailbox\\Recoverable Items\\Deletions", "\\", key));
            Assert.False(File.Exists(recoverable));
            Assert.True(File.Exists(archived));
            Assert.True(deleter.Delete("Archive Mailbox\\Inbox", "\\", key));
            Assert.False(File.Exists(archived));
        }
    }
}
