/*
 * Base window tied to one Excel window. A static list tracks open forms, and static dictionaries
 * keep each form type's parameters and position per Excel window. Each form has its own undo stack
 * chained to its parent's. On focus loss its actions move into the application stack, and on close
 * into the parent's stack, or into the application stack if there is no parent. On load a form
 * either cascades under the newest open form sharing its location key or restores a stored
 * position. Closing saves that state back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using log4net;
using XlReferenceStyle = Microsoft.Office.Interop.Excel.XlReferenceStyle;
namespace IxnoLor.Features
{
 internal partial class ModelessForm : Form, IUndoNotificationHandler
 {
  private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  /// <summary>
  /// Forms are appended in OnLoad and removed on close or by CloseAll. LastVisible scans from the
  /// end, so the most recently loaded form wins.
  /// </summary>
  public static List<ModelessForm> VisibleForms { get; } = new List<ModelessForm>();
  /// <summary>
  /// Keyed by window handle plus the concrete type's full name, so each form type keeps separate
  /// parameters per Excel window.
  /// </summary>
  private readonly (nint window, string name) _paramKey;
  /// <summary>
  /// Uses LocationSettingsKey instead of the type name, so forms sharing that key share one stored
  /// position.
  /// </summary>
  private readonly (nint window, string name) _locationKey;
  /// <summary>
  /// Set only when the form restored a position rather than cascading. While it is false,
  /// SaveLocation stores nothing.
  /// </summary>
  private bool _enableLocationSaving;
  [Obsolete("Designer only", true)]
  protected ModelessForm()
  {
   Undo = new UndoStack(null, false);
  }
  public ModelessForm(ModelessForm parent, IntPtr excelWindow)
  {
   Parent = parent;
   ExcelWindow = excelWindow;
   _paramKey = (ExcelWindow, GetType().FullName ?? throw new UnexpectedException("Invalid ModelessForm type"));
   _locationKey = (ExcelWindow, LocationSettingsKey);
   // Undo falls back to the parent's stack (the parent may be null). Every pushed action gets this
   // form as its handler, so undoing it reaches OnUndo.
   Undo = new UndoStack(parent?.Undo, false);
   Undo.OnUndoPushed += delegate (UndoAction action)
   {
    action.NotificationHandler = this;
   };
   // Snapshots the previously active form's parameters and position in memory only, so a new
   // form's OnLoad can read them from StoredParams and StoredLocation.
   if (LastActivated != null && !LastActivated.IsDisposed)
   {
    LastActivated.SaveFormParams(saveAsSettings: false);
    LastActivated.SaveLocation(saveAsSettings: false);
   }
  }
  protected void EntryPoint(Action action)
  {
   ErrorHandler.EntryPointWithoutEvents(action, UserFocusController);
  }
  /// <summary>
  /// Only enlarges, for factors above 1. Leaf controls whose font already equals the new form font
  /// are skipped. The rest are scaled too, so with a factor of 1.25 an 8pt font becomes 10pt.
  /// </summary>
  protected void ApplyTextScaling()
  {
   float textScaleFactor = App.GetTextScaleFactor();
   if (textScaleFactor > 1f)
   {
    SuspendLayout();
    try
    {
     base.Font = new Font(base.Font.FontFamily, base.Font.Size * textScaleFactor);
     foreach (Control leafControl in this.GetLeafControls())
     {
      if (!leafControl.Font.Equals(base.Font))
      {
       leafControl.Font = new Font(leafControl.Font.FontFamily, leafControl.Font.Size * textScaleFactor);
      }
     }
     Scale(new SizeF(textScaleFactor, textScaleFactor));
    }
    finally
    {
     ResumeLayout(performLayout: true);
    }
   }
  }

  protected readonly HashSet<object> UndoData = new HashSet<object>();

  private bool _enableCloseActions = true;

  protected override void OnLoad(EventArgs e)
  {
   base.OnLoad(e);
   if (!base.DesignMode)
   {
    EntryPoint(delegate
     {
      ModelessForm modelessForm = LastVisible(_locationKey);
      if (modelessForm == null)
      {
       _enableLocationSaving = true;
       // Lookup order is the in-memory position, then the saved settings string parsed as a Point,
       // then (-Width, 10). The default is relative to the Excel window's top-right corner, so the
       // form's right edge lines up with the window's right edge, 10 pixels below its top.
       RelativeLocation = (StoredLocation.TryGetValue(_locationKey, out var storedLocation)
        ? storedLocation
        : (App.Settings.Load<string>(LocationSettingsKey, null) is string s && s.Length > 0 && new PointConverter().ConvertFromInvariantString(s) is Point point
         ? point
         : new Point(-Width, 10)));
      }
      else
      {
       PlaceUnderOther(modelessForm);
      }
      // Parameters come from memory if stored, otherwise they are loaded from settings.
      if (!StoredParams.TryGetValue(_paramKey, out var formParams))
      {
       formParams = GetFormParams(load: true, save: false);
      }
      ApplyFormParams(formParams);
      DesktopLocation = WinUtils.VisibleDesktopLocation(DesktopBounds, ExcelWindow);
      // Uses A1 style when there is no Excel application.
      FormulaStyle = new FormulaStyle(App.ExcelApp?.ReferenceStyle ?? XlReferenceStyle.xlA1, Formulas.ExplorerOptions.ShowLocalFormulas);
      VisibleForms.Add(this);
     });
    }
  }

  protected ModelessForm Parent { get; private set; }

  protected IntPtr ExcelWindow { get; private set; }

  protected virtual void KeyDownHandler(object sender, KeyEventArgs e)
  {
   if (e.Handled)
   {
    return;
   }
   if (e.KeyData == (Keys.Control | Keys.Z))
   {
    e.Handled = true;
    Undo.RunUndo();
    Activate();
   }
   else if (ShortcutManager.MatchesKeyEvents(e, out var command))
   {
    e.Handled = true;
    // History records this form before focus returns to Excel.
    if (command.Id == RibbonId.GoBackButton)
    {
     History.AddForm(this);
     GoBackToExcel();
    }
    else
    {
     App.Run(command, Undo, this);
     // Reactivates only if this form is still the newest visible form with its location key. A
     // command that opened another such form leaves that one in front.
     if (LastVisible(_locationKey) == this)
     {
      Activate();
     }
    }
   }
  }

  protected virtual void GoBackToExcel()
  {
   WinAPI.SetForegroundWindow(App.Window.Handle);
   OnUserFocusOut();
  }

  protected UndoStack Undo { get; }

  protected virtual void OnUserFocusIn()
  {
   // Gaining focus discards this form's undo actions. Losing focus hands them to the application
   // stack.
   Undo.Clear();
  }

  protected virtual void OnUserFocusOut()
  {
   Undo.MoveAllInto(App.Undo);
  }

  public void OnUndo(UndoAction action)
  {
   // Undo notifications are ignored while the form is hidden.
   if (base.Visible)
   {
    OnUndoRun(action);
   }
  }

  protected virtual void OnUndoRun(UndoAction action)
  {
  }

  protected override void OnActivated(EventArgs e)
  {
   // Focus events before the first Shown are ignored, as are any that arrive while the shared
   // controller has events disabled.
   if (UserFocusController.EventsEnabled && _shown)
   {
    EntryPoint(OnUserFocusIn);
   }
   base.OnActivated(e);
   // LastActivated is updated even when focus events are disabled.
   LastActivated = this;
  }

  protected override void OnDeactivate(EventArgs e)
  {
   base.OnDeactivate(e);
   if (UserFocusController.EventsEnabled && _shown)
   {
    EntryPoint(OnUserFocusOut);
   }
  }

  private bool _shown;

  protected override void OnShown(EventArgs e)
  {
   base.OnShown(e);
   _shown = true;
  }

  public bool Activate()
  {
   if (base.IsDisposed)
   {
    return false;
   }
   if (ActiveForm == this)
   {
    return true;
   }
   try
   {
    // On Excel 2013 and later, the form's owner is reset to the application window before
    // activation. Any failure returns false without activating.
    if (App.Excel.Is2013Plus && 
        WinAPI.GetWindowLong(Handle, WinAPI.GWLParameter.HwndParent) != 
        App.Window.Handle)
    {
     WinAPI.SetWindowLong(Handle, WinAPI.GWLParameter.HwndParent, App.Window.Handle);
    }
   }
   catch
   {
    return false;
   }
   base.Activate();
   return true;
  }

  protected override void OnResizeBegin(EventArgs e)
  {
   OldSize = base.Size;
   base.OnResizeBegin(e);
  }

  protected override void OnResize(EventArgs e)
  {
   base.OnResize(e);
   // Set after the base call, so Resize subscribers still see the previous size.
   OldSize = base.Size;
  }

  protected Size OldSize { get; set; }

  private void SaveFormParams(bool saveAsSettings)
  {
   // The save flag controls persistence, but the result is always cached in memory.
   object formParams = GetFormParams(load: false, saveAsSettings);
   StoredParams[_paramKey] = formParams;
  }

  private void SaveLocation(bool saveAsSettings)
  {
   if (!_enableLocationSaving)
   {
    return;
   }
   Point relativeLocation = RelativeLocation;
   StoredLocation[_locationKey] = relativeLocation;
   // Written to settings only when requested and conversion yields a string.
   if (saveAsSettings && new PointConverter().ConvertToInvariantString(relativeLocation) is { } s)
   {
    App.Settings.Save(s, LocationSettingsKey);
   }
  }

  protected override void OnFormClosed(FormClosedEventArgs e)
  {
   // CloseAll turns this flag off because it saves the state and removes the form from the list
   // itself.
   if (_enableCloseActions && App.ExcelApp != null)
   {
    // Hands undo actions to the parent, or to the application after focusing Excel's main window.
    EntryPoint(delegate
    {
     VisibleForms.Remove(this);
     SaveFormParams(saveAsSettings: true);
     SaveLocation(saveAsSettings: true);
     if (Parent != null)
     {
      Parent.Activate();
      Undo.MoveAllInto(Parent.Undo);
     }
     else
     {
      WinAPI.SetForegroundWindow(new IntPtr(App.ExcelApp.Hwnd));
      OnUserFocusOut();
     }
     if (LastActivated == this)
     {
      LastActivated = null;
     }
    });
   }
   base.OnFormClosed(e);
   // Marks the close as done, so OnHandleDestroyed does not run the close actions again.
   _closed = true;
  }

  private bool _closed;

  protected override void OnHandleDestroyed(EventArgs e)
  {
   // A handle destroyed without a normal close, for example by its owner, still runs the close
   // actions once. Exceptions are logged, not rethrown.
   if (!_closed)
   {
    try
    {
     OnFormClosed(new FormClosedEventArgs(CloseReason.FormOwnerClosing));
    }
    catch (Exception exception)
    {
     log.Error("Exception in OnHandleDestroyed", exception);
    }
   }
   base.OnHandleDestroyed(e);
  }

  public static void CloseAll(Func<ModelessForm, bool> predicate = null)
  {
   // Iterates backwards, so RemoveAt never shifts an index not yet visited.
   for (int i = VisibleForms.Count - 1; i >= 0; i--)
   {
    ModelessForm modelessForm = VisibleForms[i];
    if (predicate == null || predicate(modelessForm))
    {
     if (!modelessForm.IsDisposed)
     {
      if (modelessForm == LastActivated)
      {
       // Only the last activated form saves its parameters to settings here.
       modelessForm.SaveFormParams(saveAsSettings: true);
       LastActivated = null;
      }
      // Turned off before Close, because this loop already saves state and removes the entry,
      // which OnFormClosed would otherwise repeat.
      modelessForm._enableCloseActions = false;
      modelessForm.SaveLocation(saveAsSettings: true);
      modelessForm.Close();
     }
     VisibleForms.RemoveAt(i);
    }
   }
  }

  private static ModelessForm LastVisible((nint window, string name) locationKey)
  {
   for (int i = VisibleForms.Count - 1; i >= 0; i--)
   {
    if (VisibleForms[i]._locationKey.Equals(locationKey))
    {
     return VisibleForms[i];
    }
   }
   return null;
  }

  public bool IsActive
  {
   get
   {
    return base.Visible && ActiveForm == this;
   }
  }

  private static readonly Dictionary<(nint window, string name), object> StoredParams =
   new Dictionary<(nint window, string name), object>();

  private static readonly Dictionary<(nint window, string name), Point> StoredLocation =
   new Dictionary<(nint window, string name), Point>();

  /// <summary>
  /// Offset of the form's top-left from the Excel window's top-right, falling back to the
  /// application window if that rectangle is empty. With a right edge of 1600, a top of 100 and the
  /// form at (1300,150), the offset is (-300,50).
  /// </summary>
  private Point RelativeLocation
  {
   get
   {
    Rectangle windowRect = WinAPI.GetWindowRectangle(ExcelWindow);
    if (windowRect.IsEmpty)
    {
     windowRect = WinAPI.GetWindowRectangle(App.Window.Handle);
    }
    return new Point(base.DesktopLocation.X - windowRect.Right, base.DesktopLocation.Y - windowRect.Top);
   }
   set
   {
    Rectangle windowRect = WinAPI.GetWindowRectangle(ExcelWindow);
    if (windowRect.IsEmpty)
    {
     windowRect = WinAPI.GetWindowRectangle(App.Window.Handle);
    }
    base.DesktopLocation = new Point(value.X + windowRect.Right, value.Y + windowRect.Top);
   }
  }

  private void PlaceUnderOther(Form other)
  {
   int x = other.DesktopLocation.X;
   // The form moves right when the other form's x is at or beyond the Excel window's left, and
   // left otherwise. The direction flips at a screen edge. For example, with other x 1000, width
   // 400 and screen right 1400, the check gives 1420 > 1400, so the form goes to x 980.
   int direction = ((!(x < WinAPI.GetWindowRectangle(ExcelWindow).X)) ? 1 : (-1));
   if ((x + 20 + base.Width > SystemInformation.VirtualScreen.Right && direction > 0) || (x - 20 < SystemInformation.VirtualScreen.Left && direction < 0))
   {
    direction = -direction;
   }
   base.DesktopLocation = new Point(x + 20 * direction, other.DesktopLocation.Y + 20);
  }

  protected static ModelessForm LastActivated
  {
   get;
   private set;
  }

  /// <summary>
  /// Shared by all forms. It gates the focus-in and focus-out handling.
  /// </summary>
  protected static readonly SimpleEventController UserFocusController =
   new SimpleEventController();
 }
}
