// Stands in for Microsoft Excel (written over ClosedXML): formula auditing's trace arrows. Range.ShowPrecedents and
// ShowDependents draw the arrows of a cell, computed from the workbook's formulas (read with ClosedXML's formula
// parser; names and table references resolved as Evaluate resolves them, other sheets included): one arrow for each
// precedent area (each dependent cell) on the cell's own sheet and, last, one arrow to other sheets whose links are
// the off-sheet precedents (dependents), in sheet, row and column order. Range.NavigateArrow follows an arrow's link,
// selecting its end (after activating the other sheet), and fails where Excel has no such arrow or link.
// Worksheet.ClearArrows removes a sheet's arrows; Workbook.ForceFullCalculation is the workbook's setting.
// Formulas of other workbooks are not searched: ClosedXML cannot hold a formula that refers to another workbook.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Parser;
using DocumentFormat.OpenXml.Packaging;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed partial class Range
    {
        public object ShowPrecedents(object Remove = null) => ShowArrows(true, Remove);

        public object ShowDependents(object Remove = null) => ShowArrows(false, Remove);

        /// <summary>The arrows of the range's first cell; with Remove, that cell's arrows of this direction go.</summary>
        private object ShowArrows(bool precedents, object remove)
        {
            if (S.IsProtected)
                throw Xl.Error($"{(precedents ? "ShowPrecedents" : "ShowDependents")} method of Range class failed");
            var key = (First.R1, First.C1, precedents);
            if (Flag(remove, false))
            {
                Sheet.Arrows.Remove(key);
                return true;
            }
            var merge = ((Range)MergeArea).First;
            var targets = (precedents ? Sheet.Book.PrecedentsOf(Sheet, First.R1, First.C1) : Sheet.Book.DependentsOf(Sheet, First.R1, First.C1))
                .Where(t => t.Sheet != Sheet || t.Area.Intersect(merge) == null)
                .Distinct()
                .ToList();
            var arrows = targets.Where(t => t.Sheet == Sheet).Select(t => new List<(Worksheet Sheet, Area Area)> { t }).ToList();
            var offSheet = targets.Where(t => t.Sheet != Sheet)
                .OrderBy(t => t.Sheet.S.Position).ThenBy(t => t.Area.R1).ThenBy(t => t.Area.C1).ToList();
            if (offSheet.Count > 0) arrows.Add(offSheet);
            Sheet.Arrows[key] = arrows;
            return true;
        }

        /// <summary>Selects and returns the end of an arrow's link: ArrowNumber and LinkNumber count from 1.</summary>
        public object NavigateArrow(object TowardPrecedent = null, object ArrowNumber = null, object LinkNumber = null)
        {
            bool precedents = Flag(TowardPrecedent, false);
            int arrow = Xl.IsMissing(ArrowNumber) ? 1 : Int(ArrowNumber), link = Xl.IsMissing(LinkNumber) ? 1 : Int(LinkNumber);
            if (!Sheet.Arrows.TryGetValue((First.R1, First.C1, precedents), out var arrows)
                || arrow < 1 || arrow > arrows.Count || link < 1 || link > arrows[arrow - 1].Count)
                throw Xl.Error("NavigateArrow method of Range class failed");
            var (sheet, area) = arrows[arrow - 1][link - 1];
            if (sheet != Sheet) sheet.Activate();
            var end = new Range(sheet, area);
            end.Select();
            return end;
        }
    }

    public sealed partial class Worksheet
    {
        /// <summary>The arrows shown on this sheet, by the row and column of the cell they start from and their
        /// direction; each arrow is the list of its links' ends.</summary>
        internal readonly Dictionary<(int Row, int Column, bool Precedents), List<List<(Worksheet Sheet, Area Area)>>> Arrows =
            new Dictionary<(int Row, int Column, bool Precedents), List<List<(Worksheet Sheet, Area Area)>>>();

        public void ClearArrows() => Arrows.Clear();
    }

    public sealed partial class Workbook
    {
        private bool? _forceFullCalculation;

        /// <summary>As the workbook file has it (its calcPr forceFullCalc), until set.</summary>
        public bool ForceFullCalculation
        {
            get
            {
                if (_forceFullCalculation == null)
                {
                    _forceFullCalculation = false;
                    if (Path.IsPathRooted(FullName) && File.Exists(FullName))
                        using (var doc = SpreadsheetDocument.Open(FullName, false))
                            _forceFullCalculation = doc.WorkbookPart.Workbook.CalculationProperties?.ForceFullCalculation?.Value ?? false;
                }
                return _forceFullCalculation.Value;
            }
            set => _forceFullCalculation = value;
        }

        /// <summary>The precedents of each formula cell read so far, with the formula they were read from.</summary>
        private readonly Dictionary<(IXLWorksheet, int, int), (string Formula, List<(Worksheet Sheet, Area Area)> Areas)> _precedents =
            new Dictionary<(IXLWorksheet, int, int), (string, List<(Worksheet, Area)>)>();

        /// <summary>The areas that the cell's formula refers to; none for a constant.</summary>
        internal List<(Worksheet Sheet, Area Area)> PrecedentsOf(Worksheet sheet, int row, int column)
        {
            var cell = sheet.S.Cell(row, column);
            if (!cell.HasFormula) return new List<(Worksheet, Area)>();
            string formula = cell.FormulaA1;
            if (_precedents.TryGetValue((sheet.S, row, column), out var known) && known.Formula == formula) return known.Areas;
            var areas = References(formula, sheet, row, column, new HashSet<string>());
            _precedents[(sheet.S, row, column)] = (formula, areas);
            return areas;
        }

        /// <summary>The formula cells of this workbook that refer to the cell.</summary>
        internal List<(Worksheet Sheet, Area Area)> DependentsOf(Worksheet sheet, int row, int column) =>
            AllSheets().SelectMany(s => s.S.CellsUsed(c => c.HasFormula)
                    .Where(c => PrecedentsOf(s, c.Address.RowNumber, c.Address.ColumnNumber).Any(p => p.Sheet == sheet && p.Area.Contains(row, column)))
                    .Select(c => (s, new Area(c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber))))
                .ToList();

        /// <summary>The areas a formula refers to: references, names (a name that is a formula, through its
        /// references) and table references. 3-D references, which Excel draws no arrows for, are left out.</summary>
        private List<(Worksheet Sheet, Area Area)> References(string formula, Worksheet sheet, int row, int column, HashSet<string> namesSeen)
        {
            var finder = new ReferenceFinder();
            FormulaParser<TransformedSymbol, TransformedSymbol, ModContext>.CellFormulaA1(formula, new ModContext(formula, sheet.Name, row, column, true), finder);
            var areas = new List<(Worksheet, Area)>();
            foreach (var (text, isName) in finder.Found)
            {
                var range = App.Resolve(text, this, sheet);
                if (range != null)
                    areas.AddRange(range.AreaList.Select(a => (range.Sheet, a)));
                else if (isName && FindName(text, sheet) is var (name, scope) && name != null && namesSeen.Add(text))
                    areas.AddRange(References(name.RefersTo.TrimStart('='), scope ?? sheet, 1, 1, namesSeen));
            }
            return areas;
        }

        /// <summary>A defined name as a formula spells it (Name or Sheet!Name) and the sheet its formula is read on.</summary>
        private (IXLDefinedName Name, Worksheet Scope) FindName(string text, Worksheet sheet)
        {
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                string sheetName = text.Substring(0, bang).Trim('\'').Replace("''", "'");
                var scope = AllSheets().FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                return scope != null && scope.S.DefinedNames.TryGetValue(text.Substring(bang + 1), out var local) ? (local, scope) : (null, null);
            }
            if (sheet.S.DefinedNames.TryGetValue(text, out var own)) return (own, sheet);
            return W.DefinedNames.TryGetValue(text, out var global) ? (global, null) : (null, null);
        }

        /// <summary>Collects the text of every reference, name and table reference of a parsed formula.</summary>
        private sealed class ReferenceFinder : CopyVisitor
        {
            internal readonly List<(string Text, bool IsName)> Found = new List<(string, bool)>();

            private void Add(ModContext context, SymbolRange range, bool isName) =>
                Found.Add((context.Formula.Substring(range.Start, range.Length), isName));

            public override TransformedSymbol Reference(ModContext context, SymbolRange range, ReferenceArea reference)
            {
                Add(context, range, false);
                return base.Reference(context, range, reference);
            }

            public override TransformedSymbol SheetReference(ModContext context, SymbolRange range, string sheet, ReferenceArea reference)
            {
                Add(context, range, false);
                return base.SheetReference(context, range, sheet, reference);
            }

            public override TransformedSymbol Name(ModContext context, SymbolRange range, string name)
            {
                Add(context, range, true);
                return base.Name(context, range, name);
            }

            public override TransformedSymbol SheetName(ModContext context, SymbolRange range, string sheet, string name)
            {
                Add(context, range, true);
                return base.SheetName(context, range, sheet, name);
            }

            public override TransformedSymbol StructureReference(ModContext context, SymbolRange range, string table,
                StructuredReferenceArea area, string firstColumn, string lastColumn)
            {
                Add(context, range, false);
                return base.StructureReference(context, range, table, area, firstColumn, lastColumn);
            }
        }
    }
}
