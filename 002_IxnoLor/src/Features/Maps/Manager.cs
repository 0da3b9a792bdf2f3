/*
 * Shows, hides and refreshes formula maps for the Excel selection, keeping every shown map in one
 * static set. ToggleMap turns the selected unprotected areas into a list of areas. If any shown
 * map intersects them, those maps are hidden. Otherwise each area is analysed into typed blocks
 * and drawn as a new Map. Show adds maps to the set and pushes an undo entry that hides them
 * again. OnSettingsChanged first drops maps whose range is gone, then re-analyses or recolours the
 * rest depending on which setting flags changed. Long work runs through LongAction with progress
 * reporting and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;
using IxnoLor.Features.Maps;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Maps
{
    static class Manager
    {
        /// <summary>
        /// Shared registry of maps on screen: Show adds to it, while Hide and DeleteInvalidMaps
        /// remove from it.
        /// </summary>
        private static readonly HashSet<Map> _store = [];
        public static int MapCount => _store.Count;

        private static Dictionary<CellType, ExcelColor> GetColors()
        {
            // Builds one colour per CellType value from MapColors on each call, so the current
            // settings are used.
            return EnumUtils.GetValues<CellType>().ToDictionary(ct => ct, ct => new ExcelColor(MapColors.GetColor(ct)));
        }

        private static void CreateAndShow(FastRangeStore areas, UndoStack? undoStack)
        {
            // Analyser advances progress by one per cell, so the maximum is the total cell count;
            // summing as long keeps large selections from overflowing int.
            var long_info = new LongActionInfo { Maximum = areas.Sum(fr => (long)fr.Area) };
            LongAction<LongActionInfo>.Run(long_info, 3000, ps =>
            {
                var types = new List<List<(FastRange, CellType)>>();
                foreach (var area in areas)
                {
                    ps.Report();
                    var t = Analyser.Analyse(area, MapColors.AnalyseUFs, MapColors.AnalyseDataValidation, ps);
                    // Areas that yield no blocks get no Map.
                    if (t.Count > 0)
                        types.Add(t);
                }

                if (types.Count > 0)
                {
                    var colors = GetColors();
                    Show(types.Select(a => new Map(a, colors, analysedUF: MapColors.AnalyseUFs)), undoStack, ps);
                }
                return true;
            });
        }

        private static bool Show(IEnumerable<Map> maps, UndoStack? undo, ActionProgress<LongActionInfo> ps)
        {
            var shown = new List<Map>();
            try
            {
                using (new ExcelState(StateFlags.Fast))
                {
                    ps.Info.Message = "Applying colors...";
                    ps.Info.Value = 0;
                    // From here progress counts blocks coloured instead of cells analysed.
                    ps.Info.Maximum = maps.Sum(m => m.BlockCount);
                    ps.Info.Stoppable = true;
                    ps.Report();
                    foreach (var map in maps)
                    {
                        try
                        {
                            map.Show(ps);
                        }
                        finally
                        {
                            // Runs in finally so a map interrupted part way through Show is still
                            // registered, and can be hidden or undone, as long as it has an Area.
                            if (map.Area != null)
                            {
                                _store.Add(map);
                                shown.Add(map);
                                if (!ps.Stop.IsCancellationRequested)
                                    map.StoreConditionalFormats();
                            }
                        }
                        // Stop ends the loop quietly and keeps the maps shown so far, while Cancel
                        // throws out of the method.
                        if (ps.Stop.IsCancellationRequested)
                            break;
                        ps.Cancel.ThrowIfCancellationRequested();
                    }
                }
            }
            finally
            {
                // Pushed in finally so that even after an exception or cancel, the maps already
                // shown can be undone together; the closure captures the shown list.
                if (undo != null && shown.Count > 0)
                    undo.Push(new SimpleUndoAction(() => Hide(shown)));
            }
            return true;
        }

        private static void Hide(IEnumerable<Map> maps)
        {
            var long_info = new LongActionInfo { Message = "Restoring original colors...", Maximum = maps.Sum(m => m.BlockCount) };
            LongAction<LongActionInfo>.Run(long_info, 3000, ps =>
            {
                using (new ExcelState(StateFlags.Fast))
                {
                    foreach (var map in maps)
                    {
                        // For each map, its stored conditional formats are put back, its colours
                        // are removed, and it leaves the registry.
                        map.RestoreConditionalFormats();
                        map.Hide(ps);
                        _store.Remove(map);
                    }
                    return true;
                }
            });
        }

        private static void DeleteInvalidMaps()
        {
            // Materialised with ToList because removing from the HashSet while enumerating it
            // would throw.
            var deleted = _store.Where(m => m.Area == null || !m.Area.IsValid()).ToList();
            foreach (var map in deleted)
            {
                map.RestoreConditionalFormats();
                _store.Remove(map);
                Highlighter.CleanUp(map);
            }
        }

        private static void ReAnalyse(IReadOnlyList<Map> maps)
        {
            // Uses the total cell count, matching the per-cell progress that Analyser reports.
            var info = new LongActionInfo { Maximum = maps.Sum(m => m.Area.Area), Message = "Reapplying maps...", Stoppable = true };
            LongAction<LongActionInfo>.Run(info, 3000, ps =>
            {
                using (new ExcelState(StateFlags.Fast))
                {
                    var types = new List<List<(FastRange, CellType)>>(maps.Count);
                    foreach (var map in maps)
                    {
                        types.Add(Analyser.Analyse(map.Area, MapColors.AnalyseUFs, MapColors.AnalyseDataValidation, ps));
                        ps.Stop.ThrowIfCancellationRequested();
                    }

                    ps.Info.Message = "Changing colors...";
                    ps.Info.Maximum = 0;
                    ps.Report();
                    var colors = GetColors();
                    for (int i = 0; i < maps.Count; i++)
                    {
                        // types[i] belongs to maps[i] because both lists are filled in the same
                        // order.
                        maps[i].ReplaceBlocks(types[i], colors, MapColors.AnalyseUFs, ps.Cancel);
                        ps.Stop.ThrowIfCancellationRequested();
                    }
                    return true;
                }
            });
        }

        private static void UpdateColors(IEnumerable<Map> maps)
        {
            var info = new LongActionInfo("Re-applying colors...");
            LongAction<LongActionInfo>.Run(info, 3000, ps =>
            {
                var colors = GetColors();
                foreach (var map in maps)
                {
                    map.UpdateColors(colors, ps.Stop);
                }
                return true;
            });
        }

        public static void OnSettingsChanged(MapColorChanges changes)
        {
            if (changes == MapColorChanges.None)
                return;

            // first delete invalid maps
            DeleteInvalidMaps();
            // A full re-analysis replaces blocks using the current colours, so the other flags
            // need no separate handling here.
            if (changes.HasFlag(MapColorChanges.AnalyseDataValidation))
            {
                ReAnalyse(_store.ToArray());
                return;
            }
            if (changes.HasFlag(MapColorChanges.AnalyseUFs))
            {
                // Starts as an alias of _store; if some maps are re-analysed, it becomes a new set
                // without them, so they are not recoloured a second time.
                var maps = _store;
                if (MapColors.AnalyseUFs)
                {
                    // re-analyse the maps not already having done it
                    var not_analysed = _store.Where(m => !m.AnalysedUFs).ToList();
                    if (not_analysed.Count > 0)
                    {
                        maps = maps.Except(not_analysed).ToHashSet();
                        ReAnalyse(not_analysed);
                    }
                }
                UpdateColors(maps);
                return;
            }

            if (changes.HasFlag(MapColorChanges.Colors))
                UpdateColors(_store);
        }

        public static void ToggleMap(UndoStack? undo)
        {
            // Gathers the selection on every selected sheet; a selection that is not a Range gives
            // no ranges.
            var ranges = FastRangeStore.RangeAcrossSelectedSheets(App.ExcelApp.Selection as Excel.Range);
            if (ranges.Count == 0)
                throw new MessageException("A cell or a range of cells must be selected.");

            // remove protected sheets from the range
            var areas = new FastRangeStore();
            foreach (var range in ranges)
            {
                // Protected sheets are skipped because their cells cannot be recoloured.
                if (!range.Worksheet.ProtectContents)
                {
                    var actual_size = ExcelSheet.GetSize(range.Worksheet);
                    // if the range is just e.g. row 1 or 2 rows then extend the range to the whole used range
                    var area = (range.Rectangle.Height == actual_size.Height || range.Rectangle.Width == actual_size.Width) ? ExcelSheet.SmartUsedRange(range.Worksheet, default) : range.SmartUsedRange(default);
                    areas.Add(area);
                }
            }
            if (areas.Count == 0)
                throw new MessageException("Cannot show/hide formula maps due to sheet protection.");

            // first remove all maps that intersect with the selection
            DeleteInvalidMaps();
            // Acts as a toggle: any map touching the selection is hidden, and a new map is created
            // only when none touch it and the licence check passes.
            var removed = _store.Where(m => areas.IntersectsWith(m.Area)).ToList();
            // hide all intersecting maps
            if (removed.Count > 0)
                Hide(removed);
            else if (!Licensing.Manager.LicenceOrNag(Licensing.NagOption.Regular))
                return;
            else
                // show a new map
                CreateAndShow(areas, undo);
        }
    }
}
