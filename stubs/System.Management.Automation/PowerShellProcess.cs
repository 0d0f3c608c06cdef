// Stand-in for Windows PowerShell's hosting API: the link to one real PowerShell process that
// runs stubs/System.Management.Automation/host.ps1, JSON lines over stdin and stdout.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    internal sealed class PowerShellProcess : IDisposable
    {
        const string Marker = "\u0001SMA:";
        static readonly JavaScriptSerializer s_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        readonly Process m_process;
        readonly object m_lock = new object();

        internal static string RepoRoot
        {
            get
            {
                foreach (AssemblyMetadataAttribute a in typeof(PowerShellProcess).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (a.Key == "RepoRoot") return a.Value;
                return "";
            }
        }

        internal static string ExchangeModulePath
        {
            get { return Path.Combine(RepoRoot, "stubs", "Exchange", "ExchangeStandIn.psm1"); }
        }

        internal PowerShellProcess()
        {
            string pwsh = Environment.GetEnvironmentVariable("SMA_STANDIN_PWSH");
            if (string.IsNullOrEmpty(pwsh)) pwsh = Path.Combine(RepoRoot, ".tools", "pwsh", "pwsh");
            string host = Path.Combine(RepoRoot, "stubs", "System.Management.Automation", "host.ps1");
            var info = new ProcessStartInfo(pwsh, "-NoLogo -NoProfile -NonInteractive -Command \". '" + host.Replace("'", "''") + "'\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            m_process = Process.Start(info);
            m_process.ErrorDataReceived += delegate { };
            m_process.BeginErrorReadLine();
            m_process.StandardInput.AutoFlush = true;
        }

        /// <summary>Imports a module into the global scope, with its arguments.</summary>
        internal void Import(string path, params object[] arguments)
        {
            var args = new List<object>();
            foreach (object a in arguments) args.Add(Encode(a));
            Send(new Dictionary<string, object> { { "op", "import" }, { "path", path }, { "args", args } });
        }

        internal Collection<PSObject> RunScript(string text)
        {
            return Send(new Dictionary<string, object> { { "op", "script" }, { "text", text } });
        }

        internal Collection<PSObject> RunPipeline(IEnumerable<Runspaces.Command> commands)
        {
            var list = new List<object>();
            foreach (Runspaces.Command c in commands)
            {
                var ps = new List<object>();
                foreach (Runspaces.CommandParameter p in c.Parameters)
                    ps.Add(new Dictionary<string, object> { { "name", p.Name }, { "value", p.HasValue ? Encode(p.Value) : new Dictionary<string, object> { { "t", "switch" } } } });
                list.Add(new Dictionary<string, object> { { "name", c.CommandText }, { "isScript", c.IsScript }, { "params", ps } });
            }
            return Send(new Dictionary<string, object> { { "op", "pipeline" }, { "commands", list } });
        }

        Collection<PSObject> Send(Dictionary<string, object> request)
        {
            string line;
            lock (m_lock)
            {
                m_process.StandardInput.WriteLine(s_json.Serialize(request));
                do
                {
                    line = m_process.StandardOutput.ReadLine();
                    if (line == null) throw new RuntimeException("The PowerShell process has ended.");
                } while (!line.StartsWith(Marker, StringComparison.Ordinal));
            }
            var answer = (Dictionary<string, object>)s_json.DeserializeObject(line.Substring(Marker.Length));
            if (!(bool)answer["ok"]) throw new RuntimeException((string)answer["error"]);
            var result = new Collection<PSObject>();
            foreach (object o in AsList(answer["objects"]))
                result.Add(PSObject.AsPSObject(Decode((Dictionary<string, object>)o)));
            return result;
        }

        static IEnumerable AsList(object o)
        {
            if (o == null) return new object[0];
            return o as object[] ?? (IEnumerable)new[] { o };
        }

        /// <summary>
        /// Values cross to the PowerShell process as JSON. Enums, Guids, Uris and any type not
        /// listed arrive as strings, whereas in-process PowerShell passes the object itself.
        /// </summary>
        internal static object Encode(object value)
        {
            var psobj = value as PSObject;
            if (psobj != null) value = psobj.BaseObject;
            var e = new Dictionary<string, object>();
            if (value == null) e["t"] = "null";
            else if (value is string || value is char) { e["t"] = "string"; e["v"] = value.ToString(); }
            else if (value is bool) { e["t"] = "bool"; e["v"] = value; }
            else if (value is SwitchParameter) { e["t"] = "bool"; e["v"] = ((SwitchParameter)value).IsPresent; }
            else if (value is int || value is short || value is byte || value is uint && (uint)value <= int.MaxValue) { e["t"] = "int"; e["v"] = Convert.ToInt32(value); }
            else if (value is long || value is uint || value is ulong) { e["t"] = "long"; e["v"] = Convert.ToInt64(value); }
            else if (value is double || value is float || value is decimal) { e["t"] = "double"; e["v"] = Convert.ToDouble(value); }
            else if (value is DateTime) { e["t"] = "datetime"; e["v"] = ((DateTime)value).ToString("o"); }
            else if (value is Enum || value is Guid || value is Uri) { e["t"] = "string"; e["v"] = value.ToString(); }
            else if (value is PSCredential)
            {
                var cred = (PSCredential)value;
                e["t"] = "credential"; e["user"] = cred.UserName; e["password"] = cred.PlainPassword;
            }
            else if (value is Security.SecureString) { e["t"] = "securestring"; e["v"] = PSCredential.ToPlain((Security.SecureString)value); }
            else if (value is IEnumerable)
            {
                var items = new List<object>();
                foreach (object item in (IEnumerable)value) items.Add(Encode(item));
                Type et = value.GetType().IsArray ? value.GetType().GetElementType() : typeof(object);
                e["t"] = "array";
                e["e"] = et == typeof(string) ? "string" : et == typeof(int) ? "int" : et == typeof(long) ? "long" : et == typeof(bool) ? "bool" : "object";
                e["v"] = items;
            }
            else if (psobj != null)
            {
                var props = new List<object>();
                foreach (PSPropertyInfo p in psobj.Properties) props.Add(new Dictionary<string, object> { { "n", p.Name }, { "v", Encode(p.Value) } });
                e["t"] = "object"; e["text"] = psobj.ToString(); e["props"] = props;
            }
            else { e["t"] = "string"; e["v"] = value.ToString(); }
            return e;
        }

        static object Decode(Dictionary<string, object> e)
        {
            object v;
            e.TryGetValue("v", out v);
            switch ((string)e["t"])
            {
                case "null": return null;
                case "string": return (string)v;
                case "bool": return Convert.ToBoolean(v);
                case "int": return Convert.ToInt32(v);
                case "long": return Convert.ToInt64(v);
                case "double": return Convert.ToDouble(v);
                case "datetime": return DateTime.Parse((string)v, null, Globalization.DateTimeStyles.RoundtripKind);
                case "guid": return new Guid((string)v);
                case "array":
                {
                    var items = new List<object>();
                    foreach (object item in AsList(v)) items.Add(Decode((Dictionary<string, object>)item));
                    switch ((string)e["e"])
                    {
                        case "string": return items.ConvertAll(i => (string)i).ToArray();
                        case "int": return items.ConvertAll(i => (int)i).ToArray();
                        case "long": return items.ConvertAll(i => (long)i).ToArray();
                        case "bool": return items.ConvertAll(i => (bool)i).ToArray();
                        // Arrays of any other element type come back as object[], not as their own
                        // array type.
                        default: return items.ToArray();
                    }
                }
                // Anything else comes back as a PSObject that holds a copy of the properties and
                // the text. It has no base object, so its BaseObject is the PSObject itself.
                // PowerShell gives the live result object.
                default:
                {
                    var obj = new PSObject(null, (string)e["text"]);
                    foreach (object p in AsList(e["props"]))
                    {
                        var pd = (Dictionary<string, object>)p;
                        object pv = Decode((Dictionary<string, object>)pd["v"]);
                        obj.AddProperty((string)pd["n"], pv);
                    }
                    return obj;
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // The process ends when its input closes; at shutdown (a finalizer closing the
                // runspace) Mono cannot wait for it, so it is left to end by itself.
                m_process.StandardInput.Close();
                if (!Environment.HasShutdownStarted && !m_process.WaitForExit(5000)) m_process.Kill();
            }
            catch (Exception) { }
            m_process.Dispose();
        }
    }
}
