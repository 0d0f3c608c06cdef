using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;

namespace Tests
{
    /// <summary>
    /// A test organization for the Exchange shell stand-in, and a registry folder holding the
    /// host's keys. Run starts a fresh application domain, as a new process of the product's COM
    /// caller would be, so the wrappers' static state and Mono's registry start anew.
    /// </summary>
    public sealed class ExchangeTestHost
    {
        public const string V14 = @"SOFTWARE\Microsoft\ExchangeServer\v14\Setup";
        public const string V15 = @"SOFTWARE\Microsoft\ExchangeServer\v15\Setup";
        public const string ProductKey = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";

        public readonly string OrgDir, Registry, Trace;
        readonly Dictionary<string, Dictionary<string, string>> m_values = new Dictionary<string, Dictionary<string, string>>();

        public ExchangeTestHost(string orgFile, params string[] keys)
        {
            OrgDir = TestEnvironment.NewTempFolder("org");
            // @HOST@ names this machine, as the code's Dns.GetHostName() and MachineName do.
            File.WriteAllText(Path.Combine(OrgDir, "org.json"), File.ReadAllText(Path.Combine(TestEnvironment.BinDir, orgFile)).Replace("@HOST@", System.Net.Dns.GetHostName()));
            Registry = TestEnvironment.NewRegistry(keys);
            Trace = Path.Combine(OrgDir, "trace.log");
        }

        public string OrgJson { get { return File.ReadAllText(Path.Combine(OrgDir, "org.json")); } }

        /// <summary>Sets a registry value (an int, or a string) as Mono keeps it.</summary>
        public ExchangeTestHost Value(string key, string name, object value)
        {
            Dictionary<string, string> values;
            if (!m_values.TryGetValue(key, out values)) m_values[key] = values = new Dictionary<string, string>();
            values[name] = value is int
                ? "<value name=\"" + SecurityElement.Escape(name) + "\" type=\"int\">" + value + "</value>"
                : "<value name=\"" + SecurityElement.Escape(name) + "\" type=\"string\">" + SecurityElement.Escape((string)value) + "</value>";
            string dir = Path.Combine(Registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n" + string.Join("\n", values.Values) + "\n</values>\n", Encoding.UTF8);
            return this;
        }

        /// <summary>The remote branch: EWSLocalCall = "0".</summary>
        public ExchangeTestHost Remote(bool remote)
        {
            return remote ? Value(ProductKey, "EWSLocalCall", "0") : this;
        }

        /// <summary>Runs a static method of a test class in a new application domain.</summary>
        public void Run(Type type, string method)
        {
            TestEnvironment.RunInDomain(type, method, new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Registry },
                { "EXCHANGE_STANDIN_DIR", OrgDir },
                { "UTILDEBUG_LOG", Trace },
            });
        }

        public string TraceText { get { return File.Exists(Trace) ? File.ReadAllText(Trace) : ""; } }
    }
}
