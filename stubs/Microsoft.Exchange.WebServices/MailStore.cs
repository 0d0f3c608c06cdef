// Stand-in for the EWS Managed API: the mail store it works on, shared with the Exchange shell
// stand-in. $EXCHANGE_STANDIN_DIR/mailboxes/<primary smtp address>/<primary|archive>/ holds a
// mailbox's two roots; under each, "Top of Information Store" is the message folder root and
// "Recoverable Items" sits beside it. Each folder is a directory, each item one .eml file named
// by its id, with what MIME does not carry in a .props file (JSON) of the same name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    internal static class MailStore
    {
        internal const string MessageRoot = "Top of Information Store";
        internal const string RecoverableItems = "Recoverable Items";
        static readonly JavaScriptSerializer s_json = new JavaScriptSerializer();

        static string OrgDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR");
                if (string.IsNullOrEmpty(dir)) throw new ServiceRequestException("The request failed. EXCHANGE_STANDIN_DIR names no organization folder.");
                return dir;
            }
        }

        static string Root { get { return Path.Combine(OrgDir, "mailboxes"); } }

        /// <summary>The primary SMTP addresses of org.json's mailboxes, lower case.</summary>
        internal static HashSet<string> Mailboxes()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(OrgDir, "org.json");
            if (!File.Exists(path)) return result;
            var org = s_json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
            object list;
            if (org != null && org.TryGetValue("Mailboxes", out list) && list is object[])
                foreach (Dictionary<string, object> m in (object[])list)
                {
                    object address;
                    if (m.TryGetValue("PrimarySmtpAddress", out address) && address != null) result.Add(address.ToString().ToLowerInvariant());
                }
            return result;
        }

        internal static bool MailboxExists(string address)
        {
            return address != null && Mailboxes().Contains(address);
        }

        /// <summary>The primary SMTP address of the mailbox an id names (its address, alias,
        /// name or its user's principal name), or null.</summary>
        internal static string Resolve(string id)
        {
            string path = Path.Combine(OrgDir, "org.json");
            if (id == null || !File.Exists(path)) return null;
            var org = s_json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
            Func<string, IEnumerable<Dictionary<string, object>>> kind = name =>
            {
                object list;
                return org != null && org.TryGetValue(name, out list) && list is object[] ? ((object[])list).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
            };
            Func<Dictionary<string, object>, string, string> get = (o, name) => { object v; return o.TryGetValue(name, out v) && v != null ? v.ToString() : null; };
            foreach (var m in kind("Mailboxes"))
            {
                var names = new List<string> { get(m, "PrimarySmtpAddress"), get(m, "Alias"), get(m, "Name") };
                names.AddRange(kind("Users").Where(u => get(u, "Name") == get(m, "Name")).SelectMany(u => new[] { get(u, "UserPrincipalName"), get(u, "SamAccountName") }));
                if (names.Any(n => string.Equals(n, id, StringComparison.OrdinalIgnoreCase))) return get(m, "PrimarySmtpAddress").ToLowerInvariant();
            }
            return null;
        }

        /// <summary>The folder a well-known name stands for, made on first use.</summary>
        internal static string WellKnownPath(string mailbox, WellKnownFolderName name)
        {
            if (!MailboxExists(mailbox))
                throw new ServiceResponseException("The SMTP address has no mailbox associated with it: " + mailbox);
            string primary = Path.Combine(Root, mailbox.ToLowerInvariant(), "primary");
            string archive = Path.Combine(Root, mailbox.ToLowerInvariant(), "archive");
            string path;
            switch (name)
            {
                case WellKnownFolderName.Root: path = primary; break;
                case WellKnownFolderName.MsgFolderRoot: path = Path.Combine(primary, MessageRoot); break;
                case WellKnownFolderName.ArchiveRoot: path = archive; break;
                case WellKnownFolderName.ArchiveMsgFolderRoot: path = Path.Combine(archive, MessageRoot); break;
                case WellKnownFolderName.Inbox: path = Path.Combine(primary, MessageRoot, "Inbox"); break;
                case WellKnownFolderName.SentItems: path = Path.Combine(primary, MessageRoot, "Sent Items"); break;
                case WellKnownFolderName.DeletedItems: path = Path.Combine(primary, MessageRoot, "Deleted Items"); break;
                case WellKnownFolderName.Drafts: path = Path.Combine(primary, MessageRoot, "Drafts"); break;
                case WellKnownFolderName.RecoverableItemsRoot: path = Path.Combine(primary, RecoverableItems); break;
                default: throw new ServiceResponseException("The folder " + name + " isn't offered.");
            }
            Directory.CreateDirectory(Path.Combine(primary, MessageRoot));
            Directory.CreateDirectory(Path.Combine(primary, RecoverableItems));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Finds an item's .eml file anywhere in the store by its id.</summary>
        internal static string FindItemFile(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(Root)) return null;
            return Directory.EnumerateFiles(Root, id + ".eml", SearchOption.AllDirectories).FirstOrDefault();
        }

        internal static string NewId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>Stores a MIME message in a folder; gives its id.</summary>
        internal static string Deliver(string folder, byte[] mime, string itemClass)
        {
            string id = NewId();
            File.WriteAllBytes(Path.Combine(folder, id + ".eml"), mime);
            WriteProps(Path.Combine(folder, id + ".eml"), new Dictionary<string, object>
            {
                { "ItemClass", itemClass ?? "IPM.Note" },
                { "IsRead", false },
                { "DateTimeReceived", DateTime.UtcNow.ToString("o") },
            });
            return id;
        }

        internal static Dictionary<string, object> ReadProps(string emlPath)
        {
            string path = Path.ChangeExtension(emlPath, ".props");
            if (!File.Exists(path)) return new Dictionary<string, object>();
            return (Dictionary<string, object>)s_json.DeserializeObject(File.ReadAllText(path));
        }

        internal static void WriteProps(string emlPath, Dictionary<string, object> props)
        {
            File.WriteAllText(Path.ChangeExtension(emlPath, ".props"), s_json.Serialize(props));
        }

        /// <summary>PR_SEARCH_KEY: derived from the MIME content, so a copy keeps its original's key.</summary>
        internal static byte[] SearchKey(byte[] mime)
        {
            using (var md5 = MD5.Create()) return md5.ComputeHash(mime);
        }
    }

    /// <summary>The little of RFC 822/MIME the stand-in reads and writes.</summary>
    internal sealed class MimeMessage
    {
        internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        internal string TextBody = "";

        internal string Header(string name)
        {
            foreach (var h in Headers) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return DecodeWords(h.Value);
            return null;
        }

        internal static MimeMessage Parse(byte[] mime)
        {
            var message = new MimeMessage();
            string text = Encoding.UTF8.GetString(mime).Replace("\r\n", "\n");
            int split = text.IndexOf("\n\n", StringComparison.Ordinal);
            string head = split < 0 ? text : text.Substring(0, split);
            string body = split < 0 ? "" : text.Substring(split + 2);
            ParseHeaders(head, message.Headers);
            message.TextBody = FindText(message.Headers, body) ?? "";
            return message;
        }

        static void ParseHeaders(string head, List<KeyValuePair<string, string>> headers)
        {
            foreach (string line in head.Split('\n'))
            {
                if (line.Length == 0) continue;
                if ((line[0] == ' ' || line[0] == '\t') && headers.Count > 0)
                {
                    var last = headers[headers.Count - 1];
                    headers[headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon > 0) headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
        }

        static string Param(string value, string name)
        {
            foreach (string part in (value ?? "").Split(';'))
            {
                string p = part.Trim();
                if (p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return p.Substring(name.Length + 1).Trim('"');
            }
            return null;
        }

        /// <summary>The first text part, text/plain preferred, decoded.</summary>
        static string FindText(List<KeyValuePair<string, string>> headers, string body)
        {
            string type = null, encoding = null;
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) type = h.Value;
                if (string.Equals(h.Key, "Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) encoding = h.Value;
            }
            type = type ?? "text/plain";
            if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                string boundary = Param(type, "boundary");
                if (boundary == null) return null;
                string html = null;
                foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
                {
                    if (part.StartsWith("--")) break;
                    string p = part.TrimStart('\n');
                    int split = p.IndexOf("\n\n", StringComparison.Ordinal);
                    var partHeaders = new List<KeyValuePair<string, string>>();
                    ParseHeaders(split < 0 ? p : p.Substring(0, split), partHeaders);
                    string partType = partHeaders.Where(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault() ?? "text/plain";
                    string disposition = partHeaders.Where(h => string.Equals(h.Key, "Content-Disposition", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault() ?? "";
                    if (disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!partType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && !partType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) continue;
                    string found = FindText(partHeaders, split < 0 ? "" : p.Substring(split + 2));
                    if (found == null) continue;
                    if (partType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) html = html ?? found;
                    else return found;
                }
                return html;
            }
            if (!type.StartsWith("text/", StringComparison.OrdinalIgnoreCase)) return null;
            return Decode(body.TrimEnd('\n'), encoding);
        }

        static string Decode(string body, string encoding)
        {
            encoding = (encoding ?? "").Trim().ToLowerInvariant();
            if (encoding == "base64") return Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "").Trim()));
            if (encoding == "quoted-printable")
            {
                var bytes = new List<byte>();
                string t = body.Replace("=\n", "");
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i] == '=' && i + 2 < t.Length && Uri.IsHexDigit(t[i + 1]) && Uri.IsHexDigit(t[i + 2]))
                    {
                        bytes.Add(Convert.ToByte(t.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else bytes.AddRange(Encoding.UTF8.GetBytes(t[i].ToString()));
                }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
            return body;
        }

        /// <summary>Decodes RFC 2047 encoded words (=?charset?B|Q?text?=).</summary>
        internal static string DecodeWords(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                Encoding enc;
                try { enc = Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { enc = Encoding.UTF8; }
                if (m.Groups[2].Value.ToUpperInvariant() == "B") return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
                return Decode(m.Groups[3].Value.Replace('_', ' '), "quoted-printable");
            });
        }

        internal static string EncodeWord(string value)
        {
            if (value.All(c => c >= 32 && c < 127)) return value;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
        }

        internal static string Base64Lines(byte[] data)
        {
            string b = Convert.ToBase64String(data);
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i += 76) sb.Append(b, i, Math.Min(76, b.Length - i)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>"Name &lt;address&gt;" or a bare address, as it stands in a header.</summary>
        internal static EmailAddress ParseAddress(string value)
        {
            value = (value ?? "").Trim();
            int lt = value.IndexOf('<'), gt = value.IndexOf('>');
            if (lt >= 0 && gt > lt) return new EmailAddress(value.Substring(0, lt).Trim().Trim('"'), value.Substring(lt + 1, gt - lt - 1).Trim());
            return new EmailAddress(value);
        }

        internal static List<EmailAddress> ParseAddressList(string value)
        {
            return (value ?? "").Split(',').Where(s => s.Trim().Length > 0).Select(ParseAddress).ToList();
        }
    }
}
