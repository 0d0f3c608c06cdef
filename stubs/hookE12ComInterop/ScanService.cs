// Stand-in for the product's scanner service as the transport agent reaches it. It scans for
// real: a message holding the EICAR test string is infected. Each recipient belongs to the first
// policy of the rules that lists it, else to the default policy; for each policy group it answers
// whether the sender is on that policy's approved (global accept) list. The rules come from the
// file named by ZALVINEX_SCAN_RULES, lines of the form
//     policy <name>: <address>, <address> ...
//     approved <name>: <sender address>, ...
// (the default policy is named "Default"); without that setting the scanner is not installed and
// creating it fails, as creating an unregistered COM class does. Starting the service does what the running service
// does for the agent: it creates the named events and the mutex the agent's monitor opens, and
// signals alive and SMTP scanning enabled; stopping it releases them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlmeZo.ZALVINEX.hookE12ComInterop
{
    public sealed class hookE12PolicyGroup
    {
        public string Policy { get; internal set; }
        public bool GlobalAccept { get; internal set; }
        public string[] Recipients { get; internal set; }
    }

    public sealed class hookE12ScanResult
    {
        /// <summary>0 no virus, 1 virus present.</summary>
        public int Result { get; internal set; }
        public string VirusName { get; internal set; }
        public hookE12PolicyGroup[] PolicyGroups { get; internal set; }
    }

    /// <summary>The scanner as the agent calls it.</summary>
    public sealed class hookE12Scanner : IDisposable
    {
        const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        bool m_disposed;

        public hookE12Scanner()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALVINEX_SCAN_RULES")))
                throw new System.Runtime.InteropServices.COMException("Class not registered: the scanner is not installed.", unchecked((int)0x80040154));
        }

        public hookE12ScanResult ScanMail(byte[] mime, string sender, string[] recipients)
        {
            if (m_disposed) throw new ObjectDisposedException("hookE12Scanner");
            string text = Encoding.UTF8.GetString(mime);
            bool infected = text.Contains(Eicar) || Regex.Matches(text, @"(?m)^(?:[A-Za-z0-9+/=]{16,}\r?(?:\n|$))+")
                .Cast<Match>().Any(m => Decodes(m.Value).Contains(Eicar));
            var rules = Rules.Load();
            var groups = recipients.GroupBy(r => rules.PolicyOf(r), StringComparer.OrdinalIgnoreCase)
                .Select(g => new hookE12PolicyGroup { Policy = g.Key, GlobalAccept = rules.IsApproved(g.Key, sender), Recipients = g.ToArray() })
                .ToArray();
            return new hookE12ScanResult { Result = infected ? 1 : 0, VirusName = infected ? "Eicar_test_file" : "", PolicyGroups = groups };
        }

        static string Decodes(string base64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(base64, @"\s", ""))); }
            catch (FormatException) { return ""; }
        }

        public void Dispose() { m_disposed = true; }

        sealed class Rules
        {
            readonly List<KeyValuePair<string, string[]>> m_policies = new List<KeyValuePair<string, string[]>>();
            readonly Dictionary<string, string[]> m_approved = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            internal static Rules Load()
            {
                var rules = new Rules();
                string path = Environment.GetEnvironmentVariable("ZALVINEX_SCAN_RULES");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return rules;
                foreach (string line in File.ReadAllLines(path))
                {
                    Match m = Regex.Match(line, @"^\s*(policy|approved)\s+([^:]+):(.*)$", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    string[] addresses = m.Groups[3].Value.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                    if (m.Groups[1].Value.ToLowerInvariant() == "policy") rules.m_policies.Add(new KeyValuePair<string, string[]>(m.Groups[2].Value.Trim(), addresses));
                    else rules.m_approved[m.Groups[2].Value.Trim()] = addresses;
                }
                return rules;
            }

            internal string PolicyOf(string recipient)
            {
                foreach (var p in m_policies)
                    if (p.Value.Contains(recipient, StringComparer.OrdinalIgnoreCase)) return p.Key;
                return "Default";
            }

            internal bool IsApproved(string policy, string sender)
            {
                string[] approved;
                return m_approved.TryGetValue(policy, out approved) && approved.Contains(sender, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>The running service's part: the named events and the mutex the agent's monitor
    /// opens. The dead mutex is owned by the service's own thread while it runs.</summary>
    public sealed class hookE12ScanService : IDisposable
    {
        readonly List<EventWaitHandle> m_events = new List<EventWaitHandle>();
        readonly EventWaitHandle m_smtpEnable, m_smtpDisable, m_alive;
        readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        readonly ManualResetEvent m_ready = new ManualResetEvent(false);
        readonly Thread m_thread;

        hookE12ScanService()
        {
            m_alive = Create("ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_ALIVE_EVENT", EventResetMode.ManualReset);
            m_smtpEnable = Create("ZALVINEX_SMTP_SCAN_HOOK_SMTP_ENABLE_EVENT", EventResetMode.AutoReset);
            m_smtpDisable = Create("ZALVINEX_SMTP_SCAN_HOOK_SMTP_DISABLE_EVENT", EventResetMode.AutoReset);
            Create("ZALVINEX_SMTP_SCAN_HOOK_ERS_ENABLE_EVENT", EventResetMode.AutoReset);
            Create("ZALVINEX_SMTP_SCAN_HOOK_ERS_DISABLE_EVENT", EventResetMode.AutoReset);
            Create("ZALVINEX_DB_CONNECTION_BROKEN", EventResetMode.AutoReset);
            Create("ZALVINEX_DB_CONNECTION_OK", EventResetMode.AutoReset);
            m_thread = new Thread(Run) { IsBackground = true };
            m_thread.Start();
            m_ready.WaitOne();
        }

        EventWaitHandle Create(string name, EventResetMode mode)
        {
            var e = new EventWaitHandle(false, mode, name);
            m_events.Add(e);
            return e;
        }

        void Run()
        {
            using (var dead = new Mutex(true, "ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_DEAD_MUTEX"))
            {
                m_alive.Set();
                m_smtpEnable.Set();
                m_ready.Set();
                m_stop.WaitOne();
                m_alive.Reset();
                dead.ReleaseMutex();
            }
        }

        public static hookE12ScanService Start() { return new hookE12ScanService(); }

        /// <summary>SMTP scanning switched on or off, as the service's settings do.</summary>
        public void SetSmtpScanning(bool enabled) { (enabled ? m_smtpEnable : m_smtpDisable).Set(); }

        public void Dispose()
        {
            m_stop.Set();
            m_thread.Join();
            foreach (var e in m_events) e.Dispose();
        }
    }
}
