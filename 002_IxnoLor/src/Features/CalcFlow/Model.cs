/*
 * Finds how the cells of a chosen scope of Excel worksheets reference a focus region through their
 * formulas, then presents the result as a tree and manages the cell highlights. Each constructor
 * runs BuildAreas under a progress action. BuildAreas gathers focus and scope ranges, creates one
 * Area per source range, parses every formula, and lets NavigateFormula flag the cells each
 * formula reads. It then has each area build its blocks. BuildTree needs those finished areas and
 * groups their blocks by cell type, workbook and worksheet. The copy constructor rebuilds the
 * areas and moves the highlights of the old model onto them, while the highlight methods pass each
 * request on to every area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Threading;
using Lormevia.Common;
using IxnoLor.Features.Formulas;
using Microsoft.Office.Interop.Excel;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.CalcFlow
{
    partial class Model
    {
        /// <summary>
        /// Serves two purposes: BuildAreas reports scan progress on every tenth row, and
        /// RemoveHighlights suspends screen updating only when more than this many highlights
        /// exist.
        /// </summary>
        public const int ScreenUpdatingThreshold = 10;

        /// <summary>
        /// Stays null until BuildAreas finishes, because it is assigned only as that method's last
        /// step. A cancelled or failed build therefore leaves no half-built areas. Keys are Area.Id
        /// values, and NavigateFormula looks areas up here by reference location prefix.
        /// </summary>
        Dictionary<string, Area>? _areas;

        /// <summary>
        /// Holds one owner object per CellType value, indexed by the enum's integer value. The copy
        /// constructor passes the same collection on, so a rebuilt model keeps the same owner
        /// identities.
        /// </summary>
        public ReadOnlyCollection<object> HighlightOwner { get; }

        public ResultsForm? Form { get; set; }

        public ICollection<Area>? Areas => _areas?.Values;

        public ISheetContext? FocusSheetContext => _focusSheetContext;

        /// <summary>
        /// Returns true only when at least one area exists and every area's range still reports
        /// itself valid. The attribute lets callers use Areas without a null check after a true
        /// result.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Areas), nameof(_areas))]
        public bool IsValid()
        {
            return _areas is { Count: > 0} && _areas.Values.All(a => a.Range.IsValid());
        }

        /// <summary>
        /// Adds up the highlight counts of all areas and yields 0 before any areas are built.
        /// </summary>
        public int HighlightCount()
        {
            return Areas?.Sum(a => a.HighlightCount) ?? 0;
        }

        /// <summary>
        /// Rebuilds the analysis for the same scope against the current sheet contents, keeping the
        /// old formula style, form and highlight owners. It throws before any work starts if the
        /// scope has become invalid.
        /// </summary>
        public Model(Model oldModel)
        {
            Scope = oldModel.Scope;
            if (!Scope!.IsValid())
            {
                throw new MessageException("Analysis scope is no longer valid.");
            }

            FormulaStyle = oldModel.FormulaStyle;
            Form = oldModel.Form;
            HighlightOwner = oldModel.HighlightOwner;
            LongAction<ProgressInfo>.Run(new ProgressInfo(), 3000, ps =>
            {
                BuildAreas(ps);
                if (oldModel._areas != null)
                {
                    // Cancellation is switched off here, so once the transfer starts every old
                    // area is either carried over or cleared.
                    ps.Info.Cancellable = false;
                    ps.Info.Message = "Finishing...";
                    ps.Info.Maximum = oldModel._areas.Count;
                    ps.Info.Value = 0;
                    foreach (var kv in oldModel._areas)
                    {
                        ps.Info.Sheet = kv.Value.SheetContext.SheetName;
                        ps.Report();
                        // An old area carries its highlights over only when the new build produced
                        // an area with the same key. Otherwise its highlights are removed without
                        // a cancellation token, so this step cannot be interrupted.
                        if (_areas.TryGetValue(kv.Key, out var newArea))
                        {
                            newArea.TransferHighlights(kv.Value);
                        }
                        else
                        {
                            kv.Value.RemoveAllHighlights(CancellationToken.None, false);
                        }

                        ps.Info.Value++;
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Builds a fresh model. The formula style comes from Excel's current reference style and
        /// the local-formula option, and a new owner object is made for each cell type.
        /// </summary>
        public Model(Scope scope)
        {
            if (!scope.IsValid())
            {
                throw new MessageException("The object selected for analysis is no longer valid.");
            }

            FormulaStyle = new FormulaStyle(App.ExcelApp!.ReferenceStyle, ExplorerOptions.ShowLocalFormulas);
            Scope = scope;
            var owners = new object[EnumUtils.ArrayLength<CellType>()];
            for (var i = 0; i < owners.Length; i++)
            {
                owners[i] = new object();
            }

            HighlightOwner = new ReadOnlyCollection<object>(owners);
            LongAction<ProgressInfo>.Run(new ProgressInfo(), 3000, ps =>
            {
                BuildAreas(ps);
                return true;
            });
        }

        /// <summary>
        /// Lazily yields the worksheets covered by a job type. Worksheet gives the scope's own
        /// sheets, Workbook gives every sheet of the scope's book, and AllWorkbooks gives every
        /// sheet of every open workbook. Any other job type, such as Range, yields nothing.
        /// </summary>
        IEnumerable<Worksheet> JobWorksheets(JobType jobType)
        {
            switch (jobType)
            {
                case JobType.Worksheet:
                    foreach (var worksheet in Scope!.Worksheets)
                    {
                        yield return worksheet;
                    }
                    break;
                case JobType.Workbook:
                    foreach (Worksheet worksheet in Scope!.BookContext!.Workbook.Worksheets)
                    {
                        yield return worksheet;
                    }
                    break;
                case JobType.AllWorkbooks:
                    foreach (Workbook wb in App.ExcelApp!.Workbooks)
                    {
                        foreach (Worksheet worksheet in wb.Worksheets)
                        {
                            yield return worksheet;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Works in three progress phases: collecting ranges and creating areas, scanning formulas,
        /// and building blocks. Cancellation surfaces as an exception from
        /// ThrowIfCancellationRequested.
        /// </summary>
        [MemberNotNull(nameof(_areas))]
        void BuildAreas(ActionProgress<ProgressInfo> ps)
        {
            ps.Info.Message = "Preparing to analyze...";
            ps.Report();
            // The value is discarded, so any exception from reading the book name comes up here,
            // before scanning starts.
            _ = Scope!.BookContext!.BookName;
            FastRangeStore focusRanges;
            // A Range focus uses the used parts of the selected range. Any other focus uses the
            // smart used range of each worksheet in the focus job.
            if (Scope.FocusArea == JobType.Range)
            {
                focusRanges = new FastRangeStore(Scope.Range).GetUsedRanges(true, ps.Stop);
            }
            else
            {
                var focus = new FastRangeStore();
                foreach (var r in JobWorksheets(Scope.FocusArea).Select(wks => ExcelSheet.SmartUsedRange(wks, ps.Stop)))
                {
                    focus.Add(r);
                }

                focusRanges = focus;
            }

            // A sheet context for the focus exists only when the focus is a block of cells or
            // consists of exactly one range; otherwise it stays null and later code treats no
            // sheet as the focus sheet.
            _focusSheetContext = Scope.FocusArea == JobType.Range || focusRanges.Count == 1
                ? new SheetContext(focusRanges.First())
                : null;
            
            FastRangeStore srcRanges;
            // With equal scope and focus job types, the focus ranges themselves are the source
            // ranges. Otherwise, for each scope sheet that holds focus ranges (when FocusArea is
            // above zero), those ranges replace the sheet's used range.
            if (Scope.ScopeArea == Scope.FocusArea)
            {
                srcRanges = focusRanges;
            }
            else
            {
                var src = new FastRangeStore();
                
                foreach (var r in JobWorksheets(Scope.ScopeArea).SelectMany(wks => Scope.FocusArea > 0 && focusRanges.ContainsRangesOnSheet(ExcelSheet.GetId(wks))
                             ? focusRanges.RangesOnSheet(ExcelSheet.GetId(wks))
                             : new List<FastRange>(1) { ExcelSheet.SmartUsedRange(wks, ps.Stop) }))
                {
                    src.Add(r);
                }

                srcRanges = src;
            }

            var areas = new Dictionary<string, Area>();
            // Taken from the first focus range and used only when there is exactly one, to avoid
            // scanning the focus store for each test.
            var focusRectangle = focusRanges.First().Rectangle;
            foreach (var fr in srcRanges)
            {
                ps.Stop.ThrowIfCancellationRequested();
                // The reference is written in invariant A1 relative to the scope's book, and its
                // location prefix becomes the area's location.
                var ls = ExcelRange.GetReference(fr.ExcelRangeOrThrow, FormulaStyle.InvariantA1, Scope.BookContext);
                Func<Rectangle, bool> inFocus;
                // Rectangle.Contains demands full containment. With focus A1:B2 on Sheet1 and a
                // wider scope, B2 is in focus, while B2:B3 and every cell on another sheet are
                // not. In other cases a whole source range is either entirely in focus or entirely
                // out of it.
                if (Scope.FocusArea == JobType.Range && Scope.ScopeArea > 0)
                {
                    if (fr.SheetId != _focusSheetContext!.SheetId)
                    {
                        inFocus = r => false;
                    }
                    else
                    {
                        inFocus = focusRanges.Count == 1 ? r => focusRectangle.Contains(r) : r => focusRanges.Any(fr1 => fr1.Rectangle.Contains(r));
                    }
                }
                else
                {
                    inFocus = focusRanges.Contains(fr) ? r => true : r => false;
                }
                
                var area = new Area(this, ls.LocationPrefix, fr, inFocus);
                // Two source ranges yielding the same area Id stop the analysis with a message.
                if (areas.ContainsKey(area.Id))
                {
                    throw new MessageException("Having multiple analysis areas on a single worksheet is not supported.");
                }
                areas.Add(area.Id, area);
            }

            ps.Info.Message = "Scanning formulas...";
            ps.Info.Value = 0;
            // The maximum is the total cell count of all areas. Value then grows by one row width
            // per row, and a report is sent on rows 0, 10, 20 and so on.
            ps.Info.Maximum = areas.Values.Sum(a => a.Range.Area);
            foreach (var area in areas.Values)
            {
                ps.Info.Sheet = area.SheetContext.SheetName;
                ps.Report();
                var rectangle = area.Range.Rectangle;
                // prior keeps, for each column, the parsed formula from the row above, and formula
                // keeps the one from the cell to the left. Cells with identical R1C1 text reuse
                // that parse. For example, =R[-1]C+1 filled down a column is parsed once, because
                // references are resolved against each cell's own point in NavigateFormula.
                var prior = new ParsedFormula[rectangle.Width];
                ParsedFormula? formula = null;
                for (var cy = 0; cy < rectangle.Height; cy++)
                {
                    for (var cx = 0; cx < rectangle.Width; cx++)
                    {
                        ps.Stop.ThrowIfCancellationRequested();
                        var point = new Point(cx + rectangle.X, cy + rectangle.Y);
                        var cell = area.Reader!.GetCell(point);
                        // A cell counts as a formula only if its R1C1 text starts with "=" and its
                        // value is not a string equal to that text. This excludes text cells whose
                        // content merely looks like a formula.
                        if (cell.FormulaR1C1.StartsWith("=") 
                            && (cell.Value as string is not { } str || str != cell.FormulaR1C1))
                        {
                            area.MarkPoint(point, CellFlags.Formula);
                            if (formula == null || formula.Formula != cell.FormulaR1C1)
                            {
                                if (prior[cx] != null && prior[cx].Formula == cell.FormulaR1C1)
                                {
                                    formula = prior[cx];
                                }
                                else
                                {
                                    formula = new ParsedFormula(point, cell.FormulaR1C1, FormulaStyle.InvariantR1C1,
                                        area.SheetContext);
                                }
                            }
                            NavigateFormula(areas, formula, area, point, ps.Stop);
                        }
                        else
                        {
                            // A non-formula cell clears both the left and the above cache for the
                            // next cells.
                            formula = null;
                        }
                        prior[cx] = formula;
                    }

                    ps.Info.Value += rectangle.Width;
                    if (cy % ScreenUpdatingThreshold == 0)
                    {
                        ps.Report();
                    }
                }
            }

            // Areas fix their used region before the maximum is computed. The cell count is
            // calculated in long so that large regions cannot overflow int.
            ps.Info.Message = "Processing results...";
            ps.Info.Value = 0;
            ps.Info.Maximum = 0;
            foreach (var area in areas.Values)
            {
                area.FixUsedArea();
                ps.Info.Maximum += (long)area.UsedArea.Width * area.UsedArea.Height;
            }
            ps.Report();
            foreach (var area in areas.Values)
            {
                ps.Info.Sheet = area.SheetContext.SheetName;
                ps.Report();
                // Value is saved before BuildBlocks and set afterwards to the saved count plus
                // this area's cells. This keeps the overall progress exact however BuildBlocks
                // advances it.
                var count = ps.Info.Value;
                area.BuildBlocks(ps);
                ps.Info.Value = count + (long)area.UsedArea.Width * area.UsedArea.Height;
            }
            ps.Report();
            _areas = areas;
        }

        /// <summary>
        /// Resolves each reference of one formula to a target area, clips it to that area's range
        /// and flags the covered cells. The formula cell gets its accumulated flags only if at
        /// least one reference reached a scope area. References to sheets without an area are
        /// ignored.
        /// </summary>
        void NavigateFormula(Dictionary<string, Area> areas, ParsedFormula formula, Area formulaArea, Point formulaCell, CancellationToken ct)
        {
            var cellFlags = CellFlags.Empty;
            var focusedFormula = formulaArea.InFocus(new Rectangle(formulaCell, new Size(1, 1)));
            foreach (var (excelReference, gridReference) in formula.References)
            {
                ct.ThrowIfCancellationRequested();
                Area? area;
                // An empty prefix means the same sheet. A reference into the scope's own book is
                // rewritten relative to the formula's sheet so its prefix matches an area key, and
                // one into another book keeps its prefix as given.
                if (excelReference.LocationPrefix == "")
                {
                    area = formulaArea;
                }
                else
                {
                    var srcLoc = excelReference.Book == Scope!.BookContext!.BookName
                        ? excelReference.ChangeLocation(formulaArea.SheetContext)
                            .LocationPrefix
                        : excelReference.LocationPrefix;
                    areas.TryGetValue(srcLoc, out area);
                }

                if (area != null)
                {
                    // The relative grid reference is located from the formula cell, then clipped
                    // to the area. A reference to A1:A100 against an area covering A1:A50 flags
                    // only those 50 cells, and an empty intersection flags nothing.
                    var srcRectangle = Rectangle.Intersect(gridReference.Locate(formulaCell, area.Range.Rectangle),
                        area.Range.Rectangle);
                    if (srcRectangle is { Height: > 0, Width: > 0 })
                    {
                        cellFlags |= CellFlags.RefersToScope;
                        var flags = CellFlags.ReferredToInScope;
                        var focusedCell = area.InFocus(srcRectangle);
                        // Only references that cross the focus boundary get the direction flags.
                        // For example, a formula in focus reading a cell outside it marks that
                        // cell ReferredToExternally and the formula FormulaInFocus.
                        if (focusedCell != focusedFormula)
                        {
                            // In the opposite direction, a formula outside focus that reads a
                            // focus cell marks that cell ReferredToFromScope and the formula
                            // FormulaNotInFocus. A reference that stays on one side gets only
                            // ReferredToInScope.
                            flags |= focusedCell ? CellFlags.ReferredToFromScope : CellFlags.ReferredToExternally;
                            cellFlags |= focusedFormula ? CellFlags.FormulaInFocus : CellFlags.FormulaNotInFocus;
                        }

                        for (var cy = srcRectangle.Y; cy < srcRectangle.Bottom; cy++)
                        {
                            for (var cx = srcRectangle.X; cx < srcRectangle.Right; cx++)
                            {
                                area.MarkPoint(new Point(cx, cy), flags);
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                    }
                }
            }

            if (cellFlags != CellFlags.Empty)
            {
                formulaArea.MarkPoint(formulaCell, cellFlags);
            }
        }

        /// <summary>
        /// Throws unless BuildAreas has finished. In InflowsOutflows mode the focus sheet's area is
        /// ordered first with key 0, and the rest follow by worksheet index. Blocks of type None
        /// are left out of the tree.
        /// </summary>
        public SimpleTreeModel<TreeItem> BuildTree(ViewMode mode, bool groupBySheet, bool allowCancellation)
        {
            if (_areas == null)
            {
                throw new UnexpectedException("Areas haven't been built");
            }
            return LongAction<LongActionInfo>.Run(
                new LongActionInfo
                {
                    Message = "Preparing to display results...",
                    Cancellable = allowCancellation
                },
                3000,
                ps =>
                {
                    TreeItem rootNode = new RootItem(this, mode, groupBySheet);
                    // Caches the parent node for each cell type within one area and is cleared
                    // after that area. With groupBySheet in InflowsOutflows mode the path is root,
                    // optional workbook, worksheet, then cell type. Otherwise it is root, cell
                    // type, optional workbook, then worksheet. The workbook level appears only for
                    // an AllWorkbooks scope.
                    var groupedBy = new TreeItem[EnumUtils.ArrayLength<CellType>()];
                    foreach (var area in _areas.Values.OrderBy(area => mode == ViewMode.InflowsOutflows
                                 ? area.SheetContext.SheetId == FocusSheetContext?.SheetId
                                     ? 0
                                     : area.SheetContext.Worksheet.Index
                                 : area.SheetContext.Worksheet.Index))
                    {
                        // Each area must already hold blocks for the requested mode, or the tree
                        // cannot be built.
                        if (area.Blocks?.ContainsKey(mode) != true)
                        {
                            throw new UnexpectedException($"Area blocks haven't been built for {mode}.");
                        }
                        foreach (var block in area.Blocks[mode])
                        {
                            var cellType = block.CellType;
                            TreeItem? groupByCellTypeNode;
                            if (cellType != CellType.None)
                            {
                                groupByCellTypeNode = groupedBy[(int)cellType];
                                if (groupByCellTypeNode == null)
                                {
                                    groupByCellTypeNode = rootNode;
                                    if (!groupBySheet || mode != ViewMode.InflowsOutflows)
                                    {
                                        groupByCellTypeNode = GetCellTypeNode(groupByCellTypeNode, block.CellType);
                                    }

                                    if (Scope!.ScopeArea == JobType.AllWorkbooks)
                                    {
                                        groupByCellTypeNode = GetWorkbookNode(groupByCellTypeNode, area.SheetContext);
                                    }

                                    groupByCellTypeNode = GetWorksheetNode(groupByCellTypeNode, area.SheetContext);
                                    if (groupBySheet && mode == ViewMode.InflowsOutflows)
                                    {
                                        groupByCellTypeNode = GetCellTypeNode(groupByCellTypeNode, block.CellType);
                                    }

                                    groupedBy[(int)cellType] = groupByCellTypeNode;
                                }

                                _ = new BlockItem(groupByCellTypeNode, area, block);
                            }

                            ps.Stop.ThrowIfCancellationRequested();
                        }

                        // After each area, every parent that received blocks adds its child count
                        // to itself and to each of its ancestors.
                        foreach (var end in groupedBy)
                        {
                            if (end != null)
                            {
                                foreach (var node in end.ThisAndUp())
                                {
                                    node.Count += end.Children.Count;
                                }
                            }
                        }
                        Array.Clear(groupedBy, 0, groupedBy.Length);
                    }
                    // Cell-type nodes under a common parent are sorted by CellType value. Mixed
                    // pairs compare as equal.
                    foreach (var vn in rootNode.VerticalSearch(n => n.Children.Count > 0 && n.Children.First() is CellTypeItem))
                    {
                        vn.Children.Sort((a, b) => a is CellTypeItem ctA && b is CellTypeItem ctB ? ctA.CellType.CompareTo(ctB.CellType) : 0);
                    }
                    rootNode.SyncHighlightState(false);
                    return new SimpleTreeModel<TreeItem>(rootNode);
                });
            
            // These helpers find a matching child, by book name, cell type or sheet name, or
            // create one. Repeated lookups therefore reuse nodes across areas.
            static TreeItem GetWorkbookNode(TreeItem parent, ISheetContext context)
            {
                return parent.Children.FirstOrDefault(c => c is WorkbookItem wbi && wbi.Context.BookName == context.BookName)
                    ?? new WorkbookItem(parent, context);
            }
            
            static TreeItem GetCellTypeNode(TreeItem parent, CellType type)
            {
                return parent.Children.FirstOrDefault(c => c is CellTypeItem cti && cti.CellType == type)
                       ?? new CellTypeItem(parent, type);
            }
            
            static TreeItem GetWorksheetNode(TreeItem parent, ISheetContext context)
            {
                return parent.Children.FirstOrDefault(c => c is WorksheetItem wsi && wsi.Context.SheetName == context.SheetName)
                       ?? new WorksheetItem(parent, context);
            }
        }

        /// <summary>
        /// Progress advances by each area's highlight count before it is cleared. The finally block
        /// tells the form whether any highlights remain, even after cancellation.
        /// </summary>
        public void RemoveHighlights(ActionProgress<LongActionInfo> ps, bool forget = false)
        {
            try
            {
                if (Areas != null)
                {
                    foreach (var ar in Areas)
                    {
                        ps.Stop.ThrowIfCancellationRequested();
                        ps.Info.Value += ar.HighlightCount;
                        ar.RemoveAllHighlights(ps.Stop, forget);
                        ps.Report();
                    }
                }
            }
            finally
            {
                Form?.SyncHighlightState(HighlightCount() == 0);
            }
        }

        /// <summary>
        /// Removes visual highlights
        /// </summary>
        public bool RemoveHighlights()
        {
            // Returns true at once when nothing is highlighted. Otherwise the result reports
            // whether every highlight was removed, which is false after a partial, cancelled run.
            var count = HighlightCount();
            if (count == 0) return true;
            using (new ExcelState(count > ScreenUpdatingThreshold ? StateFlags.ScreenUpdating : StateFlags.None))
            {
                LongAction<LongActionInfo>.Run(new LongActionInfo { Message = "Removing cell highlights...", Maximum = count }, p =>
                {
                    RemoveHighlights(p);
                    return true;
                });

                return HighlightCount() == 0;
            }
        }

        /// <summary>
        /// Does nothing before areas are built; otherwise each area moves its highlight for the
        /// mode to the top.
        /// </summary>
        public void MoveHighlightToTop(ViewMode mode)
        {
            if (Areas != null)
            {
                foreach (var area in Areas)
                {
                    area.MoveHighlightToTop(mode);
                }
            }
        }

        /// <summary>
        /// Passes the colour change to every area with the caller's token, and does nothing before
        /// areas exist.
        /// </summary>
        public void UpdateColor(CellType cellType, HighlightProperty property, ExcelColor oldColor, ExcelColor newColor, CancellationToken stop)
        {
            if (Areas != null)
            {
                foreach (var area in Areas)
                {
                    area.UpdateColor(cellType, property, oldColor, newColor, stop);
                }
            }
        }
    }
}
