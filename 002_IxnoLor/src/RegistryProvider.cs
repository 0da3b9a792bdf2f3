/*
 * Reads and writes application settings in the registry, with a per-user key as the main store and
 * per-machine and older key paths as read-only fallbacks. On first use of the class, the static
 * constructor creates the per-user key and records the running version in it. The two lookup
 * methods search in different orders. GetAppValueLMCU checks the current user first, then the
 * local machine under the current and older paths. GetAppValue checks the current user only,
 * falling back to the oldest path. Each call opens a fresh key through ApplicationKey and closes
 * it again.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Lormevia.Common;
using log4net;

namespace IxnoLor
{
    internal static class RegistryProvider
    {
        const string AppKeyPath = @"Software\Lormevia\Explorer";
        const string AppKeyPathOld4 = @"Software\Lormevia\Explorer4";
        const string AppKeyPathOld3 = @"Software\Lormevia\Explorer3";

        /// <summary>
        /// CreateSubKey opens the key, creating it if absent, and returns a new handle on every
        /// get, so each caller owns the handle it receives and must close it.
        /// </summary>
        public static RegistryKey ApplicationKey => Registry.CurrentUser.CreateSubKey(AppKeyPath);

        static RegistryProvider()
        {
            // An exception thrown here leaves the type uninitialised, so every later use of the
            // class fails too.
            using var key = ApplicationKey ?? throw new UnexpectedException($@"Cannot access Windows registry for writing: HKCU/{AppKeyPath}");
            if (App.Version != null)
            {
                key.SetValue("Version", App.Version.ToString(3));
            }
        }

        /// <remarks>CU is checked first</remarks>
        public static object? GetAppValueLMCU(string valueName, out string takenFrom)
        {
            // Search order: HKCU current path, then the 64-bit HKLM view under the current,
            // Explorer4 and Explorer3 paths. If nothing is found, null is returned and takenFrom
            // still names the HKCU path.
            var key = ApplicationKey;
            takenFrom = @"HKCU\" + AppKeyPath;
            var value = key.GetValue(valueName);
            if (value == null)
            {
                foreach (var keyPath in new[] { AppKeyPath, AppKeyPathOld4, AppKeyPathOld3})
                {
                    // Closes the previous key, including the HKCU key on the first pass, before
                    // replacing it.
                    key?.Close();
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyPath);
                    if (key != null)
                    {
                        value = key.GetValue(valueName);
                        if (value != null)
                        {
                            takenFrom = @"HKLM\" + keyPath;
                            break;
                        }
                    }
                }
            }
            // key is null here when the last HKLM path does not exist.
            key?.Close();

            return value;
        }

        public static object? GetAppValueLMCU(string valueName) => GetAppValueLMCU(valueName, out _);

        /// <summary>
        /// Reads the per-user hive only and never consults HKLM; its fallback skips the Explorer4
        /// path.
        /// </summary>
        public static object? GetAppValue(string valueName)
        {
            var key = ApplicationKey;
            var value = key.GetValue(valueName);
            key.Close();

            if (value == null)
            {
                // Fallback for settings from Explorer v3
                key = Registry.CurrentUser.OpenSubKey(AppKeyPathOld3);
                if (key != null)
                {
                    value = key.GetValue(valueName);
                    key.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// The value must be stored as a DWORD. Any other type, such as the string "1", fails the
        /// int? cast and counts as not set, while DWORD 2 counts as set.
        /// </summary>
        public static bool IsFlagSet(string name, bool perMachineOnly = false)
        {
            int? value;

            if (perMachineOnly)
            {
                // With perMachineOnly, only the current path under 64-bit HKLM is read, ignoring
                // any per-user override.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(AppKeyPath);
                value = key?.GetValue(name) as int?;
            }
            else
            {
                value = GetAppValueLMCU(name) as int?;
            }

            return value != null && value != 0;
        }

        public static void SetAppValue(string valueName, object valueValue)
        {
            using var key = ApplicationKey;
            key.SetValue(valueName, valueValue);
            key.Close();
        }
    }
}
