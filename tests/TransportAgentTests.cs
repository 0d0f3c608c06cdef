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
using Xunit;

namespace Tests
{
    /// <summary>
    /// The transport agent as Exchange transport runs it: through the example host, as a
    /// process, and through tests that do the host's part in an application domain of their own.
    /// </summary>
    public class TransportAgentTests
    {
        const string Stamp = "X-MS-Exchange-Organization-AVStamp-Mailbox: ScanMail;1;0;This mail has been scanned by AlmeZo ScanMail for Microsoft Exchange;";
        const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        const string Rules = "policy Finance: alice@test.local, bob@test.local\npolicy Sales: carol@test.local\npolicy Legal: dave@test.local\napproved Finance: boss@partner.test\n";

        static readonly string Dir = TestEnvironment.NewTempFolder("transport");

        static string Message(string body)
        {
            string file = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".eml");
            File.WriteAllText(file, "From: sender@else.test\r\nTo: alice@test.local\r\nSubject: Test\r\n\r\n" + body + "\r\n");
            return file;
        }

        /// <summary>The host's environment: a registry and an event log of its own (the process's
        /// registry holds what other tests wrote), and the scanner's rules.</summary>
        static Dictionary<string, string> HostEnvironment(bool withRules)
        {
            string rules = Path.Combine(Dir, "rules.txt");
            File.WriteAllText(rules, Rules);
            return new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", TestEnvironment.NewRegistry() },
                { "EVENTLOG_DIR", TestEnvironment.NewTempFolder("eventlog") },
                { "ZALVINEX_SCAN_RULES", withRules ? rules : "" },
            };
        }

        /// <summary>Runs the example host; gives its lines.</summary>
        static string[] Host(bool withRules, params string[] args)
        {
            var env = HostEnvironment(withRules);
            var result = TestEnvironment.RunExe(Path.Combine(TestEnvironment.BinDir, "TransportHost.exe"), Dir, env, args);
            Assert.Equal(0, result.ExitCode);
            return result.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void CleanMessageIsDeliveredAndStamped()
        {
            string line = Assert.Single(Host(true, Message("Hello"), "--from", "sender@else.test", "--to", "alice@test.local,bob@test.local"));
            Assert.StartsWith("delivered: alice@test.local,bob@test.local | " + Stamp + " |", line);
            Assert.Contains("ZALVINEX-HOOK-POLICY-MATCHING-GROUPS=Finance|0|alice@test.local,bob@test.local", line);
            Assert.DoesNotContain("FORK-SERVER", line);
        }

        [Fact]
        public void InfectedMessageIsRejectedAtEndOfData()
        {
            Assert.Equal(new[] { "rejected: 550 5.7.1 Message rejected by the mail scanning agent" },
                Host(true, Message(Eicar), "--from", "sender@else.test", "--to", "alice@test.local"));
            // Base64-encoded in an attachment too.
            Assert.StartsWith("rejected:", Host(true, Message("--b\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes(Eicar))),
                "--from", "sender@else.test", "--to", "alice@test.local")[0]);
        }

        [Fact]
        public void GroupRecipientsAreSplitFromTheOthers()
        {
            string[] lines = Host(true, Message("Hello"), "--from", "sender@else.test", "--to", "alice@test.local,sales@test.local",
                "--group", "sales@test.local=erin@test.local,frank@test.local");
            Assert.Equal(2, lines.Length);
            // The others stay on the message; the group's members leave for a fork, scanned as a
            // copy of it and not split again.
            Assert.StartsWith("delivered: alice@test.local | " + Stamp, lines[0]);
            Assert.Contains("ZALVINEX-HOOK-IS-FORKED-MAIL=False", lines[0]);
            Assert.Contains("ZALVINEX-HOOK-POLICY-FORK-SERVER=" + System.Net.Dns.GetHostName(), lines[0]);
            Assert.StartsWith("delivered: erin@test.local,frank@test.local | " + Stamp, lines[1]);
            Assert.Contains("ZALVINEX-HOOK-IS-FORKED-MAIL=True", lines[1]);
        }

        [Fact]
        public void EachCopyHoldsOnePolicyGroup()
        {
            // Three policies: split one group at a time.
            string[] lines = Host(true, Message("Hello"), "--from", "sender@else.test", "--to", "alice@test.local,carol@test.local,bob@test.local,dave@test.local");
            Assert.Equal(new[] { "delivered: alice@test.local,bob@test.local", "delivered: carol@test.local", "delivered: dave@test.local" },
                lines.Select(l => l.Split('|')[0].Trim()));
            Assert.All(lines, l => Assert.Contains(Stamp, l));

            // The sender is approved by the Finance policy only: the globally accepted copy is marked.
            lines = Host(true, Message("Hello"), "--from", "boss@partner.test", "--to", "carol@test.local,alice@test.local,bob@test.local");
            Assert.Equal(new[] { "delivered: carol@test.local", "delivered: alice@test.local,bob@test.local" }, lines.Select(l => l.Split('|')[0].Trim()));
            Assert.DoesNotContain("GLOBAL-WL", lines[0]);
            Assert.Contains("ZALVINEX-HOOK-FORK-MAIL-OF-GLOBAL-WL=True", lines[1]);
        }

        [Fact]
        public void WithoutTheScannerMailFlowsAndWithoutTheAgentMailIsUntouched()
        {
            // The scanner service is not running: unscanned.
            string line = Assert.Single(Host(true, Message("Hello"), "--from", "sender@else.test", "--to", "alice@test.local", "--no-scanner"));
            Assert.StartsWith("delivered: alice@test.local | no AV stamp | ZALVINEX-HOOK-IS-FORKED-MAIL=False", line);
            // The scanner is not installed: the factories hand out the null agent.
            Assert.Equal(new[] { "delivered: alice@test.local | no AV stamp" },
                Host(false, Message(Eicar), "--from", "sender@else.test", "--to", "alice@test.local"));
        }

        [Fact]
        public void RoutingDeletesInfectedMail()
        {
            var env = HostEnvironment(true);
            string trace = Path.Combine(TestEnvironment.NewTempFolder("trace"), "trace.log");
            env["UTILDEBUG_LOG"] = trace;
            TestEnvironment.RunInDomain(GetType(), nameof(RoutingDeletesBody), env);
            // Close disposed the agent (its monitor thread ended) and the settings (their
            // registry monitor ended).
            string[] lines = File.ReadAllLines(trace);
            int closed = Array.FindIndex(lines, l => l.EndsWith("\thookE12RoutingAgentFactory::Close()"));
            Assert.True(closed >= 0);
            Assert.Contains(lines.Skip(closed), l => l.EndsWith("\thookE12MonitorThread::Run()") && l.Contains("\t0x0111\t"));
            Assert.Contains(lines.Skip(closed), l => l.EndsWith("\tRegistry monitor thread ends"));
        }

        static void RoutingDeletesBody()
        {
            // The agent-loaded mutex is open already: the monitor, not granted it, still ends
            // normally at Close.
            using (new Mutex(false, "TM_ZALVINEX_TH_EE"))
            using (var service = hookE12ScanService.Start())
            {
                var factory = new hookE12RoutingAgentFactory();
                Thread.Sleep(500);
                RoutingAgent agent = factory.CreateAgent(new SmtpServer("hub"));
                var item = new MailItem(Encoding.UTF8.GetBytes("Subject: x\r\n\r\n" + Eicar + "\r\n"), "sender@else.test", new[] { "alice@test.local" });
                var source = new ResolvedMessageEventSource(item);
                agent.RaiseResolvedMessage(source, new QueuedMessageEventArgs(item));
                Assert.True(source.IsDeleted);
                factory.Close();
            }
        }

        [Fact]
        public void ScannerStatesAndTheEventWrittenOnceAnHour()
        {
            var env = HostEnvironment(true);
            TestEnvironment.RunInDomain(GetType(), nameof(ScannerNotRunningBody), env);
            TestEnvironment.RunInDomain(GetType(), nameof(SmtpScanningSwitchedBody), env);
            // Not running: one event for each agent, however many mails.
            string[] lines = File.ReadAllLines(Path.Combine(env["EVENTLOG_DIR"], "ZALVINEX.log"));
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.Contains("\tError\t0xCFFF3003\t", l));
            TestEnvironment.RunInDomain(GetType(), nameof(ScannerStopsBody), HostEnvironment(true));
        }

        static bool Stamped(TransportHost.Host host)
        {
            string line = host.Deliver(Encoding.UTF8.GetBytes("Subject: x\r\n\r\nHello\r\n"), "sender@else.test", new[] { "alice@test.local" }, new Dictionary<string, string[]>()).Single();
            return line.Contains(Stamp);
        }

        static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 50; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        static void ScannerNotRunningBody()
        {
            using (var host = new TransportHost.Host(false))
            {
                Assert.False(Stamped(host));
                Assert.False(Stamped(host));
            }
        }

        static void SmtpScanningSwitchedBody()
        {
            using (var host = new TransportHost.Host(true))
            {
                var scanner = (hookE12ScanService)host.Scanner;
                Assert.True(Eventually(() => Stamped(host)));
                // The agent's monitor sees the scanner's events on its own thread.
                scanner.SetSmtpScanning(false);
                Assert.True(Eventually(() => !Stamped(host)));
                scanner.SetSmtpScanning(true);
                Assert.True(Eventually(() => Stamped(host)));
            }
        }

        static void ScannerStopsBody()
        {
            using (var host = new TransportHost.Host(true))
            {
                Assert.True(Eventually(() => Stamped(host)));
                // The scanner stops: mail goes unscanned, and the scanner, when it comes back,
                // still finds the agent loaded.
                host.Scanner.Dispose();
                Assert.True(Eventually(() => !Stamped(host)));
                Thread.Sleep(500);
                Assert.True(EventWaitHandle.OpenExisting("TM_ZALVINEX_TH_SE").WaitOne(0));
            }
        }
    }
}
