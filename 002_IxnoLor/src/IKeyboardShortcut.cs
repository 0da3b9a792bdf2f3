/*
 * Binds key combinations to VBA add-in command calls in Excel through Application.OnKey. Setup
 * registers a binding and marks it set, and Release restores the key's default handling and clears
 * that flag. The Keys setter depends on the flag. MainShortcut ties a shortcut to a ribbon id, and
 * the ribbon tab's shortcut is never registered.
 */
using Lormevia.Common;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace IxnoLor {
  interface ILabelledKeys {
    string Label { get; }
    ExcelKeys Keys { get; set; }
  }

  class MainShortcut: Shortcut {

    public RibbonId Id { get; }

    public MainShortcut(RibbonId id, ExcelKeys keys): base(new Command(id), Ribbon.GetName(id), "main") {
      Id = id;
      Keys = keys;
      // Only the Lormevia tab's shortcut counts as a ribbon shortcut, which makes Setup skip OnKey
      // for it.
      IsRibbonShortcut = id == RibbonId.LormeviaTab;
    }

    public override Shortcut Clone() {
      return new MainShortcut(Id, Keys);
    }

  }

  class Shortcut: ILabelledKeys {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    private ExcelKeys _keys;

    public Shortcut(Command command, string label, string type) {
      Label = label;
      Command = command;
      Type = type;
    }

    #region Public properties

    public string Label { get; }
    public Command Command { get; }
    public string Type { get; }
    public bool IsRibbonShortcut { get; protected set; }
    /// <summary>
    /// Whether or not the shortcut has been configured in Excel.
    /// </summary>
    public bool IsSet { get; private set; } = false;
    public ExcelKeys Keys {
      get { return _keys; }
      // While the shortcut is set, a different value first releases the old binding, and the new
      // value is stored only if that release cleared IsSet, so a failed release keeps the old
      // keys.
      set {
        if (IsSet && _keys != value) {
          Release();
        }
        if (!IsSet) {
          _keys = value;
        }
      }
    }

    #endregion

    public virtual Shortcut Clone() {
      // A new instance starts unset, so this Keys assignment is stored directly and the copy is
      // not registered in Excel.
      return new Shortcut(Command, Label, Type) { Keys = Keys };
    }

    public bool Setup(string context, [NotNullWhen(false)] out string error) {
      // Ribbon shortcuts succeed without calling OnKey and stay unset.
      if (!IsRibbonShortcut) {
        if (Keys.IsEmpty) {
          error = "Unable to set up an empty keyboard shortcut.";
          return false;
        }
        string command = VbaAddin.CommandCall(Command);
        if (log.IsDebugEnabled) {
          log.Debug($"{context}: Setting up shortcut: {Keys} -> {command}");
        }
        try {
          App.Excel.App?.OnKey(Keys.Code, command);
        }
        catch (Exception ex) {
          error = $"Unable to set up Lormevia keyboard shortcut {Keys}\nTry switching to your keyboard layout to English or restarting Excel.";
          string message = $"{context}: Unable to set up shortcut: {Keys} -> {command}: {ex.Message}";
          // In the background context failures only warn, and this one COM result is not logged at
          // all; other contexts log an error.
          if (context == "Background") {
            // The language setting is preventing Excel from accepting a shortcut, not a problem with this code.
            if (!(ex is System.Runtime.InteropServices.COMException comEx && comEx.HResult == unchecked((int)0x800AC472))) {
              log.Warn(message);
            }
          }
          else {
            log.Error(message);
          }
          return false;
        }
        IsSet = true;
      }
      error = null;
      return true;
    }

    public void Release() {
      // OnKey with only the key code returns the key to Excel's default handling.
      if (!IsSet || Keys.IsEmpty) {
        return;
      }
      string command = VbaAddin.CommandCall(Command);
      log.Info($"Removing shortcut: {Keys} -> {command}");
      try {
        App.ExcelApp.OnKey(Keys.Code);
      }
      catch (Exception ex) {
        log.Error($"Unable to remove macro {command} from shortcut {Keys}", ex);
        return;
      }
      IsSet = false;
    }

  }

}
