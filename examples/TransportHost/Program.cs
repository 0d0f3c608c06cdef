// Example host: does Exchange transport's part for the transport agent, and no more. It reads a
// message and its envelope, starts the scanner stand-in (unless told not to), creates both agent
// factories and their agents as transport does, raises their events, follows forks through the
// same events, and prints each resulting message. Then it closes the factories.
//
//   mono TransportHost.exe <message.eml> --from <sender> --to <recipient,...>
//        [--group <group address>=<member,...>]... [--no-scanner] [--submitted]
//
// With --submitted the message comes as a mailbox store submits it: no SMTP receive event, only
// the routing agent's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlmeZo.ZALVINEX.hookE12ComInterop;
using AlmeZo.ZALVINEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace TransportHost
{
    public sealed class Host : IDisposable
    {
        readonly SmtpServer m_server = new SmtpServer(Environment.MachineName);
        // Typed IDisposable, so a host without the scanner never loads its assembly.
        IDisposable m_scanner;
        hookE12SmtpReceiveAgentFactory m_smtpFactory;
        hookE12RoutingAgentFactory m_routingFactory;

        /// <summary>Starts the scanner (unless told not to) and loads the agent, as transport
        /// does at start.</summary>
        public Host(bool startScanner)
        {
            if (startScanner) m_scanner = StartScanner();
            m_smtpFactory = new hookE12SmtpReceiveAgentFactory();
            m_routingFactory = new hookE12RoutingAgentFactory();
            // The agent's monitor sees the scanner's events on its own thread.
            Thread.Sleep(2000);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static IDisposable StartScanner() { return hookE12ScanService.Start(); }

        /// <summary>The scanner service stand-in, when the host started it.</summary>
        public IDisposable Scanner { get { return m_scanner; } }

        /// <summary>Receives one message over SMTP (unless a mailbox store submitted it), resolves
        /// it (expanding groups) and routes it and its forks; gives one line per resulting message.</summary>
        public List<string> Deliver(byte[] mime, string from, string[] to, IDictionary<string, string[]> groups, bool submitted = false)
        {
            var results = new List<string>();
            var received = new MailItem(mime, from, to);
            var endOfData = new EndOfDataEventSource();
            if (!submitted) m_smtpFactory.CreateAgent(m_server).RaiseEndOfData(endOfData, new EndOfDataEventArgs(received));
            if (endOfData.IsRejected)
            {
                results.Add("rejected: " + endOfData.Rejection);
                return results;
            }
            foreach (var g in groups) received.ExpandGroup(g.Key, g.Value);

            RoutingAgent agent = m_routingFactory.CreateAgent(m_server);
            var queue = new Queue<MailItem>();
            queue.Enqueue(received);
            while (queue.Count > 0)
            {
                MailItem item = queue.Dequeue();
                var args = new QueuedMessageEventArgs(item);
                agent.RaiseSubmittedMessage(new SubmittedMessageEventSource(item), args);
                var resolved = new ResolvedMessageEventSource(item);
                agent.RaiseResolvedMessage(resolved, args);
                foreach (MailItem fork in resolved.CompleteForks()) queue.Enqueue(fork);
                if (resolved.IsDeleted)
                {
                    results.Add("deleted: " + string.Join(",", item.Recipients.Select(r => r.Address.ToString())));
                    continue;
                }
                agent.RaiseRoutedMessage(new RoutedMessageEventSource(item), args);
                results.Add(Describe(item));
            }
            return results;
        }

        static string Describe(MailItem item)
        {
            var sb = new StringBuilder("delivered: " + string.Join(",", item.Recipients.Select(r => r.Address.ToString())));
            string mime;
            using (var reader = new StreamReader(item.GetMimeReadStream())) mime = reader.ReadToEnd();
            string stamp = mime.Split(new[] { "\r\n" }, StringSplitOptions.None).TakeWhile(l => l.Length > 0)
                .FirstOrDefault(l => l.StartsWith("X-MS-Exchange-Organization-AVStamp-Mailbox:"));
            sb.Append(" | ").Append(stamp ?? "no AV stamp");
            foreach (var p in item.Properties.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append(" | ").Append(p.Key).Append('=').Append(p.Value);
            return sb.ToString();
        }

        /// <summary>Closes the factories, as transport does at shutdown, and stops the scanner.</summary>
        public void Dispose()
        {
            m_smtpFactory.Close();
            m_routingFactory.Close();
            if (m_scanner != null) m_scanner.Dispose();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: TransportHost.exe <message.eml> --from <sender> --to <recipient,...> [--group <group>=<member,...>]... [--no-scanner] [--submitted]");
                return 2;
            }
            string from = "";
            var to = new List<string>();
            var groups = new Dictionary<string, string[]>();
            bool scanner = true, submitted = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--from": from = args[++i]; break;
                    case "--to": to.AddRange(args[++i].Split(',')); break;
                    case "--group":
                        string[] g = args[++i].Split('=');
                        groups[g[0]] = g[1].Split(',');
                        break;
                    case "--no-scanner": scanner = false; break;
                    case "--submitted": submitted = true; break;
                }
            }
            using (var host = new Host(scanner))
                foreach (string line in host.Deliver(File.ReadAllBytes(args[0]), from, to.ToArray(), groups, submitted))
                    Console.WriteLine(line);
            return 0;
        }
    }
}
