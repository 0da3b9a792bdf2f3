/*
 * Models one Excel formula, taken from the active cell of a selection, as a tree of Element nodes
 * for a tree view, and evaluates its parts. The constructor records the formula in A1 and R1C1
 * form, classifies it as spilling, array, normal or constant, and notes merge and data-validation
 * facts. Process builds and processes the root Element inside a long-running action, with Excel
 * state and the cell's contents guarded by a CellState. During that run EvaluateFormula either
 * writes each sub-formula into the root cell and reads back the value (precise mode) or calls
 * Application.Evaluate. The R1C1 text of the tree is built lazily, only once R1C1 display is
 * requested and a tree exists.
 */
using Lormevia.Common;
using IxnoLor.PropStore;
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace IxnoLor.Features.Formulas.Explorer {
    using log4net;
    using Microsoft.Office.Interop.Excel;
    using Range = Microsoft.Office.Interop.Excel.Range;
    using Point = System.Drawing.Point;
    using Rectangle = System.Drawing.Rectangle;

    class FormulaModel : TreeModel<Element>, IProcessingContext {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by each Process run from the long action's callback, so they are only meaningful
        /// during and after a run.
        /// </summary>
        public CancellationToken StopToken { get; private set; }

        public CancellationToken CancelToken { get; private set; }

        /// <summary>
        /// Reset to false at the start of each Process run and raised through SignalMaybeImprecise;
        /// a cancelled run restores the previous value.
        /// </summary>
        public bool MayBeImprecise { get; private set; }

        public override Element Root { get { return _root; } }

        public FormulaType FormulaType { get; }

        public bool IsSingleCellFormula { get; }

        public bool UnknownArray { get; }

        public RangeProp.Validation Validation { get; }

        public Range RootRange { get; }

        public bool MergedCell { get; }

        /// <summary>
        /// Setting a new style triggers the lazy R1C1 build; assigning the current style again does
        /// nothing.
        /// </summary>
        public XlReferenceStyle ReferenceStyle {
            get { return _referenceStyle; }
            set {
                if (value != _referenceStyle) {
                    _referenceStyle = value;
                    BuildR1C1IfNeeded();
                }
            }
        }

        public string Formula {
            get { return ReferenceStyle == XlReferenceStyle.xlR1C1 ? _formulaR1C1 : _formula; }
        }


        private Range _rootCell;
        private CellState _cellState;
        private bool _preciseMode;
        private XlReferenceStyle _referenceStyle;
        private Element _root;
        private string _formula;
        private string _formulaR1C1;


        /// <summary>
        /// Saves Excel application state and the root cell's number format before the first precise
        /// evaluation, and puts the original formula and format back on dispose.
        /// </summary>
        class CellState : IDisposable {
            private readonly FormulaModel _model;
            private string _numberFormatLocal;
            private ExcelState _state;

            public CellState(FormulaModel model) {
                _model = model;
            }

            /// <summary>
            /// Idempotent: only the first call in a run captures state, so later evaluations cannot
            /// overwrite the saved original number format with a temporary one.
            /// </summary>
            public void Save() {
                if (_state != null)
                    return;
                _state = new ExcelState(StateFlags.NoScreenUpdating
                    | StateFlags.NoEvents
                    | StateFlags.ManualCalculation
                    | StateFlags.NoAutoFillFormulasInList
                    | StateFlags.NoAlerts);
                _numberFormatLocal = _model._rootCell.NumberFormatLocal as string;
            }

            public void Dispose() {
                // Nothing was changed if Save never ran, so there is nothing to restore.
                if (_state == null)
                    return;
                try {
                // Only the calculation setting is restored here; the remaining saved flags stay in
                // effect until the state is disposed in the finally block.
                _state.Restore(StateFlags.ManualCalculation);
                var cell = _model._rootCell;
                // A spilling formula is always rewritten: an array left by an evaluation is
                // cleared first so the original dynamic formula can spill again.
                if (_model.FormulaType == FormulaType.Spilling) {
                    if (cell.HasArray is bool hasArray && hasArray)
                        cell.CurrentArray.ClearContents();
                    ExcelRange.SetFormulaA1(cell, _model._formula);
                } else if (ExcelRange.GetFormulaA1(cell) != _model._formula
                        || cell.HasArray != (_model.FormulaType == FormulaType.Array))
                    if (_model.FormulaType == FormulaType.Array)
                        ExcelRange.SetArrayFormulaA1(_model.RootRange, _model._formula);
                    else
                        ExcelRange.SetFormulaA1(cell, _model._formula);
                // The format is written back only when both values are strings and they differ; a
                // null on either side (the cast yields null for a non-string) leaves the format
                // untouched.
                var numberFormatLocal = cell.NumberFormatLocal as string;
                if (numberFormatLocal != _numberFormatLocal
                        && numberFormatLocal != null && _numberFormatLocal != null)
                    cell.NumberFormatLocal = _numberFormatLocal;
                } finally {
                // Clearing _state lets the next run's first Save capture fresh state.
                _state.Dispose();
                _state = null;
                }
            }
        }

        public FormulaModel(SelectionLaunch selection) {
            _rootCell = selection.ActiveCell;
            // An array formula with no known range: the array's extent has to be found later by
            // scanning cells.
            UnknownArray = selection.HasArray && selection.ActiveRange == null;
            IsSingleCellFormula = !selection.HasSpill
                && !UnknownArray
                && (selection.ActiveRange == null || selection.ActiveRange.CountLarge == 1);
            // The merge area's A1 address differs from the cell's own address only when the cell
            // is part of a merged block.
            MergedCell = _rootCell.MergeArea.Address[Type.Missing,
                                                     Type.Missing,
                                                     XlReferenceStyle.xlA1,
                                                     Type.Missing,
                                                     Type.Missing]
                    != _rootCell.Address[Type.Missing,
                                         Type.Missing,
                                         XlReferenceStyle.xlA1,
                                         Type.Missing,
                                         Type.Missing];
            RootRange = selection.ActiveRange ?? _rootCell;
            _referenceStyle = selection.ReferenceStyle ?? App.ExcelApp.ReferenceStyle;
            _formula = ExcelRange.GetFormulaA1(_rootCell);
            _formulaR1C1 = ExcelRange.GetFormulaR1C1(_rootCell);
            // Spill takes precedence over array, which takes precedence over normal.
            FormulaType = selection.HasSpill ? FormulaType.Spilling
                        : selection.HasArray ? FormulaType.Array
                        : FormulaType.Normal;
            if (FormulaType == FormulaType.Normal) {
                using (new ExcelState(StateFlags.NoTransitionNavigKeys)) {
                    // A normal formula is treated as a constant when the text is blank, does not
                    // start with '=', carries a prefix character, or the cell is formatted as text
                    // ("@").
                    if (string.IsNullOrWhiteSpace(_formula) || _formula[0] != '='
                            || !string.IsNullOrEmpty(_rootCell.PrefixCharacter)
                            || _rootCell.NumberFormat == "@")
                        FormulaType = FormulaType.Constant;
                }
            }
            Validation = new RangeProp.Validation();
            // Validation is kept only when it can be derived and the cell actually has a rule;
            // otherwise the property is null.
            if (!Validation.TryToDerive(new FastRange(_rootCell)) || !Validation.HasValidation)
                Validation = null;
        }

        public void SignalMaybeImprecise() {
            MayBeImprecise = true;
        }

        private void BuildR1C1IfNeeded() {
            // Skipped unless R1C1 is shown, a tree exists and its R1C1 text has not already been
            // built.
            if (_referenceStyle != XlReferenceStyle.xlR1C1
                    || _root == null || _root.FormulaR1C1 != null)
                return;
            _root.BuildR1C1(RootRange);
            var location = Point.Empty;
            FastRange fr = null;
            // If building relative to RootRange did not reproduce Excel's R1C1 text and the array
            // extent is unknown, the scans below locate the top-left cell of the block of
            // identical R1C1 formulas and rebuild relative to it.
            if (_root.FormulaR1C1 != _formulaR1C1 && UnknownArray) {
                fr = new FastRange(_rootCell);
                location = fr.Rectangle.Location;
                if (location.Y > 1) {
                    var br = new BlockReader(new FastRange(new Rectangle(
                                            fr.Rectangle.X, 1,
                                            1, fr.Rectangle.Y), fr),
                                        CellContentOptions.FormulasR1C1)
                                    { PreferVerticalBlocks = true, BottomUp = true };
                    // Walks up the column while cells hold the same R1C1 formula, then steps back
                    // one row. Example: cell at Y=7, rows 4 to 7 match and row 3 differs: Y goes
                    // 7, 6, 5, 4, 3, stops, and ends at 4.
                    while (location.Y > 0 && br.GetCell(location).FormulaR1C1 == _formulaR1C1)
                        location.Y--;
                    location.Y++;
                }
                if (location.X > 1) {
                    var br = new BlockReader(new FastRange(new Rectangle(
                                            1, location.Y,
                                            location.X, 1),
                                        fr),
                                    CellContentOptions.FormulasR1C1) { BottomUp = true };
                    // The same walk leftwards along the top row just found, giving the block's
                    // left edge.
                    while (location.X > 0 && br.GetCell(location).FormulaR1C1 == _formulaR1C1)
                        location.X--;
                    location.X++;
                }
                _root.BuildR1C1(new FastRange(new Rectangle(location,
                                                            new Size(1, 1)), fr).ExcelRange);
            }
            // A mismatch after both attempts is an error; the message includes the scan range only
            // when a scan moved the location away from empty.
            if (_root.FormulaR1C1 != _formulaR1C1)
                throw new UnexpectedException("Failed to correctly parse R1C1 formula "
                    + (location.IsEmpty ? ""
                        : $"after array scan from {fr.Rectangle.Location} to {location}: needed ")
                    + $"'{_formulaR1C1}', got '{_root.FormulaR1C1}'");
        }

        public void Process(bool preciseMode) {
            var action = new LongAction<LongActionForm, ILongActionInfo>(
                                () => new LongActionForm("Analysing formula...", null), 5000);
            // Kept so that a cancelled run leaves the previous tree and imprecision flag in place.
            var oldRoot = _root;
            var oldMayBeImprecise = MayBeImprecise;
            action.Run<object>((stop, cancel, progress) => {
                log.InfoFormat("Exploring formula: {0}", _formula);
                _preciseMode = preciseMode;
                MayBeImprecise = false;
                StopToken = stop;
                CancelToken = cancel;
                var pc = new ParsingContext(_rootCell.Worksheet);
                // When Excel itself is in R1C1 mode, the extra state flag is applied for the run;
                // otherwise 0 applies no flag.
                using (new ExcelState(App.ExcelApp.ReferenceStyle == XlReferenceStyle.xlR1C1
                            ? StateFlags.NoTranslatingR1C1URef : 0)) {
                    // The using disposes CellState even if processing throws, so the root cell
                    // gets its original formula and number format back. EvaluateFormula's precise
                    // path relies on _cellState, which is assigned only here.
                    using (_cellState = new CellState(this)) {
                        _root = new Element(_formula,
                                            FormulaType == FormulaType.Constant,
                                            pc);
                        _root.Process(this);
                    }
                }
                // Runs after the cell has been restored, then notifies the tree view that the root
                // node changed.
                BuildR1C1IfNeeded();
                OnNodesChanged(new Aga.Controls.Tree.TreeModelEventArgs(
                                    Aga.Controls.Tree.TreePath.Empty,
                                    new[] { _root }));
                return null;
            });
            if (action.Status == ActionStatus.Cancel) {
                _root = oldRoot;
                MayBeImprecise = oldMayBeImprecise;
            }
        }

        public object EvaluateFormula(string formula,
                                        bool forceQuickEvaluation, bool isConstantNumber,
                                        bool arrayContext,
                                        out bool precise) {
            // Precise evaluation needs both a precise-mode run and a caller that does not force
            // the quick path; the out value reports which path was actually used.
            precise = _preciseMode && !forceQuickEvaluation;
            if (precise) {
                _cellState.Save();
                if (formula[0] != '=')
                    formula = "=" + formula;
                try {
                    // General format keeps the result from being read back as text; a failure to
                    // set it is ignored.
                    _rootCell.NumberFormat = "General";
                } catch { }
                try {
                    if (arrayContext) {
                        // An array formula cannot be written into a merged cell, so that case
                        // falls back to the quick path.
                        if (MergedCell)
                            precise = false;
                        else
                            ExcelRange.SetArrayFormulaA1(RootRange, formula);
                    } else
                        ExcelRange.SetFormulaA1(_rootCell, formula);
                } catch {
                    // Any failure writing the formula also falls back to the quick path.
                    precise = false;
                }
            }
            if (precise) {
                object value = _rootCell.Value;
                // A result that spills, or shows a #SPILL! error, is reported as an empty object
                // array instead of the cell's value.
                return App.IsSpillingSupported
                        && (((dynamic)_rootCell).HasSpill
                            || ExcelValue.AsCVError(value) == CVErr.ErrSpill)
                    ? new object[0]
                    : value;
            }
            double number;
            // Constant numbers skip Excel and are parsed with the invariant culture, e.g. "1.5E3"
            // gives 1500.
            if (isConstantNumber
                    && double.TryParse(formula, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out number))
                return number;
            // Application.Evaluate accepts at most 255 characters, so longer formulas have line
            // breaks and spaces filtered out to try to fit.
            if (formula.Length > 255)
                formula = ParsingHelpers.FilterChars(formula, "\n\r ", true, false, true);
            // The quick path may receive a formula already prefixed by a failed precise attempt,
            // hence the second check.
            if (formula[0] != '=')
                formula = '=' + formula;
            object evaluated = App.ExcelApp.Evaluate(formula);
            // A reference result is turned into its values so callers get data rather than a
            // Range.
            if (evaluated is Range range)
                evaluated = range.Value;
            return evaluated;
        }
    }
}
