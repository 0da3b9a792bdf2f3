using System;
using System.Linq;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Features.Comparison
{
  /// <summary>
  /// Holds the reference object chosen by the user; a compare always pairs it with the active
  /// object at call time.
  /// </summary>
  static class Manager
  {
#region Members: Public Constant

    public const string AlignmentStyleName = "Lormevia Alignment";

#endregion

#region Members: Private Static Fields

    static JobSpec _selection;

#endregion

#region Members: Public Static Properties

    public static JobSpec Selection
    {
      get
      {
        return _selection;
      }
      private set
      {
        // The ribbon compare button is invalidated only when the reference really changes, so the
        // ribbon re-queries its state.
        if (_selection != value)
        {
          App.Ribbon.InvalidateControl(RibbonId.CompareButton);
        }
        _selection = value;
      }
    }

#endregion

    #region Methods: Public Static

    public static void SelectForCompare()
    {
      using (var form = new SelectForm())
      {
        form.ShowDialog(App.Window);
        if (form.DialogResult == DialogResult.OK)
        {
          Selection = form.Result;
        }
      }
    }

    public static void Compare()
    {
      // Note: Licence check starts timer, which triggers General Option count check. It also starts a new summary
      // transaction. If it matters, understand the implications of calling this before Selection check now :)
      if (!Licensing.Manager.LicenceOrNag(Licensing.NagOption.Regular, 3))
      {
        // A declined licence check ends the compare silently through cancellation, without a
        // message.
        throw new OperationCanceledException();
      }

      // Selection is checked after the licence check, so a missing reference still runs the
      // licence timer and nag.
      if (Selection == null)
      {
        throw new MessageException("Select an object for comparison first.");
      }
      if (!Selection.IsValid())
      {
        string objectType = Selection switch
        {
          WorkbookJobSpec => "workbook",
          WorksheetJobSpec => "worksheet",
          _ => "range"
        };
        // The stale reference is cleared before throwing, so the next compare asks for a new
        // selection instead of failing the same way again.
        Selection = null;
        throw new MessageException($"The {objectType} set as reference is no longer valid.");
      }

      // Complete job spec with active object (workbook focus)
      JobSpec job = Selection.CompleteWithActiveObject();

      // Load options
      var options = App.Settings.Load<Options>(Options.SettingsKey, null) ?? new Options();
      // Alignment checking is turned off for range jobs, since only workbook and worksheet
      // comparisons keep it.
      options.CheckAlignment &= job is not RangeJobSpec;

      var model = new Model(job, options);
      CompareForm form = new CompareForm(model);
      form.Show(App.Window);
    }

    public static void RemoveAlignmentRows()
    {
      // Only one remove-alignment form is kept open; an existing one is closed before a new one is
      // shown.
      ModelessForm form = ModelessForm.VisibleForms.FirstOrDefault(f => f is RemoveAlignmentForm);
      form?.Close();
      form = new RemoveAlignmentForm(new AlignmentModel());
      form.Show(App.Window);
    }

    #endregion

    #region Methods: Settings

    public static void WriteSettings(IObjectWriteStore store)
    {
      // Load the current options from app settings (will contain unsaved options on user exit). Save these after the buffer
      // was flushed. If we save the options directly from the form, a possible exception during buffer flush prevents
      // settings from being fully persisted.
      var options = App.Settings.Load<Options>(Options.SettingsKey, null) ?? new Options();
      store.Save(options, Options.SettingsKey);
    }

    public static bool TryReadSettings(IObjectReadStore store, out Exception error)
    {
      // On a failed load the app settings are left unchanged and the error goes back to the
      // caller.
      if (!store.TryLoad(Options.SettingsKey, out Options options, out error))
      {
        return false;
      }
      App.Settings.Save(options, Options.SettingsKey);
      return true;
    }

    #endregion
  }
}
