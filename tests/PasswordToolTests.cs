/*
 * Checks the password tool by running it as a separate process and decrypting the file it writes
 * through the native DecryptFips entry point. It also checks Utility.CommandLine.Parse directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Tests
{
    public class PasswordToolTests
    {
        [DllImport("libutilFips.so")]
        static extern int DecryptFips([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpStr, uint size, bool b);

        /// <summary>
        /// DecryptFips works in place on a StringBuilder with a capacity of 4096 and returns 1 on
        /// success; the plain text is read back from the same builder.
        /// </summary>
        static string Decrypt(string text)
        {
            var sb = new StringBuilder(text, 4096);
            Assert.Equal(1, DecryptFips(sb, 4096, true));
            return sb.ToString();
        }

        [Fact]
        public void WritesTheEncryptedPasswordFile()
        {
            string folder = TestEnvironment.NewTempFolder("pwd");
            // The password contains a space and a '%', to show both survive argument passing.
            var result = TestEnvironment.RunExe("toolChangeRemoteDBPWD.exe", null, "-p", folder, "-c", "S3cret pass%word");
            Assert.Equal(0, result.ExitCode);
            Assert.DoesNotContain("Usage", result.Output);
            string written = File.ReadAllText(Path.Combine(folder, "dbcfg_SQLPassword.txt"));
            // The file must not hold the password in clear text; decrypting it must give back the
            // exact input.
            Assert.DoesNotContain("S3cret", written);
            Assert.Equal("S3cret pass%word", Decrypt(written));

            // A repeated switch keeps its last value; a non-ASCII password is kept as it is.
            result = TestEnvironment.RunExe("toolChangeRemoteDBPWD.exe", null, "-p", folder, "-c", "first", "-c", "Pässwörd");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("Pässwörd", Decrypt(File.ReadAllText(Path.Combine(folder, "dbcfg_SQLPassword.txt"))));
        }

        [Theory]
        [InlineData("-p", "FOLDER")]
        [InlineData("-c", "pw")]
        [InlineData]
        public void MissingOrRepeatedSwitchPrintsUsageAndWritesNothing(params string[] args)
        {
            string folder = TestEnvironment.NewTempFolder("pwd");
            // "FOLDER" is replaced by the real temp folder, so an inline case can name it; the
            // empty case passes no arguments at all.
            for (int i = 0; i < args.Length; i++) if (args[i] == "FOLDER") args[i] = folder;
            var result = TestEnvironment.RunExe("toolChangeRemoteDBPWD.exe", null, args);
            Assert.Contains("Usage: toolChangeRemoteDBPWD.exe -p <folder> -c <password>", result.Output);
            // Printing usage writes no file into the folder.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void UnknownSwitchPrintsUsage()
        {
            string folder = TestEnvironment.NewTempFolder("pwd");
            // An unknown switch prints usage, yet the file is still written from the known
            // switches.
            var result = TestEnvironment.RunExe("toolChangeRemoteDBPWD.exe", null, "-x", "1", "-p", folder, "-c", "pw");
            Assert.Contains("Usage:", result.Output);
            Assert.Equal("pw", Decrypt(File.ReadAllText(Path.Combine(folder, "dbcfg_SQLPassword.txt"))));
        }

        [Fact]
        public void CommandLineParseForms()
        {
            // Forms shown: "-a 1", "-b=2", a spaced "=", a backslash prefix, a switch followed by
            // another switch ("true"), a plain value, and a final switch with no value (null).
            var parsed = Utility.CommandLine.Parse(new[] { "-a", "1", "-b=2", "-c", "=", "3", @"\d", "4", "-e", "-f", "plain", "-g" });
            var expected = new Dictionary<string, string> { { "a", "1" }, { "b", "2" }, { "c", "3" }, { "d", "4" }, { "e", "true" }, { "f", "plain" }, { "g", null } };
            Assert.Equal(expected, parsed.ArgPairs);
            Assert.Empty(parsed.Params);

            // A whitespace-only argument is dropped, and arguments that are not switches are
            // collected in order as Params.
            parsed = Utility.CommandLine.Parse(new[] { "one", " ", "-k", "v", "two" });
            Assert.Equal(new[] { "one", "two" }, parsed.Params);
            Assert.Equal("v", parsed.ArgPairs["k"]);

            // A value that ends in '=' (base64 padding) keeps it.
            Assert.Equal("YWJjZA==", Utility.CommandLine.Parse(new[] { "-k=YWJjZA==" }).ArgPairs["k"]);
        }
    }
}
