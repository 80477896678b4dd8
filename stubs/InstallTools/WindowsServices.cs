// Stand-in for the Windows host's service manager and file permissions (NTServiceController, WinUtilities), which Mono
// does not have. A service is where Windows keeps it, the registry key HKLM\SYSTEM\CurrentControlSet\Services\<name>
// (value Start: 2 Auto, 3 Manual, 4 Disabled); this stand-in keeps the running state there too (value Running).
// Permissions are granted with this machine's own, through chmod.
using System.Diagnostics;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    public class NTServiceController
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        internal static RegistryKey OpenService(string name, bool writable = false) =>
            string.IsNullOrEmpty(name) ? null : Registry.LocalMachine.OpenSubKey(ServicesKey + name, writable);

        public string ServiceExists(string serviceName)
        {
            using (var service = OpenService(serviceName))
                return (service != null).ToString();
        }

        public string GetServiceStartUp(string serviceName)
        {
            using (var service = OpenService(serviceName))
            {
                switch (service?.GetValue("Start"))
                {
                    case 2:
                        return "Auto";
                    case 3:
                        return "Manual";
                    case 4:
                        return "Disabled";
                }
                return string.Empty;
            }
        }

        private static string SetRunning(string serviceName, int running)
        {
            using (var service = OpenService(serviceName, true))
            {
                if (service == null || running == 1 && GetStart(service) == 4)
                    return false.ToString();
                service.SetValue("Running", running, RegistryValueKind.DWord);
                return true.ToString();
            }
        }

        private static int GetStart(RegistryKey service) => service.GetValue("Start") is int start ? start : 0;

        /// <summary>Starts the service (a disabled one does not start); "True" when it runs.</summary>
        public string StartServiceWithTimeout(string serviceName, int timeout) => SetRunning(serviceName, 1);

        /// <summary>Stops the service; "True" when it is stopped.</summary>
        public string StopServiceWithTimeout(string serviceName, int timeout) => SetRunning(serviceName, 0);
    }

    public class WinUtilities
    {
        /// <summary>Gives users read and write access to the folder; says what was granted, or why not.</summary>
        public string GiveUsersReadWrite(string folderPath)
        {
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "a+rwX \"" + folderPath.Replace('\\', '/') + "\"")
                   { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = chmod.StandardError.ReadToEnd();
                chmod.WaitForExit();
                return chmod.ExitCode == 0
                    ? "Users were given read and write access to " + folderPath
                    : "Unable to give users read and write access to " + folderPath + ": " + error.Trim();
            }
        }

        public bool IsServiceRunning(string serviceName)
        {
            using (var service = NTServiceController.OpenService(serviceName))
                return service?.GetValue("Running") is int running && running == 1;
        }
    }
}
