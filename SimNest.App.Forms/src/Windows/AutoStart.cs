/*
 * Start with Windows: the current user's Run key names this exe with --headless, so the client
 * comes up in the tray only. Failures are logged, never thrown.
 */
using System;
using Microsoft.Win32;
using SimNest.Core.Logging;

namespace SimNest.App.Windows
{
    public static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SimNest";

        /// <summary>
        /// Any value stored under ValueName counts as enabled, whatever its text; a missing key or
        /// any read failure counts as disabled.
        /// </summary>
        public static bool IsEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key?.GetValue(ValueName) != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Apply(bool enabled, ILogger log)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when it does not exist
                // yet.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enabled)
                    {
                        // The path is quoted so a folder with spaces stays one argument, and
                        // --headless makes Program start in the tray only.
                        key.SetValue(ValueName, "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\" --headless");
                    }
                    else
                    {
                        // Passing false keeps DeleteValue from throwing when the value is already
                        // gone, so disabling twice succeeds.
                        key.DeleteValue(ValueName, false);
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("autostart: 写注册表失败 / cannot update the Run key: " + e.Message);
            }
        }
    }
}
