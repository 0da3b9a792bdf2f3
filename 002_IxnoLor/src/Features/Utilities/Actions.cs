using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Reflection;
using log4net;
using Lormevia.Common;
using Lormevia.Common.PropStore;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Utilities
{
    /// <summary>
    /// The utilities: every public static void method is one, its name the utility's id. A Range
    /// parameter gets the selection, an UndoHolder parameter takes the utility's undo; the other
    /// parameters (string, Color, bool, enum) are the utility's settings.
    /// </summary>
    internal static class Actions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum TextAction
        {
            [Display(Name = "Center Across Selection")]
            CenterAcrossSelection,
            [Display(Name = "Align Left")]
            AlignLeft,
            [Display(Name = "Center")]
            Center,
            [Display(Name = "Align Right")]
            AlignRight,
            [Display(Name = "General Alignment")]
            General,
        }

        public enum JumpDestination
        {
            [Display(Name = "Next")]
            Next,
            [Display(Name = "Previous")]
            Prev,
        }

        public enum PasteMode
        {
            [Display(Name = "Exact Copy")]
            ExactCopy,
        }

        [Label("Separator")]
        [SuperTip("A line between utilities in the menu.")]
        public static void Separator()
        {
        }

        [Label("Text Control")]
        [SuperTip("Aligns the text of the selected cells.")]
        public static void TextControl(Range selection, UndoHolder undo,
            [Label("&Action"), AutoSuffix] TextAction action)
        {
            XlHAlign alignment = action switch
            {
                TextAction.CenterAcrossSelection => XlHAlign.xlHAlignCenterAcrossSelection,
                TextAction.AlignLeft => XlHAlign.xlHAlignLeft,
                TextAction.Center => XlHAlign.xlHAlignCenter,
                TextAction.AlignRight => XlHAlign.xlHAlignRight,
                TextAction.General => XlHAlign.xlHAlignGeneral,
                _ => throw new UnexpectedException("Unknown text action " + action)
            };
            undo.Action = new RangePropsUndo(new FastRangeStore(selection), new AlignmentProp()) { SelectAfterUndo = selection };
            selection.HorizontalAlignment = alignment;
        }

        [Label("Jump to Unique Formula")]
        [SuperTip("Selects the next or previous formula of the sheet, in reading order, that is not copied from the cell to its left or above it. After the last one it starts again at the first.")]
        public static void JumpTo(Range selection,
            [Label("&Destination"), AutoSuffix] JumpDestination destination)
        {
            Worksheet sheet = selection.Worksheet;
            Range active = App.ExcelApp.ActiveCell ?? selection;
            var used = new FastRange(sheet.UsedRange);

            // In R1C1 form a formula copied down or across has the same text as the cell above or
            // to its left: the others are the unique formulas.
            var formulas = new Dictionary<Point, string>();
            foreach (var cell in used.Cells(CellContentOptions.FormulasR1C1, false))
            {
                if (cell.FormulaR1C1 is string f && f.StartsWith("="))
                    formulas[used.Rectangle.Location + cell.Offset] = f;
            }
            var uniques = formulas
                .Where(c => !(formulas.TryGetValue(new Point(c.Key.X - 1, c.Key.Y), out var left) && left == c.Value)
                         && !(formulas.TryGetValue(new Point(c.Key.X, c.Key.Y - 1), out var up) && up == c.Value))
                .Select(c => c.Key)
                .OrderBy(p => p.Y).ThenBy(p => p.X)
                .ToList();
            if (uniques.Count == 0)
                throw new MessageException("There are no formulas on this sheet.");

            // Reading order: row by row, left to right.
            long Position(Point p) => (long)p.Y * int.MaxValue + p.X;
            long current = Position(new Point(active.Column, active.Row));
            int index = destination == JumpDestination.Next
                ? uniques.FindIndex(p => Position(p) > current)
                : uniques.FindLastIndex(p => Position(p) < current);
            // Past the last one it starts again at the first, and before the first at the last.
            Point target = index >= 0 ? uniques[index] : destination == JumpDestination.Next ? uniques[0] : uniques[uniques.Count - 1];

            var range = new FastRange(new Rectangle(target, new Size(1, 1)), sheet).ExcelRangeOrThrow;
            if (!range.SafeSelect())
                throw new MessageException("Range not accessible.");
        }

        [Label("Paste Duplicate")]
        [SuperTip("Pastes the formulas of the copied cells into each selected area exactly as they are, without moving their references.")]
        public static void PasteDuplicate(Range selection, UndoHolder undo,
            [Label("&Mode"), AutoSuffix] PasteMode mode,
            [Label("Paste &formats"), Default("False")] bool pasteFormats)
        {
            Range copied = Clipboard.GetRange() ?? throw new MessageException("No copied cells. Copy the cells to duplicate first.");
            var source = new FastRangeStore(copied).First();
            var sourceSize = source.Rectangle.Size;

            // Each selected area is grown from its top-left corner to at least the copied size, as
            // a paste may cover more cells than were selected.
            var targets = new FastRangeStore(selection).ExpandAllToMinSize(sourceSize);
            var props = new List<RangeProp> { new FormulasProp(FormulaStyle.InvariantA1) };
            if (pasteFormats)
                props.AddRange(new RangeProp[] { new NumberFormatProp(), new FontProp(), new InteriorColorProp(), new BordersProp(), new AlignmentProp() });
            undo.Action = new RangePropsUndo(targets, props.ToArray()) { SelectAfterUndo = selection, CopyAfterUndo = copied };

            object formulas = source.ExcelRangeOrThrow.Formula;
            foreach (FastRange target in targets)
            {
                // As Excel pastes: an area that holds the copied block a whole number of times is
                // filled with it, any other gets it once at its top-left corner.
                var size = target.Rectangle.Width % sourceSize.Width == 0 && target.Rectangle.Height % sourceSize.Height == 0
                    ? target.Rectangle.Size : sourceSize;
                var area = new FastRange(new Rectangle(target.Rectangle.Location, size), target).ExcelRangeOrThrow;
                if (pasteFormats)
                    area.PasteSpecial(XlPasteType.xlPasteFormats);
                var data = new object[size.Height, size.Width];
                for (int r = 0; r < size.Height; r++)
                    for (int c = 0; c < size.Width; c++)
                        data[r, c] = formulas is Array a
                            ? a.GetValue(a.GetLowerBound(0) + r % sourceSize.Height, a.GetLowerBound(1) + c % sourceSize.Width)
                            : formulas;
                area.Formula = data;
            }
            log.Info($"Pasted {source.Rectangle.Width}x{source.Rectangle.Height} formulas into {targets.Count} area(s) ({mode})");
        }
    }
}
