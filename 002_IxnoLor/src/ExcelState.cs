/*
 * Temporarily switches Excel application settings around a piece of work and puts them back
 * afterwards. The constructor records the current value of each setting named in the flags into a
 * nullable field before changing it. Restore writes back only the fields that were recorded and
 * clears each one, so a second restore of the same setting does nothing. Disposing restores
 * everything still recorded, so a using block around the work undoes every change on exit.
 */
using System;
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
   internal class ExcelState : IDisposable
   {

      public ExcelState(StateFlags flags)
      {
         // With no Excel application every field stays null, and Restore has nothing to undo.
         if (App.ExcelApp == null) return;

         if ((flags & StateFlags.NoScreenUpdating) == StateFlags.NoScreenUpdating)
         {
            this._screenUpdating = App.ExcelApp.ScreenUpdating;
            App.ExcelApp.ScreenUpdating = false;
         }
         if ((flags & StateFlags.NoEvents) == StateFlags.NoEvents)
         {
            this._enableEvents = App.ExcelApp.EnableEvents;
            App.ExcelApp.EnableEvents = false;
         }
         // Only a range selection is remembered; if a chart or shape is selected, _selection stays
         // null and nothing is reselected later.
         if ((flags & StateFlags.RememberSelection) == StateFlags.RememberSelection)
            if (App.ExcelApp.Selection is Range range)
               this._selection = range;

         if ((flags & StateFlags.ManualCalculation) == StateFlags.ManualCalculation)
         {
            this._calculation = App.ExcelApp.Calculation;
            App.ExcelApp.Calculation = XlCalculation.xlCalculationManual;
         }

         if ((flags & StateFlags.WaitCursor) == StateFlags.WaitCursor)
         {
            this._cursor = App.ExcelApp.Cursor;
            App.ExcelApp.Cursor = XlMousePointer.xlWait;
         }

         // The setting is recorded only when it is currently on, so restoring can only turn it
         // back on, never off.
         if ((flags & StateFlags.NoTransitionNavigKeys) == StateFlags.NoTransitionNavigKeys && App.ExcelApp.TransitionNavigKeys)
         {
            this._transitionNavigKeys = true;
            App.ExcelApp.TransitionNavigKeys = false;
         }

         // If Excel already has focus the saved handle is dropped, so Restore will not move focus
         // to another window.
         if ((flags & StateFlags.ExcelToForgroundWindow) == StateFlags.ExcelToForgroundWindow)
         {
            this._foregroundWindow = WinAPI.GetForegroundWindow();
            if (this._foregroundWindow != App.Window.Handle)
               WinAPI.SetForegroundWindow(App.Window.Handle);
            else
               this._foregroundWindow = null;
         }

         // Recorded only when the style is R1C1; an A1 setting is left alone and nothing is
         // restored for it.
         if ((flags & StateFlags.A1ReferenceStyle) == StateFlags.A1ReferenceStyle && App.ExcelApp.ReferenceStyle == XlReferenceStyle.xlR1C1)
         {
            this._refStyle = XlReferenceStyle.xlR1C1;
            App.ExcelApp.ReferenceStyle = XlReferenceStyle.xlA1;
         }

         if ((flags & StateFlags.NoAutoFillFormulasInList) == StateFlags.NoAutoFillFormulasInList)
         {
            this._autoFillFormulasInLists = App.ExcelApp.AutoCorrect.AutoFillFormulasInLists;
            App.ExcelApp.AutoCorrect.AutoFillFormulasInLists = false;
         }

         if ((flags & StateFlags.NoAlerts) == StateFlags.NoAlerts)
         {
            this._displayAlerts = App.ExcelApp.DisplayAlerts;
            App.ExcelApp.DisplayAlerts = false;
         }

      }

      // FIELDS
      private bool? _screenUpdating;
      private bool? _enableEvents;
      private Range _selection;
      private XlCalculation? _calculation;
      private XlMousePointer? _cursor;
      private bool? _transitionNavigKeys;
      private IntPtr? _foregroundWindow;
      private XlReferenceStyle? _refStyle;
      private bool? _autoFillFormulasInLists;

      private bool? _displayAlerts;

      /// <summary>
      /// Each setting is restored only if its flag is passed and a value was recorded, so a caller
      /// can undo part of the state early and the rest later. For example, it can restore NoEvents
      /// after one step and leave screen updating off until Dispose.
      /// </summary>
      public void Restore(StateFlags flags)
      {
         if (App.ExcelApp == null) return;

         if ((flags & StateFlags.ExcelToForgroundWindow) == StateFlags.ExcelToForgroundWindow
            && this._foregroundWindow.HasValue)
         {
            WinAPI.SetForegroundWindow(this._foregroundWindow.Value);
            this._foregroundWindow = null;
         }
         if ((flags & StateFlags.NoAutoFillFormulasInList) == StateFlags.NoAutoFillFormulasInList
            && this._autoFillFormulasInLists.HasValue)
         {
            App.ExcelApp.AutoCorrect.AutoFillFormulasInLists = this._autoFillFormulasInLists.Value;
            this._autoFillFormulasInLists = null;
         }
         if ((flags & StateFlags.NoEvents) == StateFlags.NoEvents
            && this._enableEvents.HasValue)
         {
            App.ExcelApp.EnableEvents = this._enableEvents.Value;
            this._enableEvents = null;
         }

         if ((flags & StateFlags.RememberSelection) == StateFlags.RememberSelection && this._selection != null)
         {
            ExcelRange.SafeSelect(this._selection);
            this._selection = null;
         }

         if ((flags & StateFlags.NoTransitionNavigKeys) == StateFlags.NoTransitionNavigKeys
             && this._transitionNavigKeys.HasValue)
         {
            App.ExcelApp.TransitionNavigKeys = this._transitionNavigKeys.Value;
            this._transitionNavigKeys = null;
         }

         if ((flags & StateFlags.A1ReferenceStyle) == StateFlags.A1ReferenceStyle && this._refStyle.HasValue)
         {
            App.ExcelApp.ReferenceStyle = this._refStyle.Value;
            this._refStyle = null;
         }

         if ((flags & StateFlags.NoAlerts) == StateFlags.NoAlerts
             && this._displayAlerts.HasValue)
         {
            App.ExcelApp.DisplayAlerts = this._displayAlerts.Value;
            this._displayAlerts = null;
         }


         // Calculation and cursor come back near the end and screen updating last, so the earlier
         // restores, including reselecting the saved range, run while screen updating is still in
         // its changed state.
         if ((flags & StateFlags.ManualCalculation) == StateFlags.ManualCalculation && this._calculation.HasValue)
         {
            App.ExcelApp.Calculation = this._calculation.Value;
            this._calculation = null;
         }

         if ((flags & StateFlags.WaitCursor) == StateFlags.WaitCursor && this._cursor.HasValue)
         {
            App.ExcelApp.Cursor = this._cursor.Value;
            this._cursor = null;
         }

         if ((flags & StateFlags.NoScreenUpdating) == StateFlags.NoScreenUpdating
             && this._screenUpdating.HasValue)
         {
            App.ExcelApp.ScreenUpdating = this._screenUpdating.Value;
            this._screenUpdating = null;
         }
      }

      /// <summary>
      /// Casting -1 sets every flag bit, so all recorded settings are restored regardless of which
      /// flags the constructor used.
      /// </summary>
      public void Dispose()
         => Restore((StateFlags)(-1));

   }
}
