/*
 * Builds a tree model of the ranges that are precedents or dependents of the launch sources. Build
 * first rejects workbooks with ForceFullCalculation set and selections spanning several sheets,
 * then constructs the Model. The constructor creates either a MultiRoot holding a Source Ranges
 * category or a SelectionRoot. Inside a LongAction, with Excel state suppressed and hidden sheets
 * unhidden, a Collector gathers the references. Process then files the results under References,
 * grouping ranges on other sheets into SheetCategory nodes, and recursively sorts and totals the
 * tree. The static TracingDependentsDisabled flag is shared by every model, so once it is set
 * every later Build throws.
 */
using System.Collections.Generic;
using Lormevia.Common;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using System;
using System.Drawing;

namespace IxnoLor.Features.Formulas.Dependents
{
    partial class Model : TreeModel<TreeItem>
    {
        private readonly RootItem _root;
        private readonly int _currentWorksheetIndex;
        private readonly string _currentWorkbookName;
        private FormulaStyle _formulaStyle;
        public const string DisabledMessage = "Tracing dependents and multi-cell precedents is not possible because the ForceFullCalculation property of this workbook was set to True." +
            "\n\nTo set it to False, open Visual Basic Editor (Alt+F11) > Immediate Window (Ctrl+G) and run 'ActiveWorkbook.ForceFullCalculation = False', then restart Excel.";

        /// <summary>
        /// Categories sort after plain items, and categories order among themselves by SortOrder.
        /// Items with ranges order by top row, then by left column, so a range at Y=3, X=10
        /// precedes one at Y=5, X=1. Items lacking a FastRange compare equal.
        /// </summary>
        private static int CompareItems(TreeItem x, TreeItem y)
        {
            if (x is Category)
            {
                if (!(y is Category))
                    return 1;
                return (x as Category).SortOrder.CompareTo((y as Category).SortOrder);
            }
            else if (y is Category)
                return -1;
            else if (x.FastRange != null && y.FastRange != null)
            {
                if (x.FastRange.Rectangle.Y != y.FastRange.Rectangle.Y)
                    return x.FastRange.Rectangle.Y.CompareTo(y.FastRange.Rectangle.Y);
                else
                    return x.FastRange.Rectangle.X.CompareTo(y.FastRange.Rectangle.X);
            }
            else
                return 0;
        }

        private Model(LaunchParams lp)
        {
            LaunchParams = lp;
            RootBookContext = lp.RootWorksheet;

            // When the launch supplies no style, this falls back to the application's reference
            // style combined with the local-formula option.
            _formulaStyle = lp.FormulaStyle ?? new FormulaStyle(App.ExcelApp.ReferenceStyle, ExplorerOptions.ShowLocalFormulas);
            // The sheet index and workbook name are kept so SheetCategory can put the current
            // sheet first and prefix sheets from other workbooks.
            _currentWorksheetIndex = lp.RootWorksheet.Worksheet.Index;
            _currentWorkbookName = ((Workbook)lp.RootWorksheet.Worksheet.Parent).Name;

            // The multi root is used only for a MultiLaunch with more than one source, so a
            // single-source MultiLaunch takes the selection path.
            if (lp is MultiLaunch && lp.Sources.Count > 1)
            {
                var root = new MultiRoot(this);
                AddRanges(root.Sources, lp.Sources, true);
                // Copies the highlight areas of every node under Sources onto the root, so the
                // root highlights all source ranges together.
                foreach (TreeItem i in root.Sources.DeepList<TreeItem>(false, false, false))
                    root.HighlightAreas.AddRange(i.HighlightAreas);
                _root = root;
            }
            else
            {
                // A SelectionLaunch supplies its own selection; any other launch uses the Excel
                // range of its first source.
                Range selection = (lp as SelectionLaunch)?.Selection ?? lp.Sources.First().ExcelRangeOrThrow;
                _root = new SelectionRoot(this, selection, lp.Sources);
            }
        }

        /// <summary>
        /// Must run after construction, with the collector's results. A placeholder item is added
        /// when nothing was found, so the References branch is never empty.
        /// </summary>
        public void Process(FastRangeStore references)
        {
            AddRanges(_root.References, references, false);

            if (_root.References.Children.Count == 0)
                _root.References.Children.Add(new NothingFoundItem(_root.References));

            _root.Process();
        }

        /// <summary>
        /// Ranges on the launch's root worksheet go directly under target. Ranges on other sheets
        /// go into a SheetCategory that is created lazily on that sheet's first range, so a sheet
        /// with no ranges produces no category. The category is attached only after all its ranges
        /// have been added.
        /// </summary>
        private void AddRanges(ModelItem target, FastRangeStore sources, bool isSource)
        {
            foreach (nint sheetId in sources.SheetIds)
            {
                Category c = null;
                List<TreeItem> children = null;

                foreach (FastRange r in sources.RangesOnSheet(sheetId))
                {
                    if (children == null)
                    {
                        if (sheetId == LaunchParams.RootWorksheet.SheetId)
                            children = target.Children;
                        else
                        {
                            c = new SheetCategory(target, r.Worksheet);
                            AtLeastOneSheet = true;
                            children = c.Children;
                        }
                    }

                    // The parent is the sheet category when one exists, otherwise target itself.
                    children.Add(new RangeItem(c ?? target, r, isSource));
                }
                if (c != null)
                    target.Children.Add(c);
            }
        }

        private abstract class ModelItem : TreeItem
        {
            protected readonly Model _model;

            public ModelItem(ModelItem parent)
                : base(parent)
            {
                _model = parent._model;
            }

            public ModelItem(Model model)
                : base(null)
            {
                _model = model;
            }

            /// <summary>
            /// Runs bottom-up: children are processed first, so their Count values are final before
            /// being summed into this node's Count.
            /// </summary>
            public virtual void Process()
            {
                foreach (ModelItem c in Children.Cast<ModelItem>())
                    c.Process();

                Children.Sort(CompareItems);

                Count = Children.Sum(c => c.Count);
                DisplayCount = Count.ToString("N0");
            }

            public virtual void UpdateDisplay()
            { }
        }

        private abstract class Category : ModelItem
        {
            protected Category(ModelItem parent) 
                : base(parent)
            { }

            /// <summary>
            /// For sheets in the current workbook this is the worksheet index, with the current
            /// sheet forced to 0 so it sorts first. Sheets from other workbooks keep the default of
            /// 0.
            /// </summary>
            public int SortOrder 
            { get; protected set; }
        }

        private class HardCategory : Category
        {
            public HardCategory(ModelItem parent, string name, int sortOrder, bool expanded)
                : base(parent)
            {
                Display = name;
                SortOrder = sortOrder;
                Expanded = expanded;
            }
        }

        private class SheetCategory : Category
        {
            public SheetCategory(ModelItem parent, Worksheet worksheet)
                : base(parent)
            {
                Display = worksheet.Name;
                string wkbName = worksheet.Parent.Name;
                // A sheet in another workbook is shown with a bracketed workbook prefix, for
                // example "[Other]Sheet1", and receives no index-based order.
                if (wkbName != _model._currentWorkbookName)
                    Display = "[" + wkbName + "]" + Display;
                else
                {
                    SortOrder = worksheet.Index;
                    if (SortOrder == _model._currentWorksheetIndex)
                        SortOrder = 0;
                }
            }

            public override bool IsHidden
            {
                // The category node is hidden whenever grouping by sheet is turned off.
                get { return !_model.GroupBySheet; }
            }
        }

        private abstract class RootItem : ModelItem
        {
            /// <summary>
            /// Set by the concrete root's constructor.
            /// </summary>
            protected ModelItem _references;

            protected RootItem(Model model)
                : base(model)
            { }

            public ModelItem References
            {
                get { return _references; }
            }
        }

        private class MultiRoot : RootItem
        {
            public ModelItem Sources
            { get; private set; }

            public MultiRoot(Model model)
                : base(model)
            {
                Display = "Multi-Selection";
                Sources = new HardCategory(this, "Source Ranges", 0, false);
                // Sort orders 0 and 1 keep Sources above References. The references branch starts
                // expanded and the sources branch starts collapsed.
                _references = new HardCategory(this, model.LaunchParams.LaunchType == LaunchType.Precedents ? "Precedent Ranges" : "Dependent Ranges", 1, true);
                Children.Add(Sources);
                Children.Add(References);
            }

            /// <summary>
            /// Unlike the base version, this neither sorts nor sums, so the two categories keep
            /// their fixed order and the root's own Count stays unchanged.
            /// </summary>
            public override void Process()
            {
                foreach (ModelItem c in Children.Cast<ModelItem>())
                    c.Process();
            }
        }

        private class NothingFoundItem : ModelItem
        {
            public NothingFoundItem(ModelItem parent)
                : base(parent)
            {
                string what = _model.LaunchParams.LaunchType == LaunchType.Precedents ? "precedent" : "dependent";
                Display = "No direct " + what + "s found.";
                ToolTip = "There may still be " + what + " cells through volatile funcitons such as OFFSET and INDIRECT.";
                if (_model.LaunchParams.LaunchType == LaunchType.Precedents)
                    ToolTip += "\nThere may also be empty precedents cells beyond the used range of the worksheet.";
            }

            /// <summary>
            /// Empty on purpose: the placeholder has no children to process or sort.
            /// </summary>
            public override void Process()
            { }
        }

        public override TreeItem Root
        {
            get { return _root; }
        }

        public bool Incomplete
        { get; set; }

        public bool HiddenSheets
        { get; set; }

        public bool GroupBySheet
        { get; set; }

        public bool AtLeastOneSheet
        { get; private set; }

        public TreeItem MultiRootSources
        {
            get { return (_root as MultiRoot)?.Sources; }
        }

        public FormulaStyle FormulaStyle
        {
            get { return _formulaStyle; }
            set
            {
                // Only an actual change refreshes the display of every item in the tree.
                if (value != _formulaStyle)
                {
                    _formulaStyle = value;
                    foreach (ModelItem i in _root.DeepList<TreeItem>(true, false, false).Cast<ModelItem>())
                        i.UpdateDisplay();
                }
            }
        }

        public LaunchParams LaunchParams
        { get; }

        public IBookContext RootBookContext
        { get; }

        /// <summary>
        /// Static, so the flag persists across all models. Nothing in this class ever resets it
        /// once it is set.
        /// </summary>
        public static bool TracingDependentsDisabled
        { get; private set; }

        public static Model Build(LaunchParams launchParams)
        {
            // The workbook is checked only while tracing is still enabled. The first workbook with
            // ForceFullCalculation disables tracing and invalidates the ribbon button.
            if (!TracingDependentsDisabled)
            {
                if (launchParams.RootWorksheet.Workbook.ForceFullCalculation)
                {
                    TracingDependentsDisabled = true;
                    App.Ribbon.InvalidateControl(RibbonId.ExploreDependentsButton);
                }
            }
            if (TracingDependentsDisabled)
                throw new MessageException(DisabledMessage);

            if (App.ExcelApp.ActiveWindow.SelectedSheets.Count > 1)
                throw new MessageException("Tracing dependents and multi-cell precedents is not possible when multiple sheets are selected.");

            var model = new Model(launchParams);
            // A false result from Run is turned into an OperationCanceledException.
            if (!LongAction<ProgressInfo>.Run(new ProgressInfo(launchParams.LaunchType) { Status = CollectionStatus.Preparing }, ps =>
            {
                FastRangeStore sources = launchParams.Sources;

                if (launchParams is SelectionLaunch sl)
                {
                    Rectangle usedRect = ExcelSheet.UsedRectangle(sl.Selection.Worksheet);
                    // The used rectangle is extended up to column 1 and row 1. For example, a used
                    // area from (3,3) to (6,10) becomes (1,1) to (6,10), and each source is then
                    // clipped to it.
                    usedRect = Rectangle.FromLTRB(1, 1, usedRect.Right, usedRect.Bottom);
                    FastRangeStore clipped = new FastRangeStore();
                    foreach (var s in from s in sources select s.GetUsedRange(usedRect))
                        clipped.Add(s);
                    sources = clipped;
                }

                // Cell areas are summed as a long, so the int.MaxValue check runs before
                // TotalCells is narrowed to int.
                long totalCells = sources.Sum(s => (long)s.Area);
                if (totalCells > int.MaxValue)
                    throw new MessageException("Selection is too large.");

                ps.Info.TotalCells = (int)totalCells;
                ps.Info.ReferencesFound = 0;
                ps.Info.CellsProcessed = 0;

                Collector collector = new Collector(sources, launchParams.LaunchType == LaunchType.Precedents);

                // The collector runs with screen updating, events and alerts suppressed and the
                // selection remembered, for the lifetime of this using block.
                using (new ExcelState(StateFlags.NoScreenUpdatingWait | StateFlags.RememberSelection | StateFlags.NoEvents | StateFlags.NoAlerts))
                {
                    using (var unhider = new SheetUnhider())
                    {
                       // HiddenSheets becomes true if any source workbook has sheets that could
                       // not be unhidden.
                       model.HiddenSheets = false;
                        foreach (Workbook wb in sources.Workbooks)
                        {
                            if (!unhider.TryToUnhideAll(wb, ps.Cancel))
                                model.HiddenSheets = true;
                        }
                        ps.Info.Status = CollectionStatus.LookingForCells;
                        ps.Report();
                        // A cancellation thrown by the collector only marks the model Incomplete.
                        // However, the token check after these blocks still throws if ps.Cancel
                        // itself was signalled.
                        try { collector.Run(ps); }
                        catch (OperationCanceledException) { model.Incomplete = true; }
                    }
                }
                ps.Cancel.ThrowIfCancellationRequested();
                ps.Info.Status = CollectionStatus.ProcessingResults;
                ps.Report();
                // Results are gathered only after the cancellation check, then fed to Process to
                // fill the References branch.
                FastRangeStore results = collector.GetResults(ps);
                ps.Cancel.ThrowIfCancellationRequested();
                model.Process(results);
                return true;
            }))
                throw new OperationCanceledException();

            return model;
        }
    }
}
