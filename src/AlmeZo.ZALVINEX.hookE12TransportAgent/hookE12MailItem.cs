using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using AlmeZo.ZALVINEX.hookE12ComInterop;
using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    /// <summary>
    /// The mail as the scanning agent sees it.
    /// </summary>
    public interface hookE12IMailItem
    {
        byte[] GetMimeContent();
        string GetSender();
        string[] GetRecipientAddresses();
        /// <summary>The first value of a header of the message, or null.</summary>
        string GetHeader(string name);
        /// <summary>Sets a header, replacing any header of that name.</summary>
        void SetHeader(string name, string value);
        /// <summary>Writes the scanner's policy groups onto the mail item for the routing agent.</summary>
        void SetPolicyGroups(hookE12PolicyGroup[] groups);
    }

    /// <summary>
    /// A transport mail item with the policy properties the routing agent reads. They are
    /// transport properties of the mail item, so a fork copies them:
    /// - ZALVINEX-HOOK-POLICY-MATCHING-GROUPS: the scanner's policy groups for the recipients it
    ///   saw, "policy|1|address,address" with 1 (or 0) when the sender is on that policy's approved
    ///   (global accept) list, the groups joined by ';'. A later scan replaces the entries of the
    ///   recipients it saw and keeps the others.
    /// - A check "matches" when the message's current recipients share one result: one global
    ///   accept answer, or one policy. The global accept check can be made when some current
    ///   recipient is globally accepted; the content policy check when every current recipient
    ///   has a policy.
    /// - A split keeps the group of the first recipient on this message: its recipients go into
    ///   m_PolicyRcpAdressDict, which the fork keeps; the recipients of the other groups leave for
    ///   a copy, which is split again in turn.
    /// - ZALVINEX-HOOK-IS-FORKED-MAIL and ZALVINEX-HOOK-FORK-MAIL-OF-GLOBAL-WL: this host forked
    ///   the message, and the copy is the globally accepted one.
    /// A group recipient is one that transport expanded from a distribution group.
    /// </summary>
    public class hookE12MailItem : hookE12IMailItem
    {
        private const string g_sPolicyMatchingGroups = "ZALVINEX-HOOK-POLICY-MATCHING-GROUPS";
        private const string g_sIsForkedMail = "ZALVINEX-HOOK-IS-FORKED-MAIL";
        private const string g_sForkMailOfGlobalWL = "ZALVINEX-HOOK-FORK-MAIL-OF-GLOBAL-WL";

        public MailItem m_MailItem;
        /// <summary>Recipient address to policy, of the recipients a split keeps on this message.</summary>
        public Dictionary<string, string> m_PolicyRcpAdressDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public hookE12MailItem(MailItem mailItem)
        {
            m_MailItem = mailItem;
        }

        #region hookE12IMailItem
        public byte[] GetMimeContent()
        {
            using (Stream s = m_MailItem.GetMimeReadStream())
            using (var copy = new MemoryStream())
            {
                s.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public string GetSender()
        {
            return m_MailItem.FromAddress.ToString();
        }

        public string[] GetRecipientAddresses()
        {
            return m_MailItem.Recipients.Select(r => r.Address.ToString()).ToArray();
        }

        public string GetHeader(string name)
        {
            foreach (string line in HeaderLines(Encoding.UTF8.GetString(GetMimeContent())))
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 1).Trim();
            return null;
        }

        public void SetHeader(string name, string value)
        {
            string mime = Encoding.UTF8.GetString(GetMimeContent());
            int end = mime.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = end < 0 ? mime : mime.Substring(0, end);
            string rest = end < 0 ? "" : mime.Substring(end);
            var kept = head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Where(l => !l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
            byte[] bytes = Encoding.UTF8.GetBytes(name + ": " + value + "\r\n" + string.Join("\r\n", kept) + rest);
            using (Stream s = m_MailItem.GetMimeWriteStream()) s.Write(bytes, 0, bytes.Length);
        }

        public void SetPolicyGroups(hookE12PolicyGroup[] groups)
        {
            var entries = ReadGroups();
            foreach (hookE12PolicyGroup g in groups)
                foreach (string r in g.Recipients)
                    entries[r] = g.Policy + "|" + (g.GlobalAccept ? "1" : "0");
            SetTransportProperty(g_sPolicyMatchingGroups, string.Join(";", entries.GroupBy(e => e.Value)
                .Select(g => g.Key + "|" + string.Join(",", g.Select(e => e.Key)))));
        }
        #endregion

        static IEnumerable<string> HeaderLines(string mime)
        {
            int end = mime.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return (end < 0 ? mime : mime.Substring(0, end)).Split(new[] { "\r\n" }, StringSplitOptions.None);
        }

        /// <summary>Recipient address to "policy|global accept", from the policy property.</summary>
        private Dictionary<string, string> ReadGroups()
        {
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object value;
            if (!GetTransportProperty(g_sPolicyMatchingGroups, out value)) return entries;
            foreach (string group in value.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = group.Split('|');
                foreach (string r in parts[2].Split(','))
                    entries[r] = parts[0] + "|" + parts[1];
            }
            return entries;
        }

        /// <summary>The group key of each current recipient that has one: its policy, or its
        /// global accept answer.</summary>
        private List<KeyValuePair<string, string>> CurrentGroups(bool bGlobalAccept)
        {
            var entries = ReadGroups();
            var result = new List<KeyValuePair<string, string>>();
            foreach (string r in GetRecipientAddresses())
            {
                string entry;
                if (entries.TryGetValue(r, out entry))
                    result.Add(new KeyValuePair<string, string>(r, bGlobalAccept ? entry.Split('|')[1] : entry.Split('|')[0]));
            }
            return result;
        }

        public bool GetTransportProperty(string name, out object value)
        {
            return m_MailItem.Properties.TryGetValue(name, out value) && value != null;
        }

        public void SetTransportProperty(string name, object value)
        {
            m_MailItem.Properties[name] = value;
        }

        public bool HasGroupRecipients()
        {
            return GetGroupRecipientList().Count > 0;
        }

        public List<int> GetGroupRecipientList()
        {
            return RecipientPositions(true);
        }

        public List<int> GetNoGroupRecipientList()
        {
            return RecipientPositions(false);
        }

        private List<int> RecipientPositions(bool bGroup)
        {
            var positions = new List<int>();
            for (int i = 0; i < m_MailItem.Recipients.Count; i++)
                if (m_MailItem.Recipients[i].Properties.ContainsKey(EnvelopeRecipient.ExpandedFromProperty) == bGroup)
                    positions.Add(i);
            return positions;
        }

        /// <summary>
        /// Returns whether the check can be made (see the top of the class); isMatched tells
        /// whether the current recipients share one result, and for the global accept check that
        /// the result is "accepted".
        /// </summary>
        public bool CheckPolicyMatchProperty(bool bGlobalAccept, out bool isMatched)
        {
            var groups = CurrentGroups(bGlobalAccept);
            bool uniform = groups.Select(g => g.Value).Distinct().Count() == 1;
            if (bGlobalAccept)
            {
                isMatched = uniform && groups.Count == m_MailItem.Recipients.Count && groups[0].Value == "1";
                return groups.Any(g => g.Value == "1");
            }
            isMatched = uniform;
            return groups.Count > 0 && groups.Count == m_MailItem.Recipients.Count;
        }

        public bool IsNeedForMailSplitting(bool bGlobalAccept)
        {
            return CurrentGroups(bGlobalAccept).Select(g => g.Value).Distinct().Count() > 1;
        }

        /// <summary>Keeps the group of the first recipient on this message: its recipients go into
        /// m_PolicyRcpAdressDict, for the fork to keep.</summary>
        public void GetOnePolicyGroupResult(bool bGlobalAccept)
        {
            var groups = CurrentGroups(bGlobalAccept);
            var entries = ReadGroups();
            m_PolicyRcpAdressDict.Clear();
            if (groups.Count == 0) return;
            string kept = groups[0].Value;
            foreach (var g in groups.Where(g => g.Value == kept))
                m_PolicyRcpAdressDict[g.Key] = entries[g.Key].Split('|')[0];
        }

        public void SetIsForkedMail(bool isForkedMail)
        {
            SetTransportProperty(g_sIsForkedMail, isForkedMail);
        }

        public void SetForkMailOfGlobalWL(bool isGlobalWL)
        {
            SetTransportProperty(g_sForkMailOfGlobalWL, isGlobalWL);
        }
    }
}
