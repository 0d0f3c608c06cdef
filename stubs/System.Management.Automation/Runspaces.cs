// Stand-in for Windows PowerShell's hosting API: runspaces, their configuration and connections.
// A runspace owns one PowerShell process while it is open. A runspace with an Exchange snap-in,
// or one connected to Exchange's remote endpoint (http://<host>/PowerShell, configuration
// Microsoft.Exchange), imports the Exchange shell stand-in (stubs/Exchange) at open.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public class PSSnapInInfo
    {
        internal PSSnapInInfo(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class RunspaceConfiguration
    {
        readonly List<string> m_snapIns = new List<string>();

        public static RunspaceConfiguration Create() { return new RunspaceConfiguration(); }

        /// <summary>
        /// This stub accepts any name and always sets warning to null. PowerShell's method throws
        /// when the named snap-in is not registered or cannot be loaded.
        /// </summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            m_snapIns.Add(name);
            return new PSSnapInInfo(name);
        }

        internal bool HasExchangeSnapIn
        {
            get { return m_snapIns.Exists(s => s.StartsWith("Microsoft.Exchange.Management.PowerShell.", StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public enum AuthenticationMechanism { Default, Basic, Negotiate, NegotiateWithImplicitCredential, Credssp, Digest, Kerberos }

    public abstract class RunspaceConnectionInfo
    {
        public int OpenTimeout { get; set; }
        public int OperationTimeout { get; set; }
        public int IdleTimeout { get; set; }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
            ShellUri = shellUri;
            Credential = credential;
        }

        public Uri ConnectionUri { get; private set; }
        public string ShellUri { get; private set; }
        public PSCredential Credential { get; private set; }
        public bool SkipCACheck { get; set; }
        public bool SkipCNCheck { get; set; }
        public bool SkipRevocationCheck { get; set; }

        internal bool IsExchangeEndpoint
        {
            get
            {
                return ConnectionUri != null
                    && ConnectionUri.AbsolutePath.TrimEnd('/').EndsWith("/PowerShell", StringComparison.OrdinalIgnoreCase)
                    && ShellUri != null && ShellUri.EndsWith("/Microsoft.Exchange", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public enum RunspaceState { BeforeOpen, Opening, Opened, Closed, Closing, Broken, Disconnecting, Disconnected, Connecting }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state) { State = state; }
        public RunspaceState State { get; private set; }
        public override string ToString() { return State.ToString(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(RunspaceConfiguration.Create(), null); }
        public static Runspace CreateRunspace(RunspaceConfiguration configuration) { return new Runspace(configuration, null); }
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) { return new Runspace(null, connectionInfo); }
    }

    public class Runspace : IDisposable
    {
        PowerShellProcess m_process;
        RunspaceState m_state = RunspaceState.BeforeOpen;

        internal Runspace(RunspaceConfiguration configuration, RunspaceConnectionInfo connectionInfo)
        {
            RunspaceConfiguration = configuration;
            ConnectionInfo = connectionInfo;
        }

        public RunspaceConfiguration RunspaceConfiguration { get; private set; }
        public RunspaceConnectionInfo ConnectionInfo { get; private set; }
        public RunspaceStateInfo RunspaceStateInfo { get { return new RunspaceStateInfo(m_state); } }

        public void Open()
        {
            // On a runspace that is not in BeforeOpen, this stub throws InvalidOperationException,
            // whereas PowerShell throws InvalidRunspaceStateException.
            if (m_state != RunspaceState.BeforeOpen)
                throw new InvalidOperationException("The runspace state is not valid for this operation: " + m_state);
            var wsman = ConnectionInfo as WSManConnectionInfo;
            try
            {
                m_process = new PowerShellProcess();
                if (RunspaceConfiguration != null && RunspaceConfiguration.HasExchangeSnapIn)
                    m_process.Import(PowerShellProcess.ExchangeModulePath, false, null);
                else if (wsman != null && wsman.IsExchangeEndpoint)
                    // A remote session: the endpoint checks the credential it is given, and its
                    // objects arrive as remoting deserializes them.
                    m_process.Import(PowerShellProcess.ExchangeModulePath, true, wsman.Credential);
                m_state = RunspaceState.Opened;
            }
            catch (Exception)
            {
                m_state = RunspaceState.Broken;
                if (m_process != null) m_process.Dispose();
                m_process = null;
                throw;
            }
        }

        internal PowerShellProcess Process
        {
            get
            {
                if (m_state != RunspaceState.Opened || m_process == null)
                    throw new InvalidRunspaceStateException("The runspace is not open; its state is " + m_state + ".");
                return m_process;
            }
        }

        public void Close()
        {
            if (m_process != null) m_process.Dispose();
            m_process = null;
            if (m_state != RunspaceState.BeforeOpen) m_state = RunspaceState.Closed;
        }

        public void Dispose() { Close(); }
    }

    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException(string message) : base(message) { }
    }

    public sealed class CommandParameter
    {
        internal CommandParameter(string name, object value, bool hasValue) { Name = name; Value = value; HasValue = hasValue; }
        public string Name { get; private set; }
        public object Value { get; private set; }
        internal bool HasValue { get; private set; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name) { Add(new CommandParameter(name, null, false)); }
        public void Add(string name, object value) { Add(new CommandParameter(name, value, true)); }
    }

    public sealed class Command
    {
        public Command(string command) : this(command, false) { }
        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
            Parameters = new CommandParameterCollection();
        }

        public string CommandText { get; private set; }
        public bool IsScript { get; private set; }
        public CommandParameterCollection Parameters { get; private set; }
        public override string ToString() { return CommandText; }
    }

    public sealed class CommandCollection : Collection<Command> { }
}
