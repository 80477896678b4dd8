using System;
using System.IO;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// The installer's setup log: SetupLog finds it by name in this assembly.
    /// </summary>
    public static class GlobalLog
    {
        /// <summary>The setup log file, in the system's temp folder.</summary>
        public static string LogFile => Path.Combine(Path.GetTempPath(), "Setup.log");

        private static readonly object s_guard = new object();

        /// <summary>
        /// Appends one time-stamped line for the entry, marked as an error when <paramref name="error"/> is true.
        /// </summary>
        public static void LegacySetupLog(string entry, bool error)
        {
            lock (s_guard)
                File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}{3}", DateTime.Now, error ? "ERROR: " : "", entry, Environment.NewLine));
        }
    }
}
