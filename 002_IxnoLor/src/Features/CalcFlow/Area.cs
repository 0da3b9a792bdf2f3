/*
 * Area turns a sheet range into coloured blocks. Callers first record per-cell flags with
 * MarkPoint, then fix the bounding rectangle with FixUsedArea, then call BuildBlocks once.
 * BuildBlocks scans that rectangle for each view mode and merges neighbouring cells of matching
 * type, and matching R1C1 formula for formula cells, into Blocks. It then releases the sparse grid
 * and the reader. The highlight methods use Highlighter to apply, recolour, reorder or remove
 * interior and font colours on those blocks. They track highlighted blocks in a set and call
 * Manager.HighlightStateChanged when that set fills or empties.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Threading;


namespace IxnoLor.Features.CalcFlow
{
    internal partial class Area
    {
        public string Id { get; }
        public bool InFocus(Rectangle r) => _isInFocus(r);

        /// <summary>
        /// The focus test is supplied by whoever creates the area; InFocus only forwards the
        /// rectangle to it.
        /// </summary>
        private readonly Func<Rectangle, bool> _isInFocus;
        /// <summary>
        /// Set to null at the end of BuildBlocks, so MarkPoint and FixUsedArea must run before it
        /// or they throw a NullReferenceException.
        /// </summary>
        private SparseMatrix? _grid;

        public Area(Model model, string id, FastRange range, Func<Rectangle, bool> isInFocus)
        {
            Range = range;
            SheetContext = new SheetContext(range);
            Id = id;
            _isInFocus = isInFocus;
            // Formulas are read in R1C1 form so BuildBlocks can compare them between cells.
            Reader = new BlockReader(range, CellContentOptions.FormulasR1C1 | CellContentOptions.Values);
            this.Model = model;
            _grid = new(range.Rectangle);
            _highlighted = new();
        }

        public BlockReader? Reader { get; private set; }
        public Model Model { get; }
        public Rectangle UsedArea { get; private set; }

        /// <summary>
        /// BuildBlocks scans only this snapshot, so any MarkPoint after this call is outside the
        /// scan.
        /// </summary>
        public void FixUsedArea() => UsedArea = _grid!.UsedArea;
        public void MarkPoint(Point p, CellFlags flag) => _grid!.AddFlag(p, (int)flag);

        /// <summary>
        /// Holds nothing until BuildBlocks has run; the null-forgiving operator does not guard
        /// against that.
        /// </summary>
        public IReadOnlyDictionary<ViewMode, List<Block>> Blocks => _blocks!;

        private HashSet<Block> _highlighted;
        public bool IsHighlighted(Block block) => _highlighted.Contains(block);

        public int HighlightCount => _highlighted.Count;

        [MemberNotNull(nameof(_blocks))]
        public void BuildBlocks(ActionProgress<ProgressInfo> pp)
        {
            // Both fields are nulled after a successful build, which is why a second call lands
            // here.
            if (_grid == null || Reader == null)
            {
                throw new UnexpectedException("Blocks have been already built.");
            }

            _blocks = new();
            var prevP1 = Point.Empty;
            string? f1 = null;

            var oldValue = pp.Info.Value;

            // The pass count divides the row progress, so each scan adds a share of the progress
            // range.
            var passes = EnumUtils.GetValues<ViewMode>().Count();
            if (this.Model.Scope.FocusArea < this.Model.Scope.ScopeArea) passes--;
            foreach (var mode in EnumUtils.GetValues<ViewMode>())
            {
                // InflowsOutflows gets no list at all unless FocusArea is smaller than ScopeArea.
                if (mode == ViewMode.InflowsOutflows && this.Model.Scope.FocusArea >= this.Model.Scope.ScopeArea) continue;

                var blocks = new List<Block>();
                _blocks[mode] = blocks;

                // Casting -1 sets every bit, so InputsOutputs scans once over all flags.
                // InflowsOutflows scans twice, first Inflows and then Outflows, into the same
                // list, so one cell can appear in two blocks there.
                var masks = (mode == ViewMode.InputsOutputs) ? new[] { (CellFlags)(-1) } : new[] { CellFlags.Inflows, CellFlags.Outflows };

                foreach (var mask in masks)
                {
                    // The first callback answers true for a cell with any masked bit, false for an
                    // unflagged cell in the left column of UsedArea, and null otherwise.
                    AreaScanner.Process(UsedArea, p =>
                    {
                        if ((_grid[p] & (int)mask) != 0) return true;
                        if (p.X == UsedArea.X) return false;
                        return null;
                    },
                    (p1, p2) =>
                    {
                        var cellFlags1 = (CellFlags)(_grid[p1] & (int)mask);
                        var cellFlags2 = (CellFlags)(_grid[p2] & (int)mask);

                        // Two cells match if their masked flags are equal or if they map to the
                        // same CellType for this mode.
                        bool bothSame = (cellFlags1 == cellFlags2) || cellFlags1.AsCellType(mode) == cellFlags2.AsCellType(mode);
                        if (bothSame)
                        {
                            // even if styles are the same, they may be of different type,
                            // that is one a formula scalar, the other a formula array
                            if (cellFlags1.HasFlag(CellFlags.Formula) && cellFlags2.HasFlag(CellFlags.Formula))
                            {
                                if (p1 != prevP1)
                                {
                                    prevP1 = p1;
                                    // This can be fairly expensive, so it is only re-read when p1 changes.
                                    f1 = Reader.GetCell(p1).FormulaR1C1;
                                }
                                // In R1C1 notation, a filled-down formula has the same text in
                                // every row, so such a column merges into one block while
                                // different formulas stay apart.
                                return f1 == Reader.GetCell(p2).FormulaR1C1;
                            }
                        }
                        return bothSame;
                    },
                        r =>
                        {
                            // The block keeps the full flags of its top-left cell, but its
                            // CellType comes only from the masked bits.
                            var cf = (CellFlags)_grid[r.Location];
                            blocks.Add(new(new FastRange(r, Range), cf, (cf & mask).AsCellType(mode)));
                        },
                        rowsProcessed =>
                        {
                            // With oldValue 100, UsedArea width 10 and 2 passes, row 32 reports
                            // 100 + 32*10/2 = 260.
                            if (rowsProcessed % 16 == 0)
                            {
                                pp.Info.Value = oldValue + rowsProcessed * UsedArea.Width / passes;
                                pp.Report();
                            }
                            // Returning true stops the scan, and the exception after the loops
                            // reports it, leaving the grid and reader in place.
                            return pp.Stop.IsCancellationRequested;
                        });
                }
            }
            pp.Stop.ThrowIfCancellationRequested();
            // Discard resource taxing structures of the area.
            _grid = null;
            Reader = null;
        }

        /// <summary>
        /// Both areas must share the HighlightOwner, this area must have no highlights and its
        /// blocks must be built.
        /// </summary>
        public void TransferHighlights(Area source)
        {
            if (source.Model.HighlightOwner != this.Model.HighlightOwner)
            {
                throw new UnexpectedException("Owner is not the same.");
            }

            if (_highlighted.Count > 0)
            {
                throw new UnexpectedException("Area already contains highlighted blocks.");
            }

            if (_blocks == null)
            {
                throw new UnexpectedException("Blocks haven't been built yet.");
            }

            if (source.HighlightCount > 0)
            {
                // Only blocks that the source's set finds highlighted are kept, so a block that no
                // longer exists here loses its colour in the source below.
                _highlighted = _blocks.SelectMany(b => b.Value).Where(source.IsHighlighted).ToHashSet();
                var toRemove = source._highlighted.Except(_highlighted).ToList();
                foreach (var b in toRemove)
                {
                    source.RemoveBlockHighlight(b);
                }

                // If no block carried over, listeners learn that nothing is highlighted any more.
                if (HighlightCount == 0)
                {
                    Manager.HighlightStateChanged(false);
                }
            }
        }

        /// <summary>
        /// Returns false for a block with no range or when the interior colour fails to apply, and
        /// true when the block is already highlighted.
        /// </summary>
        public bool HighlightBlock(Block block, CancellationToken ct)
        {
            if (block.Range == null) return false;

            if (!IsHighlighted(block))
            {
                var hlOwner = this.Model.HighlightOwner[(int)block.CellType]!;


                var interiorColor = new ExcelColor(FlowColors.GetColor(block.CellType, HighlightProperty.Interior), false, true);

                // A transparent interior skips painting but the block is still counted as
                // highlighted.
                if (!interiorColor.IsTransparent && !Highlighter.Highlight(hlOwner, block.Range, HighlightProperty.Interior, in interiorColor,
                    ct, 
                    true,
                    false,
                    false).HasFlag(Highlighter.Result.Applied))
                {
                    return false;
                }
                _highlighted.Add(block);

                // A count of one means the set has just gone from empty to non-empty.
                if (HighlightCount == 1)
                {
                    Manager.HighlightStateChanged(true);
                }

                var fontColor = new ExcelColor(FlowColors.GetColor(block.CellType, HighlightProperty.Font), false, true);
                if (!fontColor.IsTransparent)
                {
                    // The font result is not checked, so a failed font colour still leaves the
                    // block highlighted.
                    Highlighter.Highlight(hlOwner, block.Range, HighlightProperty.Font, in fontColor, ct, true, false, false);
                }
            }

            return true;
        }

        /// <summary>
        /// Only blocks of the given type change, and cancellation is checked after each block. When
        /// both colours are transparent nothing is done.
        /// </summary>
        public void UpdateColor(CellType cellType, HighlightProperty property, ExcelColor oldColor, ExcelColor newColor, CancellationToken stop)
        {
            foreach (var b in _highlighted)
            {
                if (b.CellType == cellType)
                {
                    var hlOwner = this.Model.HighlightOwner[(int)cellType]!;
                    if (!oldColor.IsTransparent && !newColor.IsTransparent)
                    {
                        Highlighter.ChangeColor(hlOwner, b.Range!, property, in newColor, stop, true);
                    }
                    else if (oldColor.IsTransparent && !newColor.IsTransparent)
                    {
                        Highlighter.Highlight(hlOwner, b.Range!, property, in newColor, stop, true, false, false);
                    }
                    else if (!oldColor.IsTransparent && newColor.IsTransparent)
                    {
                        Highlighter.RemoveHighlight(hlOwner, b.Range!, property, stop, true, false);
                    }
                }
                stop.ThrowIfCancellationRequested();
            }
        }

        public void RemoveBlockHighlight(Block block)
        {
            if (IsHighlighted(block))
            {
                var hlOwner = this.Model.HighlightOwner[(int)block.CellType]!;

                // The default token means this removal cannot be cancelled.
                Highlighter.RemoveHighlight(hlOwner, block.Range!, HighlightProperty.Interior, default, true, false);
                Highlighter.RemoveHighlight(hlOwner, block.Range!, HighlightProperty.Font, default, true, false);
                _highlighted.Remove(block);
                if (HighlightCount == 0)
                {
                    Manager.HighlightStateChanged(false);
                }
            }
        }

        public void RemoveAllHighlights(CancellationToken ct, bool forget = false)
        {
            if (_highlighted.Count > 0)
            {
                foreach (var b in _highlighted)
                {
                    var hlOwner = this.Model.HighlightOwner[(int)b.CellType]!;

                    // The forget flag is handed on to Highlighter for both the interior and the
                    // font colour.
                    Highlighter.RemoveHighlight(hlOwner, b.Range!, HighlightProperty.Interior, ct, true, forget);
                    Highlighter.RemoveHighlight(hlOwner, b.Range!, HighlightProperty.Font, ct, true, forget);
                    ct.ThrowIfCancellationRequested();
                }
                _highlighted.Clear();

                // Reached only when at least one block was highlighted, so listeners are not told
                // twice.
                Manager.HighlightStateChanged(false);
            }
        }

        /// <summary>
        /// Only blocks whose type belongs to the given mode are moved, for both the interior and
        /// the font layers.
        /// </summary>
        public void MoveHighlightToTop(ViewMode mode)
        {
            foreach (var b in _highlighted)
            {
                if (b.CellType.AsViewMode() == mode)
                {
                    var hlOwner = this.Model.HighlightOwner[(int)b.CellType]!;

                    Highlighter.MoveToTop(hlOwner, b.Range!, HighlightProperty.Interior, default, true);
                    Highlighter.MoveToTop(hlOwner, b.Range!, HighlightProperty.Font, default, true);
                }
            }
        }
    }

    internal static class CellTypeHelpers
    {
        /// <summary>
        /// The first matching test wins, so a cell that fits both Calculations and Outputs becomes
        /// Calculations. Flags matching none of the tests give Empty.
        /// </summary>
        public static CellType AsCellType(this CellFlags flags, ViewMode mode)
        {
            switch (mode)
            {
                case ViewMode.InputsOutputs:
                    if ((flags & CellFlags.Calculations) == CellFlags.Calculations) return CellType.Calculations;
                    if ((flags & CellFlags.Outputs) == CellFlags.Outputs) return CellType.Outputs;
                    if ((flags & CellFlags.ReferredToInScope) != 0) return CellType.Inputs;
                    if ((flags & CellFlags.Formula) != 0) return CellType.OrphanFormulas;
                    break;
                case ViewMode.InflowsOutflows:

                    // Outside outflows are reported as precedents and outside inflows as
                    // dependents.
                    if ((flags & CellFlags.OutsideOutflows) == CellFlags.OutsideOutflows) return CellType.OutsidePrecedents;
                    if ((flags & CellFlags.InsideInflows) == CellFlags.InsideInflows) return CellType.InsideInflows;
                    if ((flags & CellFlags.InsideOutflows) == CellFlags.InsideOutflows) return CellType.InsideOutflows;
                    if ((flags & CellFlags.OutsideInflows) == CellFlags.OutsideInflows) return CellType.OutsideDependents;
                    break;

            }
            return CellType.Empty; 
        }

        /// <summary>
        /// Any type not listed, Empty included, falls back to InputsOutputs.
        /// </summary>
        public static ViewMode AsViewMode(this CellType cellType)
        {
            switch (cellType)
            {
                case CellType.None:
                case CellType.Calculations:
                case CellType.CalcsSerialized:
                case CellType.CalcsPivotized:
                case CellType.CalcsArrayized:
                case CellType.Interstitials:
                case CellType.Outputs:
                case CellType.Inputs:
                case CellType.OrphanFormulas:
                    return ViewMode.InputsOutputs;
                case CellType.InsideInflows:
                case CellType.InsideOutflows:
                case CellType.OutsidePrecedents:
                case CellType.OutsideDependents:
                    return ViewMode.InflowsOutflows;
            }
            return ViewMode.InputsOutputs;
        }

    }

}
