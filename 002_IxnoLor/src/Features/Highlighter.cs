/*
 * Keeps layered background colors for worksheet ranges, so several owners can highlight
 * overlapping cells and removing one brings back the color beneath. Each worksheet gets a Sheet
 * that maps rectangular blocks to a ColorLayers stack; the stack's bottom layer is the color the
 * cells had before any highlight, and each layer above is one owner's color, with the owner held
 * only weakly. A new highlight is first split against the existing blocks so each piece can be
 * colored as a unit, and brand-new pieces read their current Excel color first. All public entry
 * points share one static lock, and cleanup removes layers whose owner has been collected, re-keys
 * blocks whose Excel range has moved, and drops sheets that have no blocks or whose worksheet is
 * no longer valid.
 */
using Lormevia.Common;
using IxnoLor.PropStore;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;

using Color = IxnoLor.PropStore.RangeProp.Color;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace IxnoLor.Features
{
    static class Highlighter
    {
        #region local types

        /// <summary>
        /// Highlight state for one worksheet, stored in _sheets under its sheet id.
        /// </summary>
        private class Sheet
        {
            #region readonly fields

            /// <summary>
            /// Passed to each RangeSinglePropStore so new blocks can read their current background
            /// from this worksheet.
            /// </summary>
            private readonly ISheetContext SheetContext;
            #endregion

            #region non-readonly fields

            /// <summary>
            /// Maps each block's rectangle to its color stack; SplitToEnsureNonIntersection cuts
            /// blocks so that a new highlight lines up with the existing keys.
            /// </summary>
            private readonly Dictionary<Rectangle, ColorLayers> _blocks;
            /// <summary>
            /// Rectangles of blocks whose Excel range no longer sat at its recorded position.
            /// RemoveHighlight, MoveToTop and ChangeColor visit these blocks even when the given
            /// range does not intersect them, because the owner's origin rectangle may be out of
            /// date.
            /// </summary>
            private readonly HashSet<Rectangle> _movedBlocks;
            #endregion

            #region constructor

            /// <summary>
            /// The range is used only to get the worksheet and its id; the sheet starts with no
            /// blocks.
            /// </summary>
            public Sheet(FastRange anyRangeOnSheet)
            {
                Worksheet = anyRangeOnSheet.Worksheet;
                SheetContext = new SheetContext(Worksheet);
                Id = anyRangeOnSheet.SheetId;
                _blocks = new Dictionary<Rectangle, ColorLayers>();
                _movedBlocks = new HashSet<Rectangle>();
            }
            #endregion

            #region semi-static methods

            /// <summary>
            /// With no argument, it drops layers whose owner has been collected, removes emptied
            /// blocks, and moves blocks whose Excel range now lies elsewhere under their new
            /// rectangle. With an owner, it also strips that owner's layers, but it leaves block
            /// positions and IsClean unchanged.
            /// </summary>
            public void CleanUp(object invalidOwner = null)
            {
                // Removals are collected and applied after the loop, because a Dictionary cannot
                // be changed while it is being enumerated.
                List<Rectangle> deadRectangles = new List<Rectangle>();
                List<ColorLayers> movedLayers = null;
                foreach (ColorLayers layers in _blocks.Values)
                {
                    layers.CleanUp(invalidOwner);
                    if (layers.IsEmpty)
                    {
                        deadRectangles.Add(layers.Place.Rectangle);
                        continue;
                    }
                    if (invalidOwner == null)
                    {
                        // Reads where the Excel range is now; an empty rectangle means the range
                        // is gone, so the block is dropped and gets no replacement.
                        Rectangle actualPosition = ExcelRange.GetRectangle(layers.Place.ExcelRange);
                        if (actualPosition != layers.Place.Rectangle)
                        {
                            deadRectangles.Add(layers.Place.Rectangle);
                            if (!actualPosition.IsEmpty)
                            {
                                movedLayers ??= new List<ColorLayers>();
                                FastRange fr = new FastRange(layers.Place.ExcelRange);
                                // The clone shares the layer entries but gets a FastRange built
                                // from the live Excel range, so it takes the range's new position.
                                movedLayers.Add(layers.Clone(fr));
                            }
                        }
                    }
                }
                foreach (Rectangle r in deadRectangles)
                {
                    _blocks.Remove(r);
                    _movedBlocks.Remove(r);
                }
                if (movedLayers != null)
                {
                    foreach (ColorLayers cl in movedLayers)
                    {
                        // If another block already occupies the new rectangle, the moved copy is
                        // discarded and the existing block is kept.
                        if (!_blocks.ContainsKey(cl.Place.Rectangle))
                        {
                            _blocks.Add(cl.Place.Rectangle, cl);
                            _movedBlocks.Add(cl.Place.Rectangle);
                        }
                    }
                }
                if (invalidOwner == null)
                {
                    // Only a full pass marks the sheet clean; GetOrMakeCleanSheet then skips
                    // cleanup until Highlighter.IsClean is set again.
                    IsClean = true;
                }
            }

            /// <summary>
            /// Stores the caller's range as the layer origin, so later RemoveHighlight, MoveToTop
            /// and ChangeColor calls must pass an equal FastRange to match that layer.
            /// </summary>
            public void AddHighlight(FastRange range, object owner, in ExcelColor color, CancellationToken ct)
            {
                Range rng = range.ExcelRange;
                // A missing Excel range or an empty rectangle leaves nothing on the sheet to
                // color, so the call does nothing.
                Rectangle target = rng == null ? Rectangle.Empty : ExcelRange.GetRectangle(rng);
                if (target.IsEmpty)
                {
                    return;
                }
                // If the range has moved since its FastRange was made, work continues on a
                // FastRange built from its current position, and every block it touches is
                // recorded in _movedBlocks.
                bool isMoved = target != range.Rectangle;
                FastRange target2 = isMoved ? new FastRange(range.ExcelRange) : range;

                // When the split loop ends, each piece either equals an existing block key or
                // intersects no block.
                List<FastRange> splitted = SplitToEnsureNonIntersection(target2, ct);

                foreach (FastRange fr in splitted)
                {
                    if (_blocks.ContainsKey(fr.Rectangle))
                    {
                        _blocks[fr.Rectangle].AddAndApply(owner, range, in color);
                        if (isMoved)
                        {
                            // Registers the key of the block that was matched.
                            _movedBlocks.Add(fr.Rectangle);
                        }
                        continue;
                    }
                    // A new piece has its current background read first. Each stored property
                    // carries the range it derives from and its color, and each one becomes its
                    // own block with that color as the base layer.
                    RangeSinglePropStore propStore = new RangeSinglePropStore(SheetContext, new Color());
                    // If reading fails, the method returns; pieces already handled keep the new
                    // layer, and the remaining pieces get none.
                    if (!propStore.TryToStore(fr, ct))
                    {
                        return;
                    }
                    foreach (IProperty<FastRange> fr2 in propStore)
                    {
                        FastRange orig = fr2.DerivedFrom;
                        ColorLayers cl;
                        ExcelColor bc = (fr2 as Color).ExcelColor;
                        cl = new ColorLayers(orig, in bc);
                        cl.AddAndApply(owner, range, in color);
                        _blocks.Add(cl.Place.Rectangle, cl);
                        if (isMoved)
                        {
                            _movedBlocks.Add(cl.Place.Rectangle);
                        }
                    }
                }
            }
            /// <summary>
            /// Removes the owner's layer from every block that the range intersects or that is
            /// marked as moved, then drops blocks left with only their base color.
            /// </summary>
            public void RemoveHighlight(object owner, FastRange range)
            {
                List<Rectangle> emptyLayers = new List<Rectangle>();
                foreach (ColorLayers layers in _blocks.Values)
                {
                    if (range.IntersectsWith(layers.Place) || _movedBlocks.Contains(layers.Place.Rectangle))
                    {
                        layers.Remove(owner, range);
                        if (layers.IsEmpty)
                        {
                            emptyLayers.Add(layers.Place.Rectangle);
                        }
                    }
                }
                foreach (Rectangle r in emptyLayers)
                {
                    _blocks.Remove(r);
                    _movedBlocks.Remove(r);
                }
            }
            /// <summary>
            /// Candidate blocks are chosen the same way as in RemoveHighlight.
            /// </summary>
            public void MoveToTop(object owner, FastRange range)
            {
                foreach (ColorLayers layers in _blocks.Values)
                {
                    if (range.IntersectsWith(layers.Place) || _movedBlocks.Contains(layers.Place.Rectangle))
                    {
                        layers.MoveToTop(owner, range);
                    }
                }
            }

            /// <summary>
            /// Replaces the color of the owner's layer in each intersecting or moved block; Excel
            /// is repainted only where that layer ends up visible.
            /// </summary>
            public void ChangeColor(object owner, FastRange range, in ExcelColor newColor)
            {
                foreach (ColorLayers layers in _blocks.Values)
                {
                    if (range.IntersectsWith(layers.Place) || _movedBlocks.Contains(layers.Place.Rectangle))
                    {
                        layers.ChangeColor(owner, range, in newColor);
                    }
                }
            }


            #endregion

            #region static methods

            //Return list of rectangles that can be replaced by newRectangle
            //This rectangle can still intersect with the others from this list
            //All found intersected blocks should be split to ensure no intersections
            private List<FastRange> SplitToEnsureNonIntersection(FastRange newRange, CancellationToken ct)
            {
                // Candidates start as the new range alone. Each pass walks them backwards, so
                // RemoveAt and the parts appended at the end do not disturb indices still to be
                // visited; appended parts are handled in the next pass. A candidate that is
                // already a key is accepted. One that intersects a block is replaced by its parts
                // outside that block, and the block itself may be split. Passes repeat until one
                // makes no change.
                List<FastRange> oldRanges = new List<FastRange>() { newRange };
                bool isSplit;
                do
                {
                    isSplit = true;
                    for (int i = oldRanges.Count - 1; i >= 0; i--)
                    {
                        FastRange range = oldRanges[i];
                        if (_blocks.ContainsKey(range.Rectangle))
                        {
                            continue;
                        }
                        // FirstOrDefault returns the default Rectangle, whose IsEmpty is true,
                        // when no block intersects, so the candidate is accepted as it is.
                        Rectangle fixedRectangle = _blocks.Keys.FirstOrDefault(fr => fr.IntersectsWith(range.Rectangle));
                        if (!fixedRectangle.IsEmpty)
                        {
                            IReadOnlyList<Rectangle> splinters = RectangleSplit.GetNonOverlappingParts(fixedRectangle, range.Rectangle);
                            // A single piece means the block is not split, but the candidate is
                            // still cut down to its parts outside the block.
                            if (splinters.Count > 1)
                            {
                                ColorLayers cl = _blocks[fixedRectangle];
                                _blocks.Remove(fixedRectangle);
                                bool moved = _movedBlocks.Remove(fixedRectangle);
                                foreach (Rectangle rect in splinters)
                                {
                                    FastRange fr;
                                    // Every piece gets a clone of the block's layers with the same
                                    // entries, so each keeps the stacked colors it had; the moved
                                    // mark carries over to each piece.
                                    fr = (rect == range.Rectangle) ? range : new FastRange(rect, range);
                                    fr.LinkToExcel();
                                    _blocks.Add(rect, cl.Clone(fr));
                                    if (moved)
                                    {
                                        _movedBlocks.Add(rect);
                                    }
                                }
                            }
                            oldRanges.RemoveAt(i);
                            oldRanges.AddRange(range.GetNonOverlappingParts(fixedRectangle));
                            isSplit = false;
                            // Cancellation throws OperationCanceledException after a split, and
                            // any blocks already split stay that way.
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                } while (!isSplit);
                return oldRanges;
            }

            #endregion

            #region properties

            public int Id { get; }
            public Worksheet Worksheet { get; }
            public int BlockCount { get => _blocks.Count; }
            /// <summary>
            /// Cleared by Highlighter.IsClean, so the next highlight on this sheet runs a full
            /// CleanUp first.
            /// </summary>
            public bool IsClean { get; set; }

            #endregion
        }

        /// <summary>
        /// Color stack for one block. Index 0 is the base holding the cells' color from before any
        /// highlight, and each later entry is an owner's color for an origin range. The visible
        /// color is the highest non-transparent entry, or the base if there is none.
        /// </summary>
        private class ColorLayers
        {
            #region local types

            private class TaggedColoredRange
            {
                #region instance fields

                /// <summary>
                /// Holds the owner weakly so a highlight does not keep it alive; once the owner is
                /// collected, Tag returns null and CleanUp treats the layer as dead.
                /// </summary>
                private System.WeakReference _wr;
                private ColoredRange _coloredRange;
                #endregion

                /// <summary>
                /// A null tag creates no weak reference, so Tag stays null; this is how base layers
                /// are made.
                /// </summary>
                public TaggedColoredRange(FastRange range, in ExcelColor color, object tag)
                {
                    _coloredRange = new ColoredRange(range, color);
                    if (tag != null)
                    {
                        _wr = new System.WeakReference(tag);
                    }
                }

                public void ClearTag()
                {
                    _wr = null;
                }

                #region properties

                public object Tag => _wr?.Target;

                public FastRange Range => _coloredRange.Range;

                public ExcelColor Color => _coloredRange.Color;

                #endregion

            }
            #endregion

            #region readonly fields

            /// <summary>
            /// Always holds at least the base layer at index 0, because the removal loops stop at
            /// index 1 and CleanUp keeps the entry it turns into the new base.
            /// </summary>
            private readonly List<TaggedColoredRange> _layers;
            #endregion

            #region constructors

            public ColorLayers(FastRange place, in ExcelColor originalColor)
            {
                _layers = new List<TaggedColoredRange>() { new TaggedColoredRange(null, in originalColor, null) };
                Place = place;
            }

            private ColorLayers(List<TaggedColoredRange> layers, FastRange place)
            {
                _layers = layers;
                Place = place;
            }

            /// <summary>
            /// The new list holds the same layer objects, so the clone starts with the same stack
            /// and owners under the new place.
            /// </summary>
            public ColorLayers Clone(FastRange newPlace)
            {
                return new ColorLayers(new List<TaggedColoredRange>(_layers), newPlace);
            }

            #endregion

            #region auxiliary methods

            /// <summary>
            /// A transparent color, or one equal to the current visible color, is stacked without
            /// touching Excel. Any other color is stacked only if painting Place succeeds. Example:
            /// with red on top, adding red stacks a layer and does not repaint.
            /// </summary>
            public void AddAndApply(object owner, FastRange origin, in ExcelColor color)
            {
                if (owner == null)
                {
                    throw new System.ArgumentNullException(nameof(owner));
                }
                // Dead layers are collapsed first, so TopColor compares against what live owners
                // show.
                CleanUp();
                if (!color.IsTransparent && !color.Equals(TopColor()) && !color.TryToApply(Place.ExcelRange))
                {
                    return;
                }
                _layers.Add(new TaggedColoredRange(origin, in color, owner));
            }
            /// <summary>
            /// Removes the topmost layer that matches both owner and origin. Place is repainted
            /// only if the visible color changes, so removing a transparent layer or one hidden
            /// under another leaves Excel untouched.
            /// </summary>
            public void Remove(object owner, FastRange origin)
            {
                if (owner == null)
                {
                    throw new System.ArgumentNullException(nameof(owner));
                }
                CleanUp();
                ExcelColor actualExcelColor = TopColor();
                for (int i = _layers.Count - 1; i > 0; i--)
                {
                    if (_layers[i].Tag == owner && _layers[i].Range.Equals(origin))
                    {
                        ExcelColor removedColor = _layers[i].Color;
                        _layers.RemoveAt(i);
                        if (removedColor.IsTransparent)
                        {
                            break;
                        }
                        ExcelColor newExcelColor = TopColor();
                        if (newExcelColor.Equals(actualExcelColor))
                        {
                            break;
                        }
                        newExcelColor.TryToApply(Place.ExcelRange);
                        break;
                    }
                }
            }

            /// <summary>
            /// Finds the highest layer whose tag equals invalidOwner or is null, turns it into the
            /// new base, and discards everything below it, live layers included. With no argument,
            /// both tests pick only collected owners. Example: [red base, A blue, dead green, C
            /// yellow] becomes [green base, C yellow]. A transparent dead layer takes the first
            /// non-transparent color beneath it instead.
            /// </summary>
            public void CleanUp(object invalidOwner = null)
            {
                for (int i = _layers.Count - 1; i > 0; i--)
                {
                    if (_layers[i].Tag == invalidOwner || _layers[i].Tag == null)
                    {
                        ExcelColor bottomColor = _layers[i].Color;
                        if (bottomColor.IsTransparent)
                        {
                            bottomColor = FirstNonTransparentBelow(i);
                        }
                        _layers[i] = new TaggedColoredRange(null, in bottomColor, null);
                        _layers.RemoveRange(0, i);
                        break;
                    }
                }
            }
            /// <summary>
            /// With fewer than three layers there is at most one owner layer, so nothing can be
            /// reordered. The matching layer moves to the end, and Excel is repainted only if its
            /// color is non-transparent and differs from what was visible.
            /// </summary>
            public void MoveToTop(object owner, FastRange origin)
            {
                if (owner == null)
                {
                    throw new System.ArgumentNullException(nameof(owner));
                }
                CleanUp();
                if (_layers.Count < 3)
                {
                    return;
                }
                ExcelColor actualColor = TopColor();
                for (int i = _layers.Count - 1; i > 0; i--)
                {
                    if (_layers[i].Tag == owner && _layers[i].Range.Equals(origin))
                    {
                        _layers.Add(_layers[i]);
                        _layers.RemoveAt(i);
                        ExcelColor newColor = _layers[_layers.Count - 1].Color;
                        if (newColor.IsTransparent)
                        {
                            break;
                        }
                        if (!newColor.Equals(actualColor))
                        {
                            newColor.TryToApply(Place.ExcelRange);
                        }
                        break;
                    }
                }
            }
            /// <summary>
            /// True when every layer above index i is transparent, so nothing above i decides the
            /// visible color.
            /// </summary>
            private bool AllAboveAreTransparent(int i)
            {
                for (int j = i + 1; j < _layers.Count; j++)
                {
                    if (!_layers[j].Color.IsTransparent)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Scans from i - 1 down to index 1 and falls back to the base color, which is returned
            /// even if it is transparent.
            /// </summary>
            private ExcelColor FirstNonTransparentBelow(int i)
            {
                for (int j = i - 1; j > 0; j--)
                {
                    if (!_layers[j].Color.IsTransparent)
                    {
                        return _layers[j].Color;
                    }
                }
                return _layers[0].Color;
            }

            /// <summary>
            /// Passing Count makes the scan start at the top layer: this is the color Excel should
            /// show now.
            /// </summary>
            private ExcelColor TopColor()
            {
                return FirstNonTransparentBelow(_layers.Count);
            }

            /// <summary>
            /// Replaces every layer matching owner and origin with newColor. A match that has a
            /// non-transparent layer above it changes nothing visible and ends the call. Otherwise
            /// Place is painted with newColor, or, if newColor is transparent, with the first
            /// non-transparent color beneath.
            /// </summary>
            public void ChangeColor(object owner, FastRange origin, in ExcelColor newColor)
            {
                if (owner == null)
                {
                    throw new System.ArgumentNullException(nameof(owner));
                }
                CleanUp();
                for (int i = _layers.Count - 1; i > 0; i--)
                {
                    if (_layers[i].Tag == owner && _layers[i].Range.Equals(origin))
                    {
                        _layers[i] = new TaggedColoredRange(origin, in newColor, owner);
                        if (!AllAboveAreTransparent(i))
                        {
                            //if color is changed above the actual
                            return;
                        }
                        //if color is changed below the actual or it is the actual one
                        if (newColor.IsTransparent)
                        {
                            FirstNonTransparentBelow(i).TryToApply(Place.ExcelRange);
                        }
                        else
                        {
                            newColor.TryToApply(Place.ExcelRange);
                        }
                    }
                }
            }

            #endregion

            #region properties

            public FastRange Place { get; }

            /// <summary>
            /// Only the base is left, so the block carries no highlight.
            /// </summary>
            public bool IsEmpty => _layers.Count == 1;

            #endregion

        }
        #endregion

        #region static fields
        /// <summary>
        /// Used only by CleanUp to record the exceptions it catches.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-sheet state keyed by FastRange.SheetId; it is read and changed only under _lock.
        /// </summary>
        private static Dictionary<int, Sheet> _sheets = new Dictionary<int, Sheet>();

        #endregion

        #region static methods

        /// <summary>
        /// Replaces the entry when there is none, or when a dirty entry's worksheet is no longer
        /// valid. A dirty sheet gets a full CleanUp unless it holds 20000 or more blocks; in that
        /// case it is returned as it is and stays dirty.
        /// </summary>
        private static Sheet GetOrMakeCleanSheet(FastRange range)
        {
            Sheet sheet;
            if (!_sheets.TryGetValue(range.SheetId, out sheet) || (!sheet.IsClean && !ExcelSheet.IsValid(sheet.Worksheet)))
            {
                sheet = new Sheet(range) { IsClean = true };
                _sheets[range.SheetId] = sheet;
                return sheet;
            }
            if (sheet.IsClean || sheet.BlockCount >= 20000)
            {
                return sheet;
            }
            sheet.CleanUp();
            return sheet;
        }


        /// <summary>
        /// Any assignment, true or false, marks every sheet dirty, so each one is cleaned the next
        /// time it is highlighted.
        /// </summary>
        public static bool IsClean
        {
            set
            {
                lock (_lock)
                {
                    foreach (Sheet sheet in _sheets.Values)
                    {
                        sheet.IsClean = false;
                    }
                }
            }
        }


        /// <summary>
        /// A sheet left without blocks, for example when the range is gone, is removed again at
        /// once.
        /// </summary>
        public static void Highlight(object owner, FastRange range, in ExcelColor color, CancellationToken ct)
        {
            lock (_lock)
            {
                Sheet sheet = GetOrMakeCleanSheet(range);
                sheet.AddHighlight(range, owner, in color, ct);
                if (sheet.BlockCount == 0)
                {
                    _sheets.Remove(sheet.Id);
                }
            }
        }
        public static void MoveToTop(object owner, FastRange range)
        {
            lock (_lock)
            {
                // The lookup runs inside the lock, so the sheet found cannot be removed
                // before it is used.
                if (!_sheets.TryGetValue(range.SheetId, out Sheet sheet))
                {
                    return;
                }
                sheet.MoveToTop(owner, range);
            }
        }


        public static void ChangeColor(object owner, FastRange range, in ExcelColor newColor)
        {
            lock (_lock)
            {
                if (!_sheets.TryGetValue(range.SheetId, out Sheet sheet))
                {
                    return;
                }
                sheet.ChangeColor(owner, range, in newColor);
            }
        }



        public static void RemoveHighlight(object owner, FastRange range)
        {
            lock (_lock)
            {
                if (!_sheets.TryGetValue(range.SheetId, out Sheet sheet))
                {
                    return;
                }
                sheet.RemoveHighlight(owner, range);
                if (sheet.BlockCount == 0)
                {
                    _sheets.Remove(sheet.Id);
                }
            }
        }

        #endregion

        #region local field
        /// <summary>
        /// Guards _sheets and all Sheet and ColorLayers state; every public member takes it, so
        /// calls from other threads, including cleanup, run one at a time.
        /// </summary>
        private static readonly object _lock = new object();
        #endregion

        #region auxiliary methods
        //Cleaning up ranges tagged with invalid owners (or none) from layers
        //This routine is called from GC
        public static void CleanUp(object invalidOwner = null)
        {
            // Drops sheets whose worksheet is no longer valid and sheets emptied by cleanup. Any
            // exception is logged and not passed on, and a failure while logging is also
            // swallowed.
            lock (_lock)
            {
                try
                {
                    List<int> deadSheets = new List<int>();
                    foreach (Sheet sheet in _sheets.Values)
                    {
                        if (!ExcelSheet.IsValid(sheet.Worksheet))
                        {
                            deadSheets.Add(sheet.Id);
                            continue;
                        }
                        sheet.CleanUp(invalidOwner);
                        if (sheet.BlockCount == 0)
                        {
                            deadSheets.Add(sheet.Id);
                        }
                    }
                    foreach (int i in deadSheets)
                    {
                        _sheets.Remove(i);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        log.Fatal("Exception in Highlighter.CleanUp callable by GC", e);
                    }
                    catch { }
                }
            }
        }
        #endregion
    }
}
