/*
 * Binds keyboard shortcuts in Excel to add-in commands and keeps a record of what is bound.
 * Shortcut lists are turned into key-to-macro dictionaries. Setup reconciles one group's bindings
 * against such a dictionary: keys no longer present are unbound, and the rest are bound or rebound
 * through Excel's OnKey with a VBA command call. MatchesKeyEvents searches the per-group records
 * in SetLists to map a key event back to a command, while the Main table supplies button shortcut
 * texts and keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lormevia.Common;
using IxnoLor.Features.Utilities;
using log4net;

namespace IxnoLor
{
   internal static class Shortcuts
   {

      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      // ******************  P U B L I C   A P I    ******************

      public static readonly Dictionary<RibbonId, Shortcut> Main = new Dictionary<RibbonId, Shortcut>
      {
         {RibbonId.ExplorePrecedentsButton, new Shortcut(RibbonId.ExplorePrecedentsButton, "ShortcutExplore", "^q")},
         {RibbonId.ExploreDependentsButton, new Shortcut(RibbonId.ExploreDependentsButton, "ShortcutDependents", "^Q")},
         {RibbonId.GoBackButton, new Shortcut(RibbonId.GoBackButton, "ShortcutGoBack", "^{BACKSPACE}")},
         {RibbonId.MapButton, new Shortcut(RibbonId.MapButton, "ShortcutMap", "^M")},
         {RibbonId.SelectForCompareButton, new Shortcut(RibbonId.SelectForCompareButton, "ShortcutSelectForCompare", "^S")},
         {RibbonId.CompareButton, new Shortcut(RibbonId.CompareButton, "ShortcutCompare", "^C")},
      };

      /// <summary>
      /// Owns one key combination's binding in Excel and the macro currently attached to it; the
      /// keys never change, only the macro.
      /// </summary>
      private class SetKeys : IDisposable
      {

         public SetKeys(ExcelKeys keys)
         {
            if (keys.IsError) throw new UnexpectedException("Cannot create a shortcut for an invalid key combination");
            if (keys.IsEmpty) throw new UnexpectedException("Shorcut keys cannot be empty");
            this.Keys = keys;
         }

         private string _vbaCall;

         public IShortcutMacro Macro { get; private set; }

         public ExcelKeys Keys { get; }

         /// <summary>
         /// On failure nothing changes: the previous macro, if any, stays attached and false is
         /// returned. On success the replaced macro is told its keys were released before the new
         /// one is told they were set. Rebinding the same macro skips the release notice.
         /// </summary>
         public bool Setup(IShortcutMacro macro, bool showError)
         {
            var command = VbaAddin.CommandCall(macro.Command);

            if (log.IsDebugEnabled)
               log.Debug($"{(showError ? "" : "(Silent) ")}Setting up shortcut: {this.Keys} -> {command}");

            try
            {
               // With no Excel application the call is skipped and the binding still counts as
               // successful.
               App.ExcelApp?.OnKey(this.Keys.Code, command);
            }
            catch (Exception e)
            {
               log.Error($"{(showError ? "" : "(Silent) ")}Unable to setup the shortcut: {this.Keys} -> {command}: {e.Message}");
               if (showError)
                  MessageBox.Show($"Unable to set up the shortcut keys for Lormevia: {this.Keys} \nTry switching to English keyboard layout or restarting Excel.", 
                     "IxnoLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
               return false;
            }

            if ((this.Macro != null) && !this.Macro.Equals(macro))
               this.Macro.OnKeysReleased?.Invoke(this.Keys);
            macro.OnKeysSet?.Invoke(this.Keys);

            this.Macro = macro;
            this._vbaCall = command;
            return true;
         }

         /// <summary>
         /// Passing Type.Missing as the procedure to OnKey removes the custom binding. If that
         /// throws, the error is logged and Macro is kept.
         /// </summary>
         public void Dispose()
         {
            if (this.Macro == null)
               return;

            log.Info($"Removing old shortcut: {this.Keys} -> {this._vbaCall}");
            try
            {
               App.ExcelApp.OnKey(this.Keys.Code, Type.Missing);
               this.Macro.OnKeysReleased?.Invoke(this.Keys);
               this.Macro = null;
            }
            catch (Exception e)
            {
               log.Error($"Unable to remove macro {this._vbaCall} from shortcut {this.Keys}", e);
            }
         }

      }

      /// <summary>
      /// One dictionary per group, created in the static constructor, so SetLists[group] never
      /// misses. An entry is present only after its binding has succeeded at least once.
      /// </summary>
      private static Dictionary<Group, Dictionary<ExcelKeys, SetKeys>> SetLists = new Dictionary<Group, Dictionary<ExcelKeys, SetKeys>>();

      static Shortcuts()
      {
         foreach (var group in EnumUtils.GetValues<Group>())
            SetLists.Add(group, new Dictionary<ExcelKeys, SetKeys>());
      }

      /// <summary>
      /// Entries with empty or invalid keys are skipped. When two entries share keys, the later one
      /// wins and a warning is logged.
      /// </summary>
      private static Dictionary<ExcelKeys, IShortcutMacro> KeyMacroDictionary<T>(
            IEnumerable<T> list, Func<T, ExcelKeys> keySelector, Func<T, IShortcutMacro> macroSelector)
      {
         var dict = new Dictionary<ExcelKeys, IShortcutMacro>();
         foreach (var element in list)
         {
            var keys = keySelector(element);
            var macro = macroSelector(element);
            if (keys.IsEmpty || keys.IsError) continue;
            if (dict.ContainsKey(keys))
               log.Warn($"Duplicate shortcut {keys} overriden from {dict[keys].Command} to {macro.Command}");
            dict[keys] = macro;
         }
         return dict;
      }

      /// <summary>
      /// Sets up Main, then Utility. Utility error boxes appear only if every main shortcut
      /// succeeded and silent mode is off, so one run shows at most one message box.
      /// </summary>
      public static void SetupAll(bool silentMode = false)
      {
         if (!silentMode)
            VbaAddin.Open(false);

         var okMains = Setup(Group.Main, 
            KeyMacroDictionary(Main.Values, s => s.Keys, s => s),
            out var countMains,
            !silentMode, false);

         Setup(Group.Utility, KeyMacroDictionary(Manager.ActiveUtilities, u => u.Keys, u => u), out var countUtils, okMains && !silentMode, false);

         log.Info($"{(silentMode ? "(Silent) " : "")}Shortcuts set up: {countMains} main, {countUtils} utilities");
      }

      public enum Group
      {
         Main = 0,
         Utility = 1
      }

      public static bool Setup(Group group, Dictionary<ExcelKeys, IShortcutMacro> fullList)
         => Setup(group, fullList, out _, true, true);

      private static bool Setup(Group group, Dictionary<ExcelKeys, IShortcutMacro> fullList, out int countOk, bool showFirstError, bool standAloneCall)
      {
         if (standAloneCall)
            VbaAddin.Open(false);

         // Remove deleted shortcuts
         foreach (var pair in SetLists[group].Where(p => !fullList.ContainsKey(p.Key)).ToList())
         {
            pair.Value.Dispose();
            SetLists[group].Remove(pair.Key);
         }

         // Setup
         var ok = true;
         countOk = 0;
         foreach (var pair in fullList)
         {
            SetKeys setKeys;

            // A new SetKeys is stored only when its first binding succeeds; otherwise it is
            // dropped, while an existing entry keeps its old macro. After the first failure ok is
            // false, so later failures are only logged.
            var isNew = !SetLists[group].ContainsKey(pair.Key);
            setKeys = isNew ? new SetKeys(pair.Key) : SetLists[group][pair.Key];
            if (setKeys.Setup(pair.Value, ok && showFirstError))
            {
               if (isNew)
                  SetLists[group].Add(pair.Key, setKeys);
               countOk++;
            }
            else ok = false;
         }

         if (standAloneCall) log.Info($"{countOk} {group} shortcuts set up.");

         return ok;
      }

      public static string ShortcutText(RibbonId button)
      {
         if (!Main.ContainsKey(button))
            throw new UnexpectedException($"There's no shortcut for button {button}");
         // Throws for a button with no entry in Main; a shortcut that is not set yields an empty
         // string.
         return !Main[button].IsSet ? "" : Main[button].Keys.ToString();
      }

      public static Keys ShortcutKeys(RibbonId button)
      {
         if (!Main.ContainsKey(button))
            throw new UnexpectedException($"There's no shortcut for button {button}");

         return Main[button].Keys.GetWindowsKeys();
      }

      /// <summary>
      /// Checks the Main table's definition, not whether the keys are actually bound in Excel.
      /// </summary>
      public static bool MatchesMainCommand(KeyEventArgs e, RibbonId id)
         => Main.ContainsKey(id) && Main[id].IsSet && Main[id].Keys.MatchesKeyEvent(e);

      /// <summary>
      /// Searches the bound keys of every group and returns the first match's command. Macro is
      /// non-null here because entries enter SetLists only after a successful Setup.
      /// </summary>
      public static bool MatchesKeyEvents(KeyEventArgs e, out Command command)
      {
         foreach (var dict in SetLists.Values)
            foreach (var pair in dict)
               if (pair.Key.MatchesKeyEvent(e))
               {
                  command = pair.Value.Macro.Command;
                  return true;
               }

         command = default;
         return false;
      }

   }
}
