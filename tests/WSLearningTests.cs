/*
 * Runs WSLearning.exe as a child process, each call in a fresh temp folder, and checks its exit
 * code, its standard output progress lines and the Debug/WSLearning.log it writes there. The three
 * tests cover a wrong argument count, configurations that are malformed or missing a field, and a
 * full configuration that the engine then refuses; each expects exit code 255 and a final error
 * progress line.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>WSLearning.exe run as the product runs it, in a working folder of its own.</summary>
    public class WSLearningTests
    {
        const string Full = "<Config><MBXList>alice@test.local;bob@test.local;carol@test.local</MBXList><AC>ABCD-1234</AC><HomeDir>/opt/zalvinex/</HomeDir>" +
            "<TMASElog>2</TMASElog><ProductName>ScanMail</ProductName><ProductVersion>14.0</ProductVersion><Proxy><Enable>0</Enable></Proxy></Config>";

        static TestEnvironment.ProcessResult Run(out string log, params string[] args)
        {
            // A new folder per call keeps every log read here to the one run that wrote it.
            string work = TestEnvironment.NewTempFolder("wslearning");
            var result = TestEnvironment.RunExe(Path.Combine(TestEnvironment.ProjectBin("src/ConsoleApplication1"), "WSLearning.exe"), work, args);
            // File.ReadAllText throws if the program never created this log, which fails the test.
            log = File.ReadAllText(Path.Combine(work, "Debug", "WSLearning.log"));
            return result;
        }

        [Fact]
        public void WrongCommandLinePrintsUsage()
        {
            string log;
            // No argument and two arguments both count as a wrong command line.
            foreach (var args in new[] { new string[0], new[] { Full, "extra" } })
            {
                var result = Run(out log, args);
                Assert.Equal(255, result.ExitCode);
                Assert.Equal("Usage: WSLearning.exe [XML format configuration]\nwslearning_progress;error;1\n", result.Output);
                Assert.Contains("Wrong commandline", log);
            }
        }

        [Fact]
        public void BadConfigurationIsACommandError()
        {
            string log;
            // A truncated document, then a full one without AC, then one without TMASElog.
            foreach (string config in new[] { "<Config><MBXList>", Full.Replace("<AC>ABCD-1234</AC>", ""), Full.Replace("<TMASElog>2</TMASElog>", "") })
            {
                var result = Run(out log, config);
                Assert.Equal(255, result.ExitCode);
                Assert.Equal("wslearning_progress;error;1\n", result.Output);
                Assert.Contains("\tException: ", log);
            }
        }

        [Fact]
        public void TheEngineRefusesTheActivationCode()
        {
            string log;
            var result = Run(out log, Full);
            Assert.Equal(255, result.ExitCode);
            // The 3 matches the three addresses in MBXList, as the log line below reports.
            Assert.Equal("wslearning_progress;init;3\nwslearning_progress;error;3\n", result.Output);
            Assert.Contains("3 mailboxes will be processed...", log);
            Assert.Contains("Engine init failed", log);
            Assert.Contains("Writing style manual training completed with errors.", log);
        }
    }
}
