/*
 * Paints and clears interior highlight colors on a list of worksheet cell blocks, each tagged with
 * a cell type whose color comes from a color table keyed by that type. Show paints every block and
 * records the bounding area of the blocks it handled, and Hide removes each highlight and clears
 * that area. ReplaceBlocks and UpdateColors bring a shown map in line with a new block list and
 * color table, touching only the cells whose state changes. Conditional format interiors on the
 * area's worksheet can be stored and blanked, and RestoreConditionalFormats later disposes each
 * stored holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Maps
{
    internal partial class Map
    {
        private readonly List<StoredFormat> _conditionalFormats;

        /// <summary>
        /// Keeps the given list and dictionary by reference, so later changes made through
        /// ReplaceBlocks or UpdateColors go into the caller's objects or replace them.
        /// </summary>
        public Map(List<(FastRange cell, CellType cellType)> blocks, Dictionary<CellType, ExcelColor> colors, bool analysedUF)
        {
            _blocks = blocks;
            _colors = colors;
            _conditionalFormats = new List<StoredFormat>();
            AnalysedUFs = analysedUF;
        }

        public bool AnalysedUFs { get; private set; }

        public int BlockCount => _blocks.Count;

        public void Show(ActionProgress<LongActionInfo> ps)
        {
            var boundRange = System.Drawing.Rectangle.Empty;
            try
            {
                foreach ((FastRange cell, CellType cellType) in _blocks)
                {
                    var color = _colors[cellType];
                    // A transparent color counts as handled without calling Highlighter; any other
                    // block counts only if Highlight reports the Applied flag.
                    if (color.IsTransparent || Highlighter.Highlight(this, cell, HighlightProperty.Interior, in color, ps.Stop, true, true).HasFlag(Highlighter.Result.Applied))
                    {
                        // The area grows to the smallest rectangle covering all handled blocks,
                        // for example (0,0,1,1) and (3,2,1,1) give (0,0,4,3).
                        boundRange =
                            boundRange.IsEmpty
                                ? cell.Rectangle
                                : System.Drawing.Rectangle.Union(boundRange, cell.Rectangle);
                    }

                    var info = ps.Info;
                    long done = info.Value;
                    info.Value = done + 1L;
                    // Reports when the count before incrementing is 0, 16, 32 and so on, which
                    // means the 1st, 17th and 33rd blocks.
                    if (done % 16L == 0L)
                        ps.Report();
                    // A cancellation throws here, and the finally block still sets Area for the
                    // blocks painted before it.
                    ps.Stop.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                if (!boundRange.IsEmpty)
                    Area = new FastRange(boundRange, _blocks[0].cell);
            }
        }

        public void Hide(ActionProgress<LongActionInfo> ps)
        {
            // Cancellation is checked after each removal, and progress is reported on every 10th
            // block, with one more report once the loop ends.
            foreach ((FastRange cell, CellType cellType) in _blocks)
            {
                Highlighter.RemoveHighlight(this, cell, HighlightProperty.Interior, ps.Stop, true);
                ps.Stop.ThrowIfCancellationRequested();
                var info = ps.Info;
                long done = info.Value;
                info.Value = done + 1L;
                if (done % 10L == 0L)
                    ps.Report();
            }

            Area = null;
            ps.Report();
        }

        public void ReplaceBlocks(List<(FastRange cell, CellType cellType)> newBlocks, Dictionary<CellType, ExcelColor> newColors, bool newAnalysedUF, CancellationToken stop)
        {
            // Except and Intersect compare the tuples by value and drop duplicates, so a block
            // listed twice ends up once.
            var blocksToRemove = _blocks.Except(newBlocks).ToList();
            var blocksToStore = newBlocks.Except(_blocks).ToList();
            foreach ((FastRange cell, _) in blocksToRemove)
            {
                Highlighter.RemoveHighlight(this, cell, HighlightProperty.Interior, stop, true);
                stop.ThrowIfCancellationRequested();
            }

            // Only blocks kept from both lists stay in _blocks, so UpdateColors recolors just
            // those, and the new blocks are painted afterwards with the new colors.
            _blocks = _blocks.Intersect(newBlocks).ToList();
            UpdateColors(newColors, stop);
            foreach ((FastRange cell, CellType cellType) in blocksToStore)
            {
                var color = newColors[cellType];
                Highlighter.Highlight(this, cell, HighlightProperty.Interior, in color, stop, true);
                _blocks.Add((cell, cellType));
                stop.ThrowIfCancellationRequested();
            }

            AnalysedUFs = newAnalysedUF;
        }

        public void UpdateColors(Dictionary<CellType, ExcelColor> newColors, CancellationToken stop)
        {
            foreach (var cellType in newColors.Keys.Where(c => _colors.ContainsKey(c)))
            {
                var oldColor = _colors[cellType];
                var newColor = newColors[cellType];
                foreach ((FastRange cell, CellType blockCellType) in _blocks)
                {
                    if (blockCellType == cellType)
                    {
                        // Four cases: both colored changes the color, transparent to colored
                        // paints, colored to transparent removes, and both transparent does
                        // nothing.
                        if (!oldColor.IsTransparent && !newColor.IsTransparent)
                        {
                            Highlighter.ChangeColor(this, cell, HighlightProperty.Interior, in newColor);
                        }
                        else if (oldColor.IsTransparent && !newColor.IsTransparent)
                        {
                            Highlighter.Highlight(this, cell, HighlightProperty.Interior, newColor, CancellationToken.None, true, false);
                        }
                        else if (!oldColor.IsTransparent && newColor.IsTransparent)
                        {
                            Highlighter.RemoveHighlight(this, cell, HighlightProperty.Interior, default);
                        }
                    }

                    stop.ThrowIfCancellationRequested();
                }
            }

            // The table is swapped only after the loop, so the old colors stay available for
            // comparison while it runs.
            _colors = newColors;
        }

        public void StoreConditionalFormats()
        {
            // Area is set only by Show, so nothing is stored before a map has been shown.
            if (Area == null)
                return;
            var formats = Area.Worksheet.Cells.FormatConditions;
            foreach (var format in formats)
            {
                var storedFormat = new StoredFormat(format);
                // Only conditions whose interior color could be derived are kept.
                if (storedFormat.Stored)
                {
                    _conditionalFormats.Add(storedFormat);
                }
            }
        }

        public void RestoreConditionalFormats()
        {
            foreach (StoredFormat format in _conditionalFormats)
            {
                format.Dispose();
            }
        }

        private partial class StoredFormat : IDisposable
        {
            private readonly dynamic _formatCondition;

            /// <summary>
            /// Gets a value indicating wether the format styles has been stored
            /// </summary>
            public bool Stored { get; private set; }

            /// <summary>
            /// Any exception while reading or changing the condition is swallowed, leaving Stored
            /// false and the condition untouched by this holder.
            /// </summary>
            public StoredFormat(dynamic formatCondition)
            {
                try
                {
                    var interior = formatCondition.Interior as Excel.Interior;
                    if (interior != null)
                    {
                        ExcelColor color = default;
                        if (ExcelColor.TryToDerive(interior, out color))
                        {
                            _color = color;
                            _formatCondition = formatCondition;
                            // The derived color is saved in _color before the condition's interior
                            // color index is overwritten.
                            interior.ColorIndex = DBNull.Value;
                            Stored = true;
                        }
                    }
                }
                catch
                {
                    // intentionally left blank
                }
            }
        }
    }
}
