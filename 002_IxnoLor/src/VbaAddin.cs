/*
 * Makes sure Excel has the IxnoLor.xlam add-in open from the installation folder and linked, and
 * builds macro-call strings for it. Open closes a copy loaded from another folder. If the add-in
 * is not open, it first writes per-user registry settings for the running Excel version: an OPEN
 * entry under Excel Options and a trusted location. It then opens the file. Registry failures are
 * only logged, so opening still goes ahead, but a failed open becomes a MessageException with
 * repair advice. Every successful Open ends by running the add-in's IxnoLorLink macro with the
 * ribbon object, which the CommandCall strings rely on.
 */
using Lormevia.Common;
using log4net;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxnoLor
{
    static class VbaAddin
    {
        const string AddinName = "IxnoLor.xlam";
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds a macro name plus a quoted argument, such as IxnoLor.xlam!'IxnoLorCommand "X"'
        /// for a command that formats as X. The single quotes let Excel run a macro call that
        /// carries an argument. The argument is the command's string form, and the caller must link
        /// the add-in first.
        /// </summary>
        public static string CommandCall(Command command)
        {
            return AddinName + "!'IxnoLorCommand " + $"\"{command}\"" + "'";
        }

        /// <summary>
        /// Returns the add-in workbook or throws MessageException. The link macro runs on every
        /// call, even when the add-in was already open. fullLog only adds info lines for that
        /// already-open case.
        /// </summary>
        public static Workbook Open(bool fullLog = false)
        {
            Workbook workbook = ExcelBook.Get(AddinName);
            string filePath = Path.Combine(App.InstallationPath, AddinName);
            if (workbook != null)
            {
                // The comparison ignores case. A copy loaded from any other folder is closed
                // without saving, so the copy in the installation folder can be opened below.
                if (!workbook.Path.Equals(App.InstallationPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    log.Warn($"Add-in {AddinName} open but from a wrong path: {workbook.Path} instead of {App.InstallationPath} - closing it.");
                    workbook.Close(false);
                    workbook = null;
                }
                else
                {
                    if (fullLog)
                        log.Info($"Add-in already open: {filePath}");
                }
            }
            string errorMsg = null;
            bool opened = false;
            if (workbook == null)
            {
                if (!File.Exists(filePath))
                    errorMsg = $"File not found: {filePath}";
                else
                {
                    log.Info($"Add-in not open but found in {filePath} - will attempt to open.");
                    // Both registry steps catch their own exceptions and log warnings, so the open
                    // below is attempted even if they fail.
                    Register(App.InstallationPath, App.ExcelApp.Version);
                    AddTrustedLocation(App.InstallationPath, App.ExcelApp.Version);
                    try
                    {
                        workbook = App.ExcelApp.Workbooks.Open(filePath, ReadOnly: false);
                        log.Info($"Add-in successfully opened.");
                        opened = true;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        log.Error($"Failed to open add-in", ex);
                    }
                }
            }
            // errorMsg is set when the file is missing or the open threw. Otherwise the generic
            // text is used, though that should not happen with a null workbook.
            if (workbook == null)
            {
                string extraMsg = "IxnoLor shortcuts will not be working.\n\nEnsure that the file IxnoLor.xlam is not being blocked by antivirus software."
                    + "\n\nIf it's certainly not blocked, go to Windows Settings > Installed apps, find IxnoLor and click on Modify > Repair. If that doesn't help, try reinstalling IxnoLor.";
                errorMsg = string.IsNullOrEmpty(errorMsg)
                    ? $"Failed to open {AddinName}. {extraMsg}"
                    : $"{errorMsg}\n\n{extraMsg}";
                throw new MessageException(errorMsg);
            }

            App.ExcelApp.Run($"{AddinName}!IxnoLorLink", App.Ribbon);

            // Both operands are plain bools, so the non-short-circuit | behaves like ||.
            if (fullLog | opened)
                log.Info($"Add-in linked.");

            return workbook;
        }

        /// <summary>
        /// Rewrites the OPEN, OPEN1, OPEN2… values under each Excel version's Options key. Our
        /// entry goes first, other add-ins shift down one slot, entries containing the add-in file
        /// name are dropped, and gaps are closed. With no installationPath, only the removal and
        /// compaction happen. With no version, the keys for "12.0" through "21.0" are processed.
        /// </summary>
        static void Register(string installationPath = null, string excelVersion = null)
        {
            var addinName = AddinName;
            var versions = string.IsNullOrEmpty(excelVersion)
                ? Enumerable.Range(12, 10).Select(n => n.ToString("##.0")).ToArray()
                : new string[] { excelVersion };

            // Index 0 gives "OPEN" and index 2 gives "OPEN2", so slot names stay
            // culture-independent.
            string recordName(int i) 
                => "OPEN" + (i == 0 ? "" : i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            string title = (string.IsNullOrEmpty(installationPath) ? "Removing registration of" : "Registering add-in")
                + " " + addinName + " for " + (string.IsNullOrEmpty(excelVersion) ? "all versions of Excel" : "Excel version " + excelVersion);
            log.Info(title);
            try
            {
                // The path is quoted so that folder names with spaces survive in the stored value.
                var fullName = string.IsNullOrEmpty(installationPath) ? null : "/R \"" + Path.Combine(installationPath, addinName) + "\"";

                foreach (var version in versions)
                {
                    var keyPath = @"Software\Microsoft\Office\" + version + @"\Excel\Options";
                    // Versions whose Options key does not exist are skipped, not created.
                    var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
                    if (key == null)
                        continue;
                    log.Info($@"Processing HKCU\{keyPath}");

                    // itemValue holds the value still to be written. After it takes a slot, the
                    // value it pushes out is carried to the next slot. For example, OPEN=A,
                    // OPEN1=old IxnoLor, OPEN2=B becomes OPEN=ours, OPEN1=A, OPEN2=B.
                    var i = 0;
                    // Holds the number of slots kept so far, which is also the index where the
                    // next kept value is written during compaction.
                    var nrOfLastFixedItem = 0;
                    var itemValue = fullName;
                    while (true)
                    {
                        var currItemName = recordName(i);
                        var currItemValue = key.GetValue(currItemName) as string;
                        // Any value containing the add-in file name, current or stale, counts as
                        // ours and is not preserved unless it is overwritten.
                        bool isOtherAddinRegistration = currItemValue != null && !currItemValue.Contains(addinName);
                        // Register to the first available place
                        if (itemValue != null)
                        {
                            if (i == 0)
                            {
                                log.Info(
                                    currItemValue == itemValue ? $"Already registered: {currItemName}={currItemValue}"
                                    : (!isOtherAddinRegistration && currItemValue != null ? $"Changing registration from {currItemName}={currItemValue} to {currItemName}={itemValue}" : $"Adding registration {currItemName}={itemValue}"));
                            }
                            if (itemValue != currItemValue)
                                key.SetValue(currItemName, itemValue);
                            // Free that place value
                            itemValue = isOtherAddinRegistration ? currItemValue : null;
                            // Slot i now holds a value worth keeping, so it counts as fixed. While
                            // itemValue is non-null, nrOfLastFixedItem equals i, so the shift
                            // below never fires.
                            isOtherAddinRegistration = true;
                        }

                        // The loop ends at the first missing name. Slots from nrOfLastFixedItem up
                        // to i-1 hold only leftovers after compaction. For example, with five kept
                        // of seven, OPEN5 and OPEN6 are deleted.
                        if (currItemValue == null)
                        {
                            // clean the rest of items
                            for (; nrOfLastFixedItem < i; nrOfLastFixedItem++)
                                key.DeleteValue(recordName(nrOfLastFixedItem));
                            break;
                        }

                        // Shift other addins in items
                        if (isOtherAddinRegistration)
                        {
                            // Moves a kept value down over a dropped one. For example, OPEN=ours,
                            // OPEN1=old IxnoLor, OPEN2=B becomes OPEN1=B, and OPEN2 is deleted
                            // when the loop ends.
                            if (nrOfLastFixedItem < i)
                                key.SetValue(recordName(nrOfLastFixedItem), currItemValue);
                            nrOfLastFixedItem++;
                        }
                        else
                            log.Info($"Removing registration {currItemName}={currItemValue}");
                        i++;
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so Open continues with the file open attempt.
                log.Warn(title + " FAILED", ex);
            }
        }

        /// <summary>
        /// Registers the installation folder as an Excel trusted location for one version, unless
        /// some existing LocationN entry already points at it. A missing Trusted Locations key
        /// throws inside the try and ends as a logged warning.
        /// </summary>
        static void AddTrustedLocation(string installationPath, string version)
        {
            try
            {
                // Both "C:\X" and "C:\X\" become "C:\X\", so the comparison below does not depend
                // on a trailing separator.
                installationPath = installationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                log.Info($"Adding '{installationPath}' to the list of trusted locations for Excel version {version}");

                string location = @"Software\Microsoft\Office\" + version + @"\Excel\Security\Trusted Locations";
                using (var registryKey = Registry.CurrentUser.OpenSubKey(location, true)
                    ?? throw new KeyNotFoundException())
                {
                    var subKeys = registryKey.GetSubKeyNames();
                    var subKeysNr = new List<int>();
                    string foundSubKey = null;
                    foreach (string subKey in subKeys)
                    {
                        // Only names like "Location3" are collected, and their numeric suffixes
                        // are used to pick a free name below.
                        if (subKey.StartsWith("Location", StringComparison.InvariantCultureIgnoreCase) && subKey.Length > "Location".Length
                            && int.TryParse(subKey.Substring("Location".Length), out var nr))
                        {
                            subKeysNr.Add(nr);
                        }

                        // OpenSubKey may return null, so the null-conditional keeps a missing
                        // subkey from throwing.
                        using (var key = registryKey.OpenSubKey(subKey))
                        {
                            var path = key?.GetValue("Path") as string;
                            if (path != null)
                            {
                                path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                if (path.Equals(installationPath, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foundSubKey = subKey;
                                    // Stopping early leaves the number list incomplete, which is
                                    // harmless because the list is used only when no match is
                                    // found.
                                    break;
                                }
                            }
                        }
                    }

                    if (foundSubKey == null)
                    {
                        // Picks the smallest number that is missing from a run starting at 0. For
                        // example, sorted [0, 1, 3] gives 2, and an empty list gives 0.
                        subKeysNr.Sort();
                        var newKeyNr = 0;
                        for (int i = 0; i < subKeysNr.Count; i++)
                        {
                            if (subKeysNr[i] != newKeyNr)
                                break;
                            newKeyNr++;
                        }
                        foundSubKey = "Location" + newKeyNr;
                        using (var key = registryKey.CreateSubKey(foundSubKey))
                        {
                            key.SetValue("Path", installationPath);
                            key.SetValue("Description", "IxnoLor installation");
                            // An int argument is stored as a DWORD, and 0 limits trust to the
                            // folder itself.
                            key.SetValue("AllowSubfolders", 0);
                            log.Info($"Added for Excel version {version} under {location}\\{foundSubKey}");
                        }
                    }
                    else
                        log.Info($"Already set up for Excel version {version} under {location}\\{foundSubKey}");
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to set up the trusted location", ex);
            }
        }
    }
}
