/*
 * Keeps the user's list of active utilities and turns it into keyboard shortcuts, command cycles
 * and ribbon menu XML. The list is loaded from app settings when the class is first used.
 * ProcessActiveList migrates legacy entries in place, records each entry's position and numbers
 * entries that share a key combination. BuildShortcuts relies on that numbering to give each key
 * either a direct shortcut or a slot in a cycle. SetActiveUtilities runs both steps and registers
 * the result with ShortcutManager; only if that succeeds does it replace the shared state, persist
 * the list and refresh the ribbon. RunUtility and the menu buttons address entries by the same
 * list index that the shortcut commands carry.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms.VisualStyles;
using System.Xml;

namespace IxnoLor.Features.Utilities {
    internal static class Manager {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public const string SettingsKey = "UtilityList";

        /// <summary>
        /// Shared list that SetActiveUtilities replaces as a whole; command indexes in shortcuts
        /// and menu buttons are positions in this list.
        /// </summary>
        static List<Utility> _activeUtilities;
        public static IReadOnlyList<Utility> ActiveUtilities => _activeUtilities;
        public static IReadOnlyList<Shortcut> ActiveShortcuts { get; private set; }
        public static CommandCycles ActiveCycles { get; private set; }

        /// <summary>
        /// Utility ids are the names of Actions' public static methods that return void, so public
        /// static methods returning a value are never listed.
        /// </summary>
        public static IEnumerable<string> GetAllUtilityIds() {
            return typeof(Actions)
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.ReturnType == typeof(void))
                .Select(m => m.Name);
        }

        /// <summary>
        /// With nothing saved this starts from an empty list. State is assigned directly here,
        /// without the ShortcutManager registration or the save that SetActiveUtilities performs.
        /// </summary>
        static Manager() {
            _activeUtilities = App.Settings.Load<List<Utility>>(SettingsKey) ?? new List<Utility>();
            ProcessActiveList(_activeUtilities);
            ActiveShortcuts = BuildShortcuts(_activeUtilities, out var cycles);
            ActiveCycles = cycles;
        }

        public static void ShowSetupForm() {
            // Opens the setup dialog modally, owned by the main window, with the shortcut
            // manager's main list.
            using var setup = new SetupForm(ShortcutManager.MainList, initialSelect: true);
            setup.ShowDialog(App.Window);
        }

        public static void SaveSettings(IObjectWriteStore store) {
            store.Save(ActiveUtilities, SettingsKey);
        }

        /// <summary>
        /// Handles an older file format whose root is a bare array of utilities. Only the first
        /// element is checked for an "Id" property; if it has one, the whole array is wrapped under
        /// SettingsKey in a new case-insensitive object, and store is replaced.
        /// </summary>
        public static void AdaptForLegacyJsonFile(ref IObjectReadStore store) {
            if (store is JsonReadStore jsonStore && jsonStore.IsArrayStore) {
                IObjectReadStore first = jsonStore.EnumerateArray().FirstOrDefault();
                if (first != null && first.TryLoad("Id", out string _)) {
                    // previous version => wrap old format into Utility array
                    store = new JsonReadStore(new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true }) {
                        // If Root is not already a JsonArray, it is cast to a JsonElement and
                        // converted.
                        [SettingsKey] = jsonStore.Root as JsonArray ?? JsonArray.Create((JsonElement)jsonStore.Root)
                    });
                }
            }
        }

        /// <summary>
        /// Returns false with error set either when loading the list fails, in which case no state
        /// changes, or when SetActiveUtilities throws, in which case the exception is also logged.
        /// </summary>
        public static bool TryReadSettings(IObjectReadStore store, out System.Exception error) {
            AdaptForLegacyJsonFile(ref store);
            if (!store.TryLoad(SettingsKey, out List<Utility> activeList, out error))
                return false;
            try {
                SetActiveUtilities(activeList);
            }
            catch (Exception ex) {
                error = ex;
                log.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites the caller's list in place, so callers see the migrated entries and updated
        /// indexes.
        /// </summary>
        public static void ProcessActiveList(List<Utility> activeList) {
            for (int i = 0; i < activeList.Count; i++) {
                var u = activeList[i];
                // check for legacy migration
                switch (u.Id) {
                    // An entry with Id TextConrol is rebuilt as TextControl, and its LegacyParams
                    // become the new ParamDic.
                    case "TextConrol":
                        u = new Utility("TextControl") {
                            ParamDic = u.LegacyParams,
                            Suffix = u.Suffix,
                            Keys = u.Keys,
                            Hidden = u.Hidden
                        };
                        break;
                    case "CenterAcrossSelection":
                        u = new Utility("TextControl") {
                            ParamDic = new Dictionary<string, string> {
                                    { "action", "CenterAcrossSelection" }
                                },
                            Suffix = "- Center Across Selection",
                            Keys = u.Keys,
                            Hidden = u.Hidden
                        };
                        break;
                    case "UniqueFormulaJump":
                        // Only the directions Next and Previous are migrated; any other entry with
                        // this id is kept unchanged.
                        if (u.LegacyParams != null && u.LegacyParams.TryGetValue("direction", out string dir) && (dir == "Next" || dir == "Previous")) {
                            var dest = dir == "Next" ? Actions.JumpDestination.Next : Actions.JumpDestination.Prev;
                            var destStr = dest.ToString();
                            u = new Utility("JumpTo") {
                                ParamDic = new Dictionary<string, string> {
                                    { "destination", destStr }
                                },
                                Keys = u.Keys,
                                Hidden = u.Hidden
                            };
                            // The suffix is set after construction because it reads the
                            // destination parameter's display name from the newly built utility.
                            u.Suffix = "- " + ((Utility.EnumParam)u.Params.First(p => p.Name == "destination")).GetEnumDisplayName(destStr);
                        }
                        break;
                    case "PasteExactFormulas":
                        u = new Utility("PasteDuplicate") {
                            ParamDic = new Dictionary<string, string> {
                                { "mode", "ExactCopy" },
                                { "pasteFormats", bool.FalseString }
                            },
                            Suffix = "- Exact Copy",
                            Keys = u.Keys,
                            Hidden = u.Hidden
                        };
                        break;
                }

                // The stored index becomes the command index used by BuildShortcuts, GetMenu and
                // RunUtility.
                activeList[i] = u;
                u.IndexInActiveList = i;

                // Entries that share keys are numbered 1..n in list order, and a key used only
                // once keeps 0. Example: key K at positions 0, 2 and 5. At i=2, entry 0 becomes 1
                // and entry 2 gets 2. At i=5, entries 0 and 2 are renumbered 1 and 2, and entry 5
                // gets 3.
                if (!u.Keys.IsEmpty && !u.Keys.IsError) {
                    int c = 0;
                    for (int j = 0; j < i; j++) {
                        if (activeList[j].Keys == u.Keys)
                            activeList[j].KeysIndex = ++c;
                    }
                    u.KeysIndex = c > 0 ? c + 1 : 0; // don't count the first card in the cycle
                }
                else {
                    u.KeysIndex = 0;
                }
            }
        }

        /// <summary>
        /// An entry with KeysIndex above 0 joins the cycle for its keys, in list order. An entry
        /// with a unique key becomes a direct shortcut. Entries whose keys are empty or in error
        /// produce neither.
        /// </summary>
        public static List<Shortcut> BuildShortcuts(IReadOnlyList<Utility> activeList, out CommandCycles cycles) {
            cycles = new CommandCycles();
            var shortcuts = new List<Shortcut>();
            foreach (var u in activeList) {
                if (!u.Keys.IsEmpty && !u.Keys.IsError) {
                    if (u.KeysIndex > 0)
                        cycles.GetOrCreateCycle(u.Keys).Commands.Add(new Command(RibbonId.UtilityCommand, u.IndexInActiveList));
                    else
                        shortcuts.Add(new Shortcut(
                                command: new Command(RibbonId.UtilityCommand, u.IndexInActiveList),
                                label: u.Label,
                                type: "utility") {
                            Keys = u.Keys
                        });
                }
            }
            // Each cycle then gets one shortcut whose command carries the cycle's position in
            // cycles.Items. Its keys and label come from the cycle's Tag, read as ExcelKeys.
            for (int i = 0; i < cycles.Items.Count; i++) {
                var cycle = cycles.Items[i];
                shortcuts.Add(new Shortcut(
                        command: new Command(RibbonId.RunUtilityCycle, i),
                        label: $"{(ExcelKeys)cycle.Tag} cycle",
                        type: "utility cycle") {
                    Keys = (ExcelKeys)cycle.Tag
                });

            }

            return shortcuts;
        }

        /// <summary>
        /// Builds the dynamic menu XML. The setup button always comes first, followed by a
        /// separator only if any utilities exist, then one element for each entry that is not
        /// hidden.
        /// </summary>
        public static string GetMenu() {
            var s = new StringBuilder();
            using var w = XmlWriter.Create(s, new XmlWriterSettings() {
                OmitXmlDeclaration = true
            });
            w.WriteStartElement("menu", "http://schemas.microsoft.com/office/2006/01/customui");
            // utilities setup
            w.WriteStartElement("button");
            w.WriteAttributeString("id", RibbonId.SetupUtilities.ToString());
            w.WriteAttributeString("getLabel", "GetLabel");
            w.WriteAttributeString("getScreentip", "GetScreentip");
            w.WriteAttributeString("getSupertip", "GetSupertip");
            w.WriteAttributeString("getImage", "GetImage");
            w.WriteAttributeString("onAction", "OnAction");
            w.WriteEndElement();
            // utilities list
            if (ActiveUtilities.Count > 0) {
                w.WriteStartElement("menuSeparator");
                w.WriteAttributeString("id", "UtilitiesSeparator");
                w.WriteEndElement();
            }
            for (int i = 0; i < ActiveUtilities.Count; i++) {
                var u = ActiveUtilities[i];
                if (!u.Hidden) {
                    if (u.IsSeparator) {
                        w.WriteStartElement("menuSeparator");
                        // The list index is appended so that every separator id is unique.
                        w.WriteAttributeString("id", "UtilitiesSeparator" + i.ToString(CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                    }
                    else {
                        w.WriteStartElement("button");
                        // The button id encodes the list index i, which is the same command index
                        // that RunUtility receives.
                        w.WriteAttributeString("id", new Command(RibbonId.UtilityCommand, i).ToString());
                        // Ampersands are doubled so they display literally instead of marking an
                        // access key.
                        w.WriteAttributeString("label", u.Label.Replace("&", "&&"));
                        w.WriteAttributeString("screentip", u.Label + (u.Keys.IsEmpty ? "" : " (" + u.KeysLabel + ")"));
                        w.WriteAttributeString("supertip", u.Description);
                        w.WriteAttributeString("onAction", "OnAction");
                        w.WriteEndElement();
                    }
                }
            }

            w.WriteEndElement();
            // Closing flushes the writer, so the StringBuilder holds the complete XML before it is
            // read.
            w.Close();
            return s.ToString();
        }
        /// <summary>
        /// If registration fails, this throws before ActiveShortcuts, ActiveCycles, the list or the
        /// saved settings change. The caller's list has already been migrated and renumbered by
        /// then.
        /// </summary>
        public static void SetActiveUtilities(List<Utility> activeList) {
            ProcessActiveList(activeList);

            List<Shortcut> newShortcuts = BuildShortcuts(activeList, out var cycles);
            if (!ShortcutManager.TrySetupGroup(
                    group: ShortcutGroup.Utility,
                    newList: newShortcuts,
                    originalList: ActiveShortcuts,
                    context: "Utility manager",
                    error: out var error)) {

                throw new MessageException(error);
            }
            ActiveShortcuts = newShortcuts;
            ActiveCycles = cycles;

            _activeUtilities = activeList;
            // An empty list deletes the settings key rather than saving an empty array.
            if (activeList.Count > 0) {
                App.Settings.Save(activeList, SettingsKey);
            }
            else {
                App.Settings.Delete(SettingsKey);
            }

            // Invalidating the menu makes the ribbon request fresh content from GetMenu.
            App.Ribbon.InvalidateControl(RibbonId.UtilitiesMenu);
        }

        public static void RunUtility(int index, UndoStack undoStack, out IRepeatAction repeat) {
            // This rejects negative indexes and any index of Count or more, so every call fails
            // while the list is empty.
            if (index < 0 || index > ActiveUtilities.Count - 1) {
                throw new MessageException(
                    "Invalid utility call. Please re-setup the utilities via Excel Ribbon > Lormevia > Utilities > Setup...");
            }

            ActiveUtilities[index].Run(undoStack);
            // repeat is assigned only after Run returns without throwing.
            repeat = ActiveUtilities[index];

        }
    }
}
