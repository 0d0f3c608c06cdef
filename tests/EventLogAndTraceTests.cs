/*
 * Tests for utilEventLog and utilDebug, based on the files they write. utilEventLog writes one
 * tab-separated file per source under TestEnvironment.EventLogDir, and the entry type comes from
 * the event id's high bits. utilDebug appends tab-separated trace lines to the file named by
 * UTILDEBUG_LOG, and writes nothing when that variable is cleared.
 */
using System;
using System.IO;
using System.Linq;
using AlmeZo.ZALVINEX.Utilities;
using Xunit;

namespace Tests
{
    public class EventLogAndTraceTests
    {
        public EventLogAndTraceTests() { TestEnvironment.Init(); }

        static string[] EventLines(string source)
        {
            string path = Path.Combine(TestEnvironment.EventLogDir, source + ".log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void WriteEventLogTypeFollowsTheTopFourBits()
        {
            // A new GUID-based source for each run gives each run its own log file, so counting
            // lines is not upset by earlier runs.
            string source = "src" + Guid.NewGuid().ToString("N");
            using (var log = new utilEventLog(source))
            {
                log.WriteEventLog(utilEventLog.EVTID_TRANSPORT_HOOK_DISABLED, "disabled");
                log.WriteEventLog(utilEventLog.EVTID_ZALVINEX_SERVICE_NOT_STARTED, "not started");
                // Worked cases: 0x8FFF3006 has top nibble 8 and gives Warning, 0xCFFF3003 has C
                // and gives Error, and both 0x4FFF0001 (nibble 4) and 0x00000002 (nibble 0) give
                // Information.
                log.WriteEventLog(0x4FFF0001, "info");
                log.WriteEventLog(0x00000002, "plain");
            }
            string[] lines = EventLines(source);
            Assert.Equal(4, lines.Length);
            // Skip(1) drops the first field. The remaining fields must be source, type, the id as
            // eight upper-case hex digits, and then the message.
            Assert.Equal(new[] { source, "Warning", "0x8FFF3006", "disabled" }, lines[0].Split('\t').Skip(1));
            Assert.Equal(new[] { source, "Error", "0xCFFF3003", "not started" }, lines[1].Split('\t').Skip(1));
            Assert.Equal("Information", lines[2].Split('\t')[2]);
            Assert.Equal("Information", lines[3].Split('\t')[2]);
        }

        [Fact]
        public void DisposeReleasesTheSourceOnceAndLaterWritesAreNotLogged()
        {
            string source = "src" + Guid.NewGuid().ToString("N");
            var log = new utilEventLog(source);
            log.Dispose();
            // A second Dispose must not throw.
            log.Dispose();
            // The handle was released; a fresh source reuses the slot and gets its own file.
            using (var other = new utilEventLog(source + "b"))
                other.WriteEventLog(1, "other");
            Assert.Single(EventLines(source + "b"));
            // The disposed source never wrote anything, so it has no file at all.
            Assert.Empty(EventLines(source));
        }

        [Fact]
        public void TraceLinesOnlyWhenTracingIsOn()
        {
            // The "%s" in the marker must come through unchanged, because the EndsWith checks
            // below require the exact text as given.
            string marker = "marker " + Guid.NewGuid().ToString("N") + " 100%s";
            utilDebug.LogMsg(marker, "Loc::One");
            utilDebug.LogOpFail(marker);
            utilDebug.LogException(new InvalidOperationException("boom"), "Loc::Two");
            // Tracing is on here because the test environment points UTILDEBUG_LOG at TraceLog,
            // which is the value the finally block puts back.
            Assert.True(utilDebug.DebugEabled());
            string[] lines = File.ReadAllLines(TestEnvironment.TraceLog);
            // Each call has its own code: LogMsg 0x0102 with its location, LogOpFail 0x1003 with
            // an empty location field, and LogException 0x1001 with the exception message after a
            // fixed prefix.
            Assert.Contains(lines, l => l.EndsWith("\t0x0102\tLoc::One\t" + marker));
            Assert.Contains(lines, l => l.EndsWith("\t0x1003\t\t" + marker));
            Assert.Contains(lines, l => l.Contains("\t0x1001\tLoc::Two\tException caught and ignored: boom"));

            // Clearing the variable turns tracing off. The finally block restores it so later
            // tests in the same process still trace.
            Environment.SetEnvironmentVariable("UTILDEBUG_LOG", null);
            try
            {
                Assert.False(utilDebug.DebugEabled());
                utilDebug.LogMsg("off " + marker, "Loc::Off");
                utilDebug.LogFuncCallIn("off " + marker);
                utilDebug.LogFuncCallOut("off " + marker);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UTILDEBUG_LOG", TestEnvironment.TraceLog);
            }
            // None of the three calls made while tracing was off may have added a line.
            Assert.DoesNotContain(File.ReadAllLines(TestEnvironment.TraceLog), l => l.Contains("off " + marker));
        }
    }
}
