/*
 * Builds the launch parameters for a formula exploration, either from Excel's current selection or
 * from a given range, or from a set of sources supplied by the caller. SelectionLaunch reads the
 * selection, the active cell and any other grouped sheets. For precedent launches it also decides
 * whether the active cell belongs to a dynamic array spill, a legacy array or a data table, and
 * widens the root range to the whole array. When every selected area lies inside that root range,
 * the selection collapses to the root range and counts as one formula. MultiLaunch only stores the
 * values it is given.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Formulas
{
    internal class SelectionLaunch : LaunchParams, ISelectableCells
    {
        public SelectionLaunch(LaunchType launchType, Range selection = null, SelectionLaunch original = null)
        {
            // With no range passed, Excel's current selection is used. Other sheets selected in
            // the window are recorded, except the sheet holding the selection, compared by COM
            // object identity.
            if (selection == null)
            {
                selection = (App.ExcelApp.Selection as Range) ??
                    throw new MessageException("Nothing to explore. Select some cells first.");

                if (App.ExcelApp.ActiveWindow.SelectedSheets.Count > 1)
                {
                    var selectionSheetId = OleAPI.GetComObjectId(selection.Worksheet);
                    var otherSelectedSheets = new List<object>();
                    otherSelectedSheets.AddRange(App.ExcelApp.ActiveWindow.SelectedSheets.Cast<object>()
                        .Where(s => OleAPI.GetComObjectId(s) != selectionSheetId));
                    ExtraSelectedSheets = otherSelectedSheets.AsReadOnly();
                }
            }
            else
            {
                // A passed range is selected first, so the active cell read below comes from it.
                if (!selection.SafeSelect())
                {
                    throw new MessageException("Cannot select the required range.");
                }
            }
            // Title, comparison formula and style carry over from the earlier launch, but extra
            // sheets are inherited only when the current window gave none.
            if (original != null)
            {
                CustomTitle = original.CustomTitle;
                _comparisonFormulaA1 = original._comparisonFormulaA1;
                _comparisonFormulaR1C1 = original._comparisonFormulaR1C1;
                _comparisonFormulaIsLocal = original._comparisonFormulaIsLocal;
                FormulaStyle = original.FormulaStyle;
                if (ExtraSelectedSheets == null)
                {
                    ExtraSelectedSheets = original.ExtraSelectedSheets;
                }
            }

            ActiveCell = App.ExcelApp.ActiveCell;
            // A multi-cell selection still counts as one formula when its address equals the
            // active cell's merged area, e.g. a whole merged A1:B2.
            IsSingleFormula = (selection.CountLarge == 1 || ActiveCell.MergeArea.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing] == selection.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);

            if (launchType == LaunchType.Precedents)
            {
                // Members are reached late-bound through dynamic; the root range is the full spill
                // range of the spilling parent cell.
                if (App.Excel.DynamicArrays
                    && ((dynamic)ActiveCell).HasSpill is true)
                {
                    FormulaType = FormulaType.DynamicArray;
                    RootRange = ((dynamic)ActiveCell).SpillParent.SpillingToRange;
                }
                else if (ActiveCell.HasArray is true)
                {
                    var formulaA1 = (string)ActiveCell.GetFormulaA1();
                    FormulaType = Explorer.ExcelFunction.IsDataTableFormula(formulaA1) ? FormulaType.TableArray : FormulaType.Array;
                    // On an unprotected sheet a legacy array gives its extent through
                    // CurrentArray. Otherwise, for data tables or protected sheets, the extent is
                    // found by scanning neighbouring cells that hold the same formula text.
                    if (FormulaType == FormulaType.Array && !ActiveCell.Worksheet.ProtectContents)
                    {
                        RootRange = ActiveCell.CurrentArray;
                    }
                    else if (formulaA1.StartsWith("="))
                    {
                        var rangeOfCell = new FastRange(ActiveCell);
                        var startCoord = FindFormulaStartOrEnd(rangeOfCell, true);
                        var endCoord = FindFormulaStartOrEnd(rangeOfCell, false);
                        // A root range is set only when the scan reached beyond the single cell.
                        if (startCoord != endCoord)
                        {
                            RootRange = new FastRange(Rectangle.FromLTRB(startCoord.X, startCoord.Y, endCoord.X + 1, endCoord.Y + 1), rangeOfCell).ExcelRangeOrThrow;
                        }
                    }
                }
                else if (App.Excel.DynamicArrays
                    && ExcelValue.AsCVError(ActiveCell.SafeValue()) == CVErr.Spill)
                {
                    // A cell showing #SPILL! is marked as part of a dynamic array but gets no root
                    // range beyond itself.
                    FormulaType = FormulaType.DynamicArrayPart;
                }

                // Example: root C2:E7 and a selection of C3 and D5; both rectangles are contained,
                // so the selection becomes C2:E7.
                if (!IsSingleFormula && RootRange != null)
                {
                    var rootRectangle = RootRange.GetRectangle();
                    Sources = new FastRangeStore(selection);
                    IsSingleFormula = Sources.All(r => rootRectangle.Contains(r.Rectangle));
                    if (IsSingleFormula)
                    {
                        selection = RootRange;
                        Sources = null;
                    }
                }

                // Falls back to the active cell when no array extent was found.
                if (RootRange == null)
                {
                    RootRange = ActiveCell;
                }
            }

            LaunchType = launchType;
            Selection = selection;
            // Keeps Sources from the containment check when it survived; the root worksheet comes
            // from the first area.
            Sources ??= new FastRangeStore(selection);
            RootWorksheet = new SheetContext(Sources.First());
            ExcelWindow = App.Window.Handle;
        }

        /// <summary>
        /// Walks up (start) or down (end) while cells keep the starting cell's A1 formula text,
        /// then left or right along the reached row. Example: from (4,5) with matching rows 2..5
        /// and columns 3..4, the start is (3,2).
        /// </summary>
        private static Point FindFormulaStartOrEnd(FastRange range, bool findStart)
        {
            Point p = range.Rectangle.Location;
            Point e = findStart ? new Point(1, 1) : (Point)new SheetContext(range).SheetSize;
            // Already at the sheet corner, so there is nothing to scan.
            if (p == e)
            {
                return p;
            }

            int s = findStart ? -1 : 1;

            // Reads only the column segment between p and the corner, in blocks of at most 256
            // cells, bottom-up when searching toward row 1.
            var r = new BlockReader(new FastRange(Rectangle.FromLTRB(p.X, Math.Min(p.Y, e.Y), p.X + 1, Math.Max(p.Y, e.Y) + 1), range), CellContentOptions.MinimalContent)
            {
                PreferVerticalBlocks = true,
                BottomUp = findStart,
                MaxBlockSize = 256,
            };

            var c = r.GetCell(p).FormulaA1;
            while (p.Y != e.Y && r.GetCell(new Point(p.X, p.Y + s)).FormulaA1 == c)
            {
                p.Y += s;
            }

            // Second reader covers only the row reached by the vertical walk.
            r = new BlockReader(new FastRange(Rectangle.FromLTRB(Math.Min(p.X, e.X), p.Y, Math.Max(p.X, e.X) + 1, p.Y + 1), range), CellContentOptions.MinimalContent)
            {
                BottomUp = findStart,
                MaxBlockSize = 256,
            };

            while (p.X != e.X && r.GetCell(new Point(p.X + s, p.Y)).FormulaA1 == c)
            {
                p.X += s;
            }
            return p;
        }

        private string _comparisonFormulaA1;
        private string _comparisonFormulaR1C1;
        private bool _comparisonFormulaIsLocal;
        
        /// <summary>
        /// Returns null when the style's locality differs from the stored one; otherwise gives the
        /// A1 or R1C1 text.
        /// </summary>
        public string ComparisonFormula(FormulaStyle style)
            => style.IsLocal == _comparisonFormulaIsLocal
                ? style.IsA1 ? _comparisonFormulaA1 : _comparisonFormulaR1C1
                : null;

        public void SetComparisonFormula(string comparisonFormulaA1, string comparisonFormulaR1C1, bool isLocal)
        {
            _comparisonFormulaA1 = comparisonFormulaA1;
            _comparisonFormulaR1C1 = comparisonFormulaR1C1;
            _comparisonFormulaIsLocal = isLocal;
        }

        public string CustomTitle { get; set; }

        public Range Selection { get; }

        public Range ActiveCell { get; }

        public Range RootRange { get; }

        public IReadOnlyList<object> ExtraSelectedSheets { get; }

        public bool IsSingleFormula { get; }

        /// <summary>
        /// Set only for Precedents launches; other launch types leave the default.
        /// </summary>
        public FormulaType FormulaType;
    }

    internal class MultiLaunch : LaunchParams
    {
        /// <summary>
        /// Stores the given values without reading or changing Excel's selection.
        /// </summary>
        public MultiLaunch(LaunchType launchType, FastRangeStore sources, ISheetContext rootWorksheet, nint excelOwner)
        {
            LaunchType = launchType;
            Sources = sources;
            RootWorksheet = rootWorksheet;
            ExcelWindow = excelOwner;
        }
    }
}
