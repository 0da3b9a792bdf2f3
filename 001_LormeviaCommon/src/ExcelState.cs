/*
 * Saves a chosen set of Excel application settings, the selection and the active cell's
 * formatting, switches the settings to working values, and later puts the saved values back. The
 * constructor reads each setting named in the StateFlags, stores its old value in a nullable field
 * and then changes it. Restore writes back only the fields that hold a value and whose flag is
 * passed, so a setting that was never changed is left alone. Dispose restores with the flags given
 * at construction, so a using block undoes the changes when it ends.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common
{
    public class ExcelState : IDisposable
    {
        /// <summary>
        /// Flags given to the constructor; the parameterless Restore and Dispose both reuse them.
        /// </summary>
        private readonly StateFlags _storedFlags;
        /// <summary>
        /// The nullable fields hold what was saved; null means nothing was saved, and Restore then
        /// skips that setting.
        /// </summary>
        private readonly bool? _screenUpdating;
        private readonly bool? _enableEvents;
        private readonly XlCalculation? _calculation;
        private readonly XlMousePointer? _cursor;
        /// <summary>
        /// Set only when the option was on and had to be switched off, so Restore only ever turns
        /// it back on.
        /// </summary>
        private readonly bool? _transitionNavigKeys;
        /// <summary>
        /// Holds the window that was in front only when it was not Excel's own window; if Excel was
        /// already in front it stays null and Restore brings nothing forward.
        /// </summary>
        private readonly IntPtr? _foregroundWindow;
        private readonly XlReferenceStyle? _refStyle;
        private readonly bool? _autoFillFormulasInLists;
        private readonly bool? _displayAlerts;
        private readonly dynamic? _selection;
        /// <summary>
        /// Filled only when more than one sheet was grouped; with a single selected sheet it stays
        /// null and Restore just selects the active sheet.
        /// </summary>
        private readonly List<dynamic?>? _selectedSheets;
        private readonly Window? _activeWindow;
        private readonly dynamic? _activeSheet;
        private readonly object? _statusBar;
        /// <summary>
        /// Active cell captured when any cell flag is set; Restore writes the saved formats back to
        /// this same cell even if another cell is active by then.
        /// </summary>
        private readonly Range? _cell;
        private readonly object? _style, _numberFormat, _numberFormatLocal, _horizontalAlignment, _borderLineStyle;

        public ExcelState(StateFlags flags)
        {
            _storedFlags = flags;

            // Without an Excel application nothing is saved or changed, and every field stays
            // null.
            if (App.ExcelApp == null)
            {
                return;
            }

            if (flags.HasFlag(StateFlags.RememberSelection))
            {
                var selection = App.ExcelApp.Selection;
                if (selection != null)
                {
                    _activeWindow = App.ExcelApp.ActiveWindow;
                    _activeSheet = App.ExcelApp.ActiveSheet;
                    var selectedSheets = _activeWindow.SelectedSheets;
                    if (selectedSheets.Count > 1)
                    {
                        _selectedSheets = selectedSheets.Cast<dynamic?>().ToList();
                    }
                    _selection = selection;
                }
            }

            if (flags.HasFlag(StateFlags.NoScreenUpdating))
            {
                _screenUpdating = App.ExcelApp.ScreenUpdating;
                App.ExcelApp.ScreenUpdating = false;
            }

            if (flags.HasFlag(StateFlags.NoEvents))
            {
                _enableEvents = App.ExcelApp.EnableEvents;
                App.ExcelApp.EnableEvents = false;
            }

            if (flags.HasFlag(StateFlags.ManualCalculation))
            {
                _calculation = App.ExcelApp.Calculation;
                App.ExcelApp.Calculation = XlCalculation.xlCalculationManual;
            }

            if (flags.HasFlag(StateFlags.WaitCursor))
            {
                _cursor = App.ExcelApp.Cursor;
                App.ExcelApp.Cursor = XlMousePointer.xlWait;
            }

            if (flags.HasFlag(StateFlags.NoTransitionNavigKeys) && App.ExcelApp.TransitionNavigKeys)
            {
                _transitionNavigKeys = true;
                App.ExcelApp.TransitionNavigKeys = false;
            }

            if (flags.HasFlag(StateFlags.ExcelToForegroundWindow))
            {
                _foregroundWindow = WinAPI.GetForegroundWindow();
                if (_foregroundWindow != App.Window.Handle)
                {
                    WinAPI.SetForegroundWindow(App.Window.Handle);
                }
                else
                {
                    _foregroundWindow = null;
                }
            }

            // Saved only when a switch is needed; e.g. with the workbook in R1C1 and the A1 flag,
            // _refStyle becomes xlR1C1 and the style is set to A1.
            if (
                flags.HasFlag(StateFlags.A1ReferenceStyle) &&
                App.ExcelApp.ReferenceStyle != XlReferenceStyle.xlA1
            )
            {
                _refStyle = App.ExcelApp.ReferenceStyle;
                App.ExcelApp.ReferenceStyle = XlReferenceStyle.xlA1;
            }

            if (
                flags.HasFlag(StateFlags.R1C1ReferenceStyle) &&
                App.ExcelApp.ReferenceStyle != XlReferenceStyle.xlR1C1
            )
            {
                _refStyle = App.ExcelApp.ReferenceStyle;
                App.ExcelApp.ReferenceStyle = XlReferenceStyle.xlR1C1;
            }

            if (flags.HasFlag(StateFlags.NoAutoFillFormulasInList))
            {
                _autoFillFormulasInLists = App.ExcelApp.AutoCorrect.AutoFillFormulasInLists;
                App.ExcelApp.AutoCorrect.AutoFillFormulasInLists = false;
            }

            if (flags.HasFlag(StateFlags.NoAlerts))
            {
                _displayAlerts = App.ExcelApp.DisplayAlerts;
                App.ExcelApp.DisplayAlerts = false;
            }

            // The status bar is only saved here, not changed; the caller can then write its own
            // text and Restore puts the saved value back.
            if (flags.HasFlag(StateFlags.StatusBar))
            {
                _statusBar = App.ExcelApp.StatusBar;
            }

            // The cell settings are those of the active cell, recorded as they are.
            if ((flags & CellFlags) != 0 && (_cell = App.ExcelApp.ActiveCell) != null)
            {
                // The style is kept by name, and Restore assigns that name back to the cell's
                // Style.
                if (flags.HasFlag(StateFlags.Style)) _style = _cell.Style?.Name;
                if (flags.HasFlag(StateFlags.NumberFormat)) _numberFormat = _cell.NumberFormat;
                if (flags.HasFlag(StateFlags.NumberFormatLocal)) _numberFormatLocal = _cell.NumberFormatLocal;
                if (flags.HasFlag(StateFlags.HorizontalAlignment)) _horizontalAlignment = _cell.HorizontalAlignment;
                if (flags.HasFlag(StateFlags.BorderLineStyle)) _borderLineStyle = _cell.Borders.LineStyle;
            }
        }

        /// <summary>
        /// Any of these flags makes the constructor capture the active cell.
        /// </summary>
        private const StateFlags CellFlags = StateFlags.Style | StateFlags.NumberFormat | StateFlags.NumberFormatLocal | StateFlags.HorizontalAlignment | StateFlags.BorderLineStyle;

        public void Restore() => Restore(_storedFlags);
        /// <summary>
        /// Fields are not cleared after restoring, so calling Restore and then Dispose writes the
        /// same saved values a second time.
        /// </summary>
        public void Dispose() => Restore(_storedFlags);

        /// <summary>
        /// Restores only the settings whose flag is in flags and whose saved value is present, so a
        /// caller can undo part of the state early and the rest later. Settings are written back in
        /// a fixed order with screen updating last, so the selection and the other changes above
        /// happen while updating is still off.
        /// </summary>
        public void Restore(StateFlags flags)
        {
            if (App.ExcelApp == null) return;

            if (flags.HasFlag(StateFlags.StatusBar) && _statusBar != null)
            {
                App.ExcelApp.StatusBar = _statusBar;
            }

            if (_cell != null)
            {
                if (flags.HasFlag(StateFlags.Style) && _style != null) _cell.Style = _style;
                if (flags.HasFlag(StateFlags.NumberFormat) && _numberFormat != null) _cell.NumberFormat = _numberFormat;
                if (flags.HasFlag(StateFlags.NumberFormatLocal) && _numberFormatLocal != null) _cell.NumberFormatLocal = _numberFormatLocal;
                if (flags.HasFlag(StateFlags.HorizontalAlignment) && _horizontalAlignment != null) _cell.HorizontalAlignment = _horizontalAlignment;
                if (flags.HasFlag(StateFlags.BorderLineStyle) && _borderLineStyle != null) _cell.Borders.LineStyle = _borderLineStyle;
            }

            if (flags.HasFlag(StateFlags.ExcelToForegroundWindow) && _foregroundWindow != null)
            {
                WinAPI.SetForegroundWindow((nint) _foregroundWindow);
            }

            if (flags.HasFlag(StateFlags.NoAutoFillFormulasInList) && _autoFillFormulasInLists != null)
            {
                App.ExcelApp.AutoCorrect.AutoFillFormulasInLists = (bool) _autoFillFormulasInLists;
            }

            if (flags.HasFlag(StateFlags.NoEvents) && _enableEvents != null)
            {
                App.ExcelApp.EnableEvents = (bool) _enableEvents;
            }

            // Activates the saved window, makes the active sheet the only selected sheet, then
            // adds each other saved sheet to the group with Select(false); the saved range is
            // selected last, once its sheet group is back.
            if (flags.HasFlag(StateFlags.RememberSelection) && _selection != null)
            {
                _activeWindow!.Activate();
                _activeSheet!.Select(true);
                if (_selectedSheets != null)
                {
                    foreach (var sheet in _selectedSheets)
                    {
                        // The active sheet is already selected; comparing by name skips it.
                        if (sheet.Name != _activeSheet.Name)
                        {
                            sheet.Select(false);
                        }
                    }
                }
                _selection.Select();
            }

            if (flags.HasFlag(StateFlags.NoTransitionNavigKeys) && _transitionNavigKeys != null)
            {
                App.ExcelApp.TransitionNavigKeys = (bool) _transitionNavigKeys;
            }

            // Either reference style flag restores the saved style, since only one value is kept
            // for both.
            if (_refStyle != null && (flags & (StateFlags.A1ReferenceStyle | StateFlags.R1C1ReferenceStyle)) != 0)
            {
                App.ExcelApp.ReferenceStyle = (XlReferenceStyle) _refStyle;
            }

            if (flags.HasFlag(StateFlags.NoAlerts) && _displayAlerts != null)
            {
                App.ExcelApp.DisplayAlerts = (bool) _displayAlerts;
            }

            if (flags.HasFlag(StateFlags.ManualCalculation) && _calculation != null)
            {
                App.ExcelApp.Calculation = (XlCalculation) _calculation;
            }

            if (flags.HasFlag(StateFlags.WaitCursor) && _cursor != null)
            {
                App.ExcelApp.Cursor = (XlMousePointer) _cursor;
            }

            if (flags.HasFlag(StateFlags.NoScreenUpdating) && _screenUpdating != null)
            {
                App.ExcelApp.ScreenUpdating = (bool) _screenUpdating;
            }
        }
    }
}
