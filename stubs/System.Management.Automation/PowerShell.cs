// Stand-in for Windows PowerShell's hosting API: PowerShell, PSCommand, RunspaceInvoke and
// PSDataCollection, running their commands in the runspace's PowerShell process.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public sealed class PSCommand
    {
        public PSCommand() { Commands = new CommandCollection(); }

        public CommandCollection Commands { get; private set; }

        public PSCommand AddCommand(string command) { Commands.Add(new Command(command)); return this; }
        public PSCommand AddCommand(Command command) { Commands.Add(command); return this; }
        public PSCommand AddScript(string script) { Commands.Add(new Command(script, true)); return this; }

        public PSCommand AddParameter(string name, object value)
        {
            Last.Parameters.Add(name, value);
            return this;
        }

        public PSCommand AddParameter(string name)
        {
            Last.Parameters.Add(name);
            return this;
        }

        public void Clear() { Commands.Clear(); }

        Command Last
        {
            get
            {
                if (Commands.Count == 0) throw new InvalidOperationException("A command is required to add a parameter.");
                return Commands[Commands.Count - 1];
            }
        }
    }

    public class PSDataCollection<T> : Collection<T>, IDisposable
    {
        public PSDataCollection() { }
        public PSDataCollection(IEnumerable<T> items) { foreach (T item in items) Add(item); }
        public void Dispose() { }
    }

    public sealed class PowerShell : IDisposable
    {
        PSCommand m_commands = new PSCommand();
        Runspace m_ownRunspace;

        PowerShell() { }

        public static PowerShell Create() { return new PowerShell(); }

        Runspace m_runspace;

        /// <summary>As in Windows PowerShell, a new runspace of its own until one is given; it
        /// opens at the first Invoke.</summary>
        public Runspace Runspace
        {
            get
            {
                if (m_runspace == null) m_runspace = m_ownRunspace = RunspaceFactory.CreateRunspace();
                return m_runspace;
            }
            set { m_runspace = value; }
        }

        public PSCommand Commands
        {
            get { return m_commands; }
            set { m_commands = value ?? new PSCommand(); }
        }

        public PowerShell AddCommand(string command) { m_commands.AddCommand(command); return this; }
        public PowerShell AddCommand(Command command) { m_commands.AddCommand(command); return this; }
        public PowerShell AddScript(string script) { m_commands.AddScript(script); return this; }
        public PowerShell AddParameter(string name, object value) { m_commands.AddParameter(name, value); return this; }
        public PowerShell AddParameter(string name) { m_commands.AddParameter(name); return this; }

        public Collection<PSObject> Invoke()
        {
            Runspace runspace = Runspace;
            if (runspace == m_ownRunspace && runspace.RunspaceStateInfo.State == RunspaceState.BeforeOpen) runspace.Open();
            if (m_commands.Commands.Count == 0)
                throw new InvalidOperationException("No commands are specified.");
            return runspace.Process.RunPipeline(m_commands.Commands);
        }

        public IAsyncResult BeginInvoke()
        {
            return Task.Factory.StartNew(() => new PSDataCollection<PSObject>(Invoke()));
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            // Null or a result from another instance is not checked here. PowerShell throws
            // ArgumentNullException for null and rejects a result that another instance began.
            var task = (Task<PSDataCollection<PSObject>>)asyncResult;
            try { return task.Result; }
            catch (AggregateException e) { throw e.InnerException; }
        }

        public void Dispose()
        {
            if (m_ownRunspace != null) m_ownRunspace.Dispose();
            m_ownRunspace = null;
        }
    }

    public class RunspaceInvoke : IDisposable
    {
        readonly Runspace m_runspace;

        public RunspaceInvoke(Runspace runspace) { m_runspace = runspace; }

        public Collection<PSObject> Invoke(string script)
        {
            return m_runspace.Process.RunScript(script);
        }

        /// <summary>The runspace belongs to the caller, which closes it.</summary>
        public void Dispose() { }
    }
}
