using System;
using System.Reflection;

namespace Installer.InstallTools
{
    public static class SetupLog
    {
        public static void Write(string logEntry)
        {
            LoadLoggerWithReflection(logEntry,false);
        }

        public static void Write(string logEntry, bool error)
        {
            LoadLoggerWithReflection(logEntry, error);
        }

        /// <summary>
        /// Resolves the logger by name at run time, in the assembly named InstallTools. Any load,
        /// lookup or invocation failure is logged to the console and rethrown as
        /// InvalidOperationException.
        /// </summary>
        private static void LoadLoggerWithReflection(string entry, bool error)
        {
            try
            {
                Assembly assem = Assembly.Load("InstallTools");
                Type type = assem.GetType("Installer.InstallerUtil.GlobalLog");
                MethodInfo method = type.GetMethod("LegacySetupLog");
                // LegacySetupLog must be a static method taking (string, bool) in that order.
                method.Invoke(null, new object[] { entry, error });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Logger.cs could not load Installer.InstallerUtil.GlobalLog from InstallTools");
                Console.WriteLine("Exception Message: " + ex.Message);
                throw new InvalidOperationException("Could not load Installer.InstallerUtil.GlobalLog from InstallTools", ex);
            }
        }
    }
}
