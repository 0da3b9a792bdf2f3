/*
 * Keeps keyboard shortcuts for the main ribbon commands and for utility commands, registers them
 * per group, and matches key events against the registered keys. The static constructor prepares
 * an empty registration map for every group and loads the main shortcuts from settings, falling
 * back to built-in defaults. TrySetupGroup and SetupAll pass lists through SetupCore, which sets
 * up each shortcut, records which keys it now owns and releases keys no longer used. When a group
 * fails, TrySetupGroup re-registers the original list. Main shortcuts are stored in two ways: as
 * one JSON object under non-legacy names, and as individual values under legacy names, which the
 * constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Xml.Linq;
using log4net;
using static Lormevia.Common.StringMatch;
using Excel = Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using Lormevia.Controls;
using WinFormsTT = System.Windows.Forms.ToolTip;
using IxnoLor.Features.Utilities;
using System.Windows.Forms.VisualStyles;

using System.Text.Encodings.Web;

namespace IxnoLor
{
    internal static class ShortcutManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SettingsKey = "MainShortcuts";

        /// <summary>
        /// Replaced as a whole by TrySetupGroup rather than edited in place, so readers of MainList
        /// see either the old set or the new one.
        /// </summary>
        private static Dictionary<RibbonId, MainShortcut>? _mainList;
        /// <summary>
        /// For each group, the keys currently registered, mapped to the shortcut that owns them.
        /// SetupCore swaps in a new inner dictionary on every call.
        /// </summary>
        private static readonly Dictionary<ShortcutGroup, Dictionary<ExcelKeys, Shortcut>> _setKeys = new();

        static ShortcutManager()
        {
            // Create current "set" lists for all groups...
            foreach (ShortcutGroup group in EnumUtils.GetValues<ShortcutGroup>())
            {
                // Every enum value gets an entry, so the _setKeys[group] lookup in SetupCore never
                // misses.
                _setKeys.Add(group, new());
            }

            // Load the main list settings...
            _mainList = new();
            using var store = App.SettingsStore(ObjectStoreMode.Read);
            foreach ((RibbonId id, string defaultKeys) in new (RibbonId, string)[] {
                (RibbonId.LormeviaTab, "%x"),
                (RibbonId.ExplorePrecedentsButton, "^q"),
                (RibbonId.ExploreDependentsButton, "^Q"),
                (RibbonId.GoBackButton, "^{BACKSPACE}"),
                (RibbonId.MapButton, "^M"),
                (RibbonId.CalcFlowButton, "^F"),
                (RibbonId.RemoveFlowHighlightButton, ""),
                (RibbonId.SelectForCompareButton, "^S"),
                (RibbonId.CompareButton, "^C")})
            {
                // Reads legacy names such as "ShortcutExplore", the same names TrySetupGroup saves
                // under. A missing value takes the default from the table above.
                var keys = store.Load<ExcelKeys?>(GetSettingsKey(id, legacy: true) ) ?? new ExcelKeys(defaultKeys);
                _mainList.Add(id, new MainShortcut(id, keys));
            }
        }

        /// <summary>
        /// Legacy names get a "Shortcut" prefix and use older names for two buttons. For example,
        /// ExploreDependentsButton gives "ShortcutDependents" when legacy and "ExploreDependents"
        /// otherwise. Any ribbon ID outside the main set throws.
        /// </summary>
        private static string GetSettingsKey(RibbonId ribbonId, bool legacy)
        {
            string name = ribbonId switch
            {
                RibbonId.LormeviaTab => "LormeviaTab",
                RibbonId.ExplorePrecedentsButton => legacy ? "Explore" : "ExplorePrecedents",
                RibbonId.ExploreDependentsButton => legacy ? "Dependents" : "ExploreDependents",
                RibbonId.GoBackButton => "GoBack",
                RibbonId.MapButton => "Map",
                RibbonId.CalcFlowButton => "CalcFlow",
                RibbonId.RemoveFlowHighlightButton => "RemoveFlowHighlights",
                RibbonId.SelectForCompareButton => "SelectForCompare",
                RibbonId.CompareButton => "Compare",
                _ => throw new UnexpectedException($"Ribbon ID {ribbonId} is not part of the main shortcuts.")
            };

            string key = name;
            if (legacy) key = "Shortcut" + key;

            return key;
        }

        public static MainShortcut MainShortcut(RibbonId button)
        {
            // Throws for buttons without a main shortcut, whereas MatchesMainCommand just returns
            // false.
            if (!_mainList!.TryGetValue(button, out var result)) throw new UnexpectedException($"There's no shortcut for button {button}");
            return result;
        }

        public static string MainShortcutText(RibbonId button)
        {
            var shortcut = MainShortcut(button);
            // An unset shortcut yields an empty string rather than its key text.
            if (!shortcut.IsSet) return String.Empty;
            return shortcut.Keys.ToString();
        }

        public static IReadOnlyCollection<MainShortcut> MainList => _mainList!.Values;

        public static bool MatchesMainCommand(KeyEventArgs e, RibbonId id)
        {
            return _mainList!.TryGetValue(id, out var shortcut) && shortcut.IsSet && shortcut.Keys.MatchesKeyEvent(e);
        }

        public static void ShowSetupForm()
        {
            // The form is disposed once the modal dialog closes.
            using var form = new ShortcutsForm(Manager.ActiveUtilities, true);
            form.ShowDialog(App.Window);
        }

        public static void SaveMainShortcuts(IObjectWriteStore store)
        {
            var saveObj = new JsonObject();
            foreach (var shortcut in MainList)
            {
                // Every main shortcut is written, set or not, each as its own property of a single
                // object stored under SettingsKey.
                saveObj[GetSettingsKey(shortcut.Id, legacy: false)] = JsonSerializer.SerializeToNode(shortcut.Keys, App.DefaultJsonOptions);
            }
            store.Save(saveObj, SettingsKey);
        }

        public static bool TryLoadMainShortcuts(IObjectReadStore store, out Exception? error)
        {
            // If loading from the store fails, the store's error is passed out and nothing is
            // changed.
            if (!store.TryLoad<JsonElement>(SettingsKey, out var obj, out error))
            {
                return false;
            }

            try
            {
                // Works on clones so that a failed setup leaves the live list untouched. Shortcuts
                // whose property is absent keep their current keys.
                var newList = MainList.Select(s => (MainShortcut)s.Clone()).ToList();
                foreach (var shortcut in newList)
                {
                    if (obj.TryGetProperty(GetSettingsKey(shortcut.Id, legacy: false), out var objValue))
                    {
                        shortcut.Keys = JsonSerializer.Deserialize<ExcelKeys>(objValue, App.DefaultJsonOptions);
                    }
                }

                if (!TrySetupGroup(ShortcutGroup.Main, newList, MainList, "Loading main shortcuts", out var setupError))
                {
                    // Turns the setup error into an exception so the catch below logs it and
                    // reports failure in one place.
                    throw new Exception(setupError);
                }
            }
            catch (Exception e)
            {
                error = e;
                log.Error(e);
                return false;
            }

            return true;
        }

        public static bool TrySetupGroup(ShortcutGroup group, IEnumerable<Shortcut> newList, IEnumerable<Shortcut> originalList, string context, [NotNullWhen(false)] out string? error)
        {
            if (App.Excel.App != null)
            {
                // Opened only when an Excel application object exists.
                VbaAddin.Open(false);
            }

            if (!SetupGroup(group, newList, context, out error))
            {
                // The rollback's own error is discarded; the caller still receives the first
                // failure and false.
                SetupGroup(group, originalList, context + " - rollback", out var _);
                return false;
            }

            if (group == ShortcutGroup.Main)
            {
                var mainList = new Dictionary<RibbonId, MainShortcut>();
                using var store = App.SettingsStore(ObjectStoreMode.Write);
                foreach (MainShortcut s in newList
#pragma warning disable IDISP004 // Don't ignore created IDisposable
                    .OfType<MainShortcut>()
#pragma warning restore IDISP004 // Don't ignore created IDisposable
                    )
                {
                    mainList[s.Command.Id] = s;

                    // Saved under the legacy name, so the static constructor picks it up on the
                    // next start.
                    store.Save(s.Keys, GetSettingsKey(s.Id, legacy: true));
                    // Comparison is made against the old _mainList before it is replaced after the
                    // loop, so this order matters.
                    if (_mainList!.TryGetValue(s.Command.Id, out var original) && original.Keys != s.Keys)
                    {
                        App.Ribbon!.InvalidateControl(s.Id);
                    }
                }
                // Other groups keep only the registration map updated by SetupCore.
                _mainList = mainList;
            }

            return true;
        }

        public static bool SetupAll(string context, [NotNullWhen(false)] out string? error)
        {
            // Shared by both groups and keyed by shortcut type, so counts for the same type add up
            // in a single log line.
            var stats = new Dictionary<string, (int success, int fail)>();

            SetupCore(ShortcutGroup.Main, MainList, context, stats, out var mainError);
            SetupCore(ShortcutGroup.Utility, Manager.ActiveShortcuts, context, stats, out var utilityError);

            // Both groups are always set up; if both fail, the main group's error is the one
            // reported.
            error = mainError ?? utilityError;
            // Failures in the "Background" context are logged at Info rather than Error level.
            LogStats(context, stats, error != null && context != "Background");

            return error == null;
        }

        private static bool SetupGroup(ShortcutGroup group, IEnumerable<Shortcut> list, string context, [NotNullWhen(false)] out string? error)
        {
            var stats = new Dictionary<string, (int success, int fail)>();
            SetupCore(group, list, context, stats, out error);

            LogStats(context, stats, error != null);
            return error == null;
        }

        private static void LogStats(string context, Dictionary<string, (int success, int fail)> stats, bool error)
        {
            // For example, type "A" with 3 successes and 1 failure gives "3 A (1 A failed)"; empty
            // stats give "none".
            var text = (stats.Count == 0) ? "none" : String.Join(", ", stats.Select(s => $"{s.Value.success} {s.Key}{(s.Value.fail > 0 ? $" ({s.Value.fail} {s.Key} failed)" : "")}"));
            text = $"{context}: shortcuts set up: {text}";
            if (error)
            {
                log.Error(text);
            }
            else
            {
                log.Info(text);
            }
        }

        private static bool SetupCore(ShortcutGroup group, IEnumerable<Shortcut> list, string context, Dictionary<string, (int success, int fail)> stats, [NotNullWhen(false)] out string? error)
        {
            var setKeys = _setKeys[group];
            // Starts as all currently registered keys. Keys that the new list reuses are removed,
            // and whatever remains is released after the loop.
            var oldKeys = new HashSet<ExcelKeys>(setKeys.Keys);

            var newSetKeys = new Dictionary<ExcelKeys, Shortcut>();

            error = null;
            foreach (var shortcut in list)
            {
                // Empty and erroneous keys are skipped without counting as success or failure.
                if (shortcut.Keys.IsEmpty || shortcut.Keys.IsError) continue;

                stats.TryGetValue(shortcut.Type, out var sucFail);

                if (setKeys.TryGetValue(shortcut.Keys, out var originalShortcut))
                {
                    // It used to exist - if command is identical we can copy it over.
                    if (originalShortcut.Command == shortcut.Command)
                    {
                        newSetKeys[shortcut.Keys] = originalShortcut;
                    }

                    // Removed whether or not the command matches, because the new shortcut takes
                    // over the same key.
                    oldKeys.Remove(shortcut.Keys);
                }

                if (shortcut.Setup(context, out var itemError))
                {
                    // If Setup fails, a carried-over original stays in the map. With duplicate
                    // keys in the list, the later successful shortcut wins.
                    newSetKeys[shortcut.Keys] = shortcut;
                    ++sucFail.success;
                }
                else
                {
                    ++sucFail.fail;
                    // Only the first item error is kept.
                    error ??= itemError;
                }

                stats[shortcut.Type] = sucFail;
            }

            foreach (var key in oldKeys)
            {
                // Released only after the loop, so keys still used by the new list are never
                // released.
                setKeys[key].Release();
            }

            // The map is replaced even when errors occurred; shortcuts that failed setup and had
            // no carried-over original are simply absent.
            _setKeys[group] = newSetKeys;

            return error == null;
        }

        public static bool MatchesKeyEvents(KeyEventArgs e, out Command command)
        {
            // Groups are scanned in dictionary order and the first matching key wins; with no
            // match, command is default and the result is false.
            foreach (var groupSet in _setKeys.Values)
            {
                foreach (var s in groupSet)
                {
                    if (s.Key.MatchesKeyEvent(e))
                    {
                        command = s.Value.Command;
                        return true;
                    }
                }
            }

            command = default;

            return false;
        }
    }
}
