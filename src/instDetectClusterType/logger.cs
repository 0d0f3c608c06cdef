using System;
using System.IO;

namespace instDetectClusterType {
    internal class logger {
        private StreamWriter logw;

        private string m_strLogFileName;

        private bool initialized;

        /// <summary>
        /// Opens the file on first use, so an unused logger never creates a file. Each line is
        /// flushed so the log is complete even if the process ends abruptly.
        /// </summary>
        public void Log(string level, string info) {
            if (!initialized) {
                InitLog();
            }
            logw.WriteLine("{0} {1} {2} {3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), "[" + level + "]", info);
            logw.Flush();
        }

        public logger(string logFileName) {
            m_strLogFileName = logFileName;
        }

        private void InitLog() {
            // Uses the Temp folder beside the system directory, e.g. C:\Windows\System32 gives
            // C:\Windows\Temp\<name>; with no system directory (Mono), the temp folder. Opening in
            // append mode keeps earlier runs.
            string logFilename = string.IsNullOrEmpty(Environment.SystemDirectory) ? Path.Combine(Path.GetTempPath(), m_strLogFileName) : Directory.GetParent(Environment.SystemDirectory) + "\\Temp\\" + m_strLogFileName;
            logw = File.AppendText(logFilename);
            initialized = true;
        }
    }
}
