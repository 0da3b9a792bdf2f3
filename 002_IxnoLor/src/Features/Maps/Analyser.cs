using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Maps
{
    static class Analyser
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);

        /// <summary>
        /// Mutable class rather than struct so that widening a block through the list also changes
        /// the same instance.
        /// </summary>
        class Block(Rectangle rectangle, CellType type)
        {
            public Rectangle Rectangle = rectangle;
            public CellType Type = type;
        }

        /// <summary>
        /// Returns rectangles of equal cell type covering the range, in row-major order of their
        /// top-left cells. Cells are first merged into horizontal runs per row, then runs of equal
        /// type and width are stacked vertically.
        /// </summary>
        public static List<(FastRange Range, CellType Type)> Analyse(FastRange range, bool analyseUFs, bool analyseDataValidation, ActionProgress<LongActionInfo> ps)
        {
            ps.Info.Message = "Analyzing formulas...";
            ps.Report();

            // extend the range 1 cell to the left and upwards (except for anything at the edge obviously) because we need to know the 
            // neighbouring cells to determine what is the cell type
            var rect = range.Rectangle;

            // Column and row 1 have no neighbour to the left or above, so the read area grows only
            // when there is one.
            if (rect.X > 1)
            {
                rect.X--;
                rect.Width++;
            }
            if (rect.Y > 1)
            {
                rect.Y--;
                ++rect.Height;
            }

            var reader = new BlockReader(new FastRange(rect, range), CellContentOptions.FormulasR1C1 | CellContentOptions.Values);
            BlockMap<bool>? validation_map = null;
            if (analyseDataValidation)
            {
                Excel.Range? vc = null;
                try
                {
                    vc = range.ExcelRange.SpecialCells(Excel.XlCellType.xlCellTypeAllValidation);
                }
                catch { }
                if (vc != null)
                {
                    var vcr = new FastRangeStore(vc);
                    validation_map = new BlockMap<bool>();
                    foreach (var area in vcr)
                    {
                        validation_map.AddBlock(area.Rectangle, true);
                    }
                }
            }

            var context = analyseUFs ? new SheetContext(range) : null;
            var text_range = default(BlockReader);
            // analyse the formula kinds
            var blocks = new List<Block>();
            var block_map = new Dictionary<Point, int>();
            for (int row = range.Rectangle.Y; row < range.Rectangle.Bottom; ++row)
            {
                var pos = new Point(range.Rectangle.X, row);
                var block = new Block(new Rectangle(pos, new Size(1, 1)), GetCellType(pos, reader, context, validation_map, text_range));
                for (int col = range.Rectangle.X + 1; col < range.Rectangle.Right; col++)
                {
                    pos = new Point(col, row);
                    var type = GetCellType(pos, reader, context, validation_map, text_range);
                    if (type == block.Type)
                        block.Rectangle.Width++;
                    else
                    {
                        block_map.Add(block.Rectangle.Location, blocks.Count);
                        blocks.Add(block);
                        block = new Block(new Rectangle(pos, new Size(1, 1)), type);
                    }
                    // Cancellation and progress are checked once every 4096 cells to limit
                    // overhead.
                    if ((ps.Info.Value++) % 0x1000 == 0)
                    {
                        ps.Stop.ThrowIfCancellationRequested();
                        ps.Report();
                    }
                }
                // store the row
                block_map.Add(block.Rectangle.Location, blocks.Count);
                blocks.Add(block);
                if ((ps.Info.Value++) % 0x1000 == 0)
                    ps.Report();
                ps.Stop.ThrowIfCancellationRequested();
            }

            ps.Report();

            var d = new Size(0, -1);
            // analyse the rectangles
            for (int i = blocks.Count - 1; i >= 0; --i)
            {
                var b = blocks[i];
                var r = b.Rectangle;
                // if block r is an extension of the block upwards
                if (block_map.TryGetValue(r.Location + d, out var other_index))
                {
                    var other = blocks[other_index];
                    if (other.Type == b.Type && other.Rectangle.Width == r.Width)
                    {
                        // add the height and remove
                        other.Rectangle.Height = r.Height + 1;
                        block_map.Remove(r.Location);
                    }
                }
                ps.Stop.ThrowIfCancellationRequested();
            }

            // convert to list while respecting the order of adding
            var result = new List<(FastRange, CellType)>(blocks.Count);
            // With over a million runs but under 100,000 survivors, sorting the surviving indexes
            // is cheaper than probing the dictionary for every run; both branches give the same
            // order.
            if (block_map.Count < 100000 && blocks.Count > 1000000)
            {
                // assume that there are relatively few blocks remaining out of many remaining in the list
                // do it this way, so we do not need to search the remaining dictionary keys
                var indexes = block_map.Values.ToList();
                indexes.Sort();
                foreach (var index in indexes)
                {
                    result.Add((new FastRange(blocks[index].Rectangle, range), blocks[index].Type));
                }
            }
            else
            {
                // iterate list and take blocks that still exist (a number of them were removed because they are continuations of others)
                for (int i = 0; i < blocks.Count; ++i)
                {
                    if (block_map.ContainsKey(blocks[i].Rectangle.Location))
                    {
                        result.Add((new FastRange(blocks[i].Rectangle, range), blocks[i].Type));
                    }
                }
            }
            return result;
        }

        private static CellType GetCellType(Point location, BlockReader reader, ISheetContext? context, BlockMap<bool>? validationMap, BlockReader? testReader)
        {
            var result = GetCellTypeMain(location, reader, context, testReader);
            // Validation only overrides empty, text and number cells; formula kinds are kept.
            if (validationMap != null && (result == CellType.Empty || result == CellType.Text || result == CellType.Number))
            {
                if (validationMap.GetPoint(location))
                    result = CellType.DataValidation;
            }
            return result;
        }

        private static CellType GetCellTypeMain(Point location, BlockReader reader, ISheetContext? context, BlockReader? testReader)
        {
            var cell = reader.GetCell(location);
            if (string.IsNullOrEmpty(cell.FormulaR1C1))
                return CellType.Empty;
            // A string value equal to the formula text means the cell holds a literal text
            // constant.
            if (cell.Value is string str && str == cell.FormulaR1C1)
                return CellType.Text;
            // A non-formula constant counts as Number when it is numeric, boolean or an error
            // value; anything else is text.
            if (cell.FormulaR1C1![0] != '=')
                if (cell.Value is double || cell.Value is decimal || cell.Value is bool || ExcelValue.IsError(cell.Value))
                    return CellType.Number;
                else
                    return CellType.Text;
            // In R1C1 form a formula copied down or across keeps identical text, so equal text to
            // the cell above or to the left marks a copy.
            var above = location.Y > reader.Range.Rectangle.Y ? new Point(location.X, location.Y - 1) : default(Point?);
            var left = location.X > reader.Range.Rectangle.X ? new Point(location.X - 1, location.Y) : default(Point?);
            var above_cell = above != null ? reader.GetCell((Point)above).FormulaR1C1 : null;
            var left_cell = left != null ? reader.GetCell((Point)left).FormulaR1C1 : null;
            if (cell.FormulaR1C1 == left_cell && cell.FormulaR1C1 == above_cell)
                return CellType.FormulaCopiedDownAndAcross;
            if (cell.FormulaR1C1 == left_cell)
                return CellType.FormulaCopiedAcross;
            if (cell.FormulaR1C1 == above_cell)
                return CellType.FormulaCopiedDown;

            // Without a sheet context references are not examined, so every unique formula gets
            // the plain unique type.
            if (context == null)
                return CellType.UniqueFormula;

            // determine if it is a unique formula based on if it has an external reference, intersheet references or no references at all
            var element = new Features.Formulas.Explorer.Element(cell.FormulaR1C1!, FormulaStyle.InvariantR1C1, context, null);
            // Ranking: external reference beats inter-sheet reference, which beats ordinary
            // reference, which beats no reference.
            var result = CellType.UniqueFormulaNoRefs;
            foreach (Features.Formulas.Explorer.Element sub in element.DeepList(includeRoot: false))
            {
                // non-reference elements don't count
                // if any reference is to another workbook then it is external type - the rest does not matter
                if (sub.Reference.IsExternal)
                    return CellType.UniqueFormulaExternalRefs;
                // if the cell has some references then mark as sheet references or references at least
                if (sub.IsIntersheetReference)
                    result = CellType.UniqueFormulaSheetRefs;
                else if (result == CellType.UniqueFormulaNoRefs && sub.IsReference)
                    result = CellType.UniqueFormula;
            }
            return result;
        }
    }
}
