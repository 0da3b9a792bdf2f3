/*
 * Builds a tree of formula elements for one selected Excel cell or range and serves it to a tree
 * view. The constructor reads the root cell's formula in invariant A1 style and classifies it. It
 * derives any data validation, then parses and processes the root Element inside a stoppable long
 * action. During processing, elements call back into EvaluateFormula. In precise mode that method
 * writes each subformula into the root cell and reads the result; otherwise it asks Excel to
 * evaluate the text directly. CellState records the cell's state on the first precise evaluation
 * and restores formula and formats when processing ends. The display formula is then built and
 * checked against Excel's own rendering.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;

using Lormevia.Common;
using Lormevia.Common.PropStore;
using Lormevia.Controls;

using log4net;

using Range = Microsoft.Office.Interop.Excel.Range;
using XlReferenceStyle = Microsoft.Office.Interop.Excel.XlReferenceStyle;

namespace IxnoLor.Features.Formulas.Explorer {
  internal partial class Model : TreeModel<Element>, IProcessingContext {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Throws OperationCanceledException when LongAction.Run returns false, so a model that is
    /// constructed always has a processed root.
    /// </summary>
    public Model(SelectionLaunch sl, bool preciseMode) {
      LaunchParams = sl;
      RootCell = sl.RootRange[1, 1];
      RootRange = new FastRange(sl.RootRange);
      ActiveCell = new FastRange(sl.ActiveCell);

      // True only for a multi-cell root range that is also the first source of the launch.
      EntireArray = RootRange.Area > 1 && sl.Sources.First() == RootRange;
      // A merged cell's merge area address differs from its own address, while an unmerged cell's
      // merge area is the cell itself.
      _isMergedCell = RootCell.MergeArea.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing] != RootCell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];

      // Falls back to Excel's current reference style and the local-formulas option when the
      // launch gives no style.
      _displayStyle = sl.FormulaStyle ?? new FormulaStyle(App.ExcelApp.ReferenceStyle, ExplorerOptions.ShowLocalFormulas);
      if (!App.Excel.DynamicArrays) {
        App.ExcelApp.Evaluate("1"); // fix required for 2021 static arrays (sometimes legacy array formulas evaluate wrong value)
      }
      FormulaStyle = FormulaStyle.InvariantA1; // we're safe to do this now (because array problem was fixed above)
      FormulaStyle style = FormulaStyle;
      // The style goes through a local because a property cannot be passed by ref.
      Formula = (string)RootCell.GetFormula(ref style);

      FormulaType type = sl.FormulaType;
      // A Normal formula is demoted to Data when its text is blank or lacks a leading '='. It is
      // also demoted when the cell's value is the same string as the formula text, as with a
      // text-formatted cell that shows "=A1" literally.
      if (type == FormulaType.Normal) {
        if (string.IsNullOrWhiteSpace(Formula) || Formula[0] != '=') {
          type = FormulaType.Data;
        } else {
          string val = RootCell.SafeValue() as string;
          if (val != null && val == Formula) {
            type = FormulaType.Data;
          }
        }
      }
      FormulaType = type;

      Validation = new ValidationProp(TranslateFormula);
      // Validation is kept only when derivation succeeds and the cell actually carries a rule.
      if (!Validation.TryToDerive(new FastRange(RootCell)) || !Validation.HasValidation) {
        Validation = null;
      }

      _preciseMode = preciseMode;

      if (!LongAction<LongActionInfo>.Run(new LongActionInfo("Analyzing formula...") { Stoppable = true }, 5000, ps => {
        // Stored so that element processing can observe stop and cancel requests.
        StopToken = ps.Stop;
        CancelToken = ps.Cancel;

        // In R1C1 mode, the reference style is set to A1 and restored around processing.
        using (var state = new ExcelState(App.ExcelApp.ReferenceStyle == XlReferenceStyle.xlR1C1 ?
          StateFlags.A1ReferenceStyle : 0))
        using (var cellState = _cellState = new CellState(this)) {
          _root = new Element(Formula, FormulaStyle, new SheetContext(RootRange), FormulaType);
          _root.Process(this);
        }
        return true;
      }))
        throw new OperationCanceledException();

      // Runs after the long action because it needs the processed root.
      BuildDisplayFormula();
    }

    private CellState _cellState;
    private readonly bool _preciseMode;
    private Element _root;
    private readonly bool _isMergedCell;

    public Range RootCell { get; }
    public CancellationToken StopToken { get; private set; }
    public CancellationToken CancelToken { get; private set; }

    public bool MayBeImprecise { get; private set; }
    /// <summary>
    /// Called by elements when a computed value may not match what Excel would show.
    /// </summary>
    public void SignalMaybeImprecise() {
      MayBeImprecise = true;
    }

    public bool PreciseMode   { get { return _preciseMode; }               }
    /// <summary>
    /// Throws if accessed before processing has assigned the root.
    /// </summary>
    public override Element Root {
                                  get {
                                    if (_root == null)
                                      throw new UnexpectedException("Invalid formula model");
                                    return _root;
                                  }
                                }

    public FormulaType FormulaType { get; }
    public bool EntireArray        { get; set; }

    public string Formula          { get; } // foreign = Excel invariant, local = DisplayStyle
    public string DisplayFormula   { get { return _root?.DisplayFormula; } } // foreign = Excel invariant, local = DisplayStyle
    public bool DisplayFormulaCorrect { get; private set; }
    /// <summary>
    /// Setting an equal style does nothing; any other value rebuilds the display formula
    /// immediately.
    /// </summary>
    public FormulaStyle DisplayStyle {
      get { return _displayStyle; }
      set {
        if (value == _displayStyle)
          return;

        _displayStyle = value;

        BuildDisplayFormula();
      }
    }
    public SelectionLaunch LaunchParams { get; }

    /// <summary>
    /// Builds the display text, then reads the same cell from Excel in the same style and compares
    /// the two. If the read fails, the failure is only logged and DisplayFormulaCorrect stays true.
    /// A mismatch clears the flag, logs the error and shows a message box. PrepareToDisplay runs on
    /// every path that does not throw.
    /// </summary>
    private void BuildDisplayFormula() {
      if (_root == null)
        throw new UnexpectedException("Model isn't valid.");

      _root.BuildDisplayFormula(_displayStyle, RootRange.Rectangle.Location, default(Point));
      DisplayFormulaCorrect = true;
      string formula = null;
      try {
        if (!App.Excel.DynamicArrays) {
          App.ExcelApp.Evaluate("1"); // fix required for 2021 static arrays (sometimes legacy array formulas evaluate wrong value)
        }
        formula = (string)RootCell.GetFormula(ref _displayStyle);
      }
      catch(Exception exc) {
        log.Warn($"Could not check display formula in style {_displayStyle}", exc); // hm...how can that even happen?!
      }
      if (formula != null && _root.DisplayFormula != formula) {
        DisplayFormulaCorrect = false;
        string msg = $"ormula check has failed in style {_displayStyle}: needed '{formula}', got '{_root.DisplayFormula}'";
        msg += "\n\nPlease send a screenshot of this message to support@vendor.example.";
        if (_displayStyle.IsLocal)
          msg = @"Local language f" + msg + "\n\nYou can avoid this problem by disabling 'Show formulas in local language' in Excel Ribbon > Lormevia tab > Formula Explorer > Options.";
        else
          msg = @"F" + msg;
        log.Error(msg);
        MessageBox.Show(msg, App.NameAndVersion, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }

      _root.PrepareToDisplay(_displayStyle);
    }

    /// <summary>
    /// Precise evaluation needs an active CellState, so it only works while the constructor's
    /// processing runs. The first precise call saves the cell's state. The subformula is then
    /// written into the root cell, or across the root range in array context, and the active cell's
    /// value is read back. A failed write, or a merged cell in array context, drops to the quick
    /// path and reports precise as false.
    /// </summary>
    public object EvaluateFormula(string formula, bool forceQuickEvaluation, bool isConstantNumber, bool arrayContext, out bool precise) {
      precise = _preciseMode && !forceQuickEvaluation;
      if (precise) {
        if (_cellState == null)
          throw new UnexpectedException("Attempted to evaluate precisely outside of the processing context");

        _cellState.Save();

        // Returns Excel's #VALUE! code while precise stays true.
        if (formula.Length == 0)
          return (int)CVErr.Value;

        if (formula[0] != '=')
          formula = '=' + formula;

        // Ensures that every implicit intersection evaluates into 1 number, instead of GBs of
        // precomputed numbers from the sheet.
        try { RootCell.NumberFormat = "General"; } catch { }
        try {
          // Array context writes the formula over the whole root range so array results spill into
          // it.
          if (arrayContext) {
            if (_isMergedCell)
              precise = false; // it makes no sense to attempt this on merged cells (hopefully it never crashes on them)
            else
              RootRange.ExcelRange.SetArrayFormulaA1(formula, false);
          }
          else
            RootCell.SetFormulaA1(formula, false);
        }
        catch {
          precise = false;
        }
      }
      if (precise) {
        var val = ActiveCell.ExcelRange.SafeValue();
        // A spill error under dynamic arrays is reported as an empty array.
        if (App.Excel.DynamicArrays && val.AsCVError() == CVErr.Spill) {
          return new object[0]; // fix for dynamic arrays hiding/vanishing
        }
        return val;
      }

      // Constant numbers skip Excel entirely; for example "1.5E3" parses to 1500.
      if (isConstantNumber && double.TryParse(formula, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
        return number;
      // Filters out line breaks and spaces so long formulas have a chance to fit
      // Application.Evaluate's 255-character limit.
      if (formula.Length > 255)
        formula = formula.FilterChars("\n\r ", true, false, true, App.Excel.InvariantLocale); // fix for EXCEED.XLSM :-/
      // The length check matters because an empty formula can reach this point on the quick path.
      if (formula.Length > 0 && formula[0] != '=')
        formula = '=' + formula;

      object result;
      try {
        result = App.ExcelApp.Evaluate(formula);
      }
      catch (COMException) {
        // bad references, old-style VBA UDFs (not created by us), etc.
        result = (int)CVErr.Value;
      }
      // Reference formulas such as "=A1:B2" make Evaluate return a Range, which is turned into its
      // values.
      if (result is Range resultRange)
        result = resultRange.SafeValue();
      return result;
    }

    /// <summary>
    /// A node with a linked child is never a leaf, whatever the base model says.
    /// </summary>
    public override bool IsLeaf(TreePath treePath) {
      var e = (Element) treePath.LastNode;

      if (e.LinkedChild != null)
        return false;

      return base.IsLeaf(treePath);
    }

    /// <summary>
    /// The linked child replaces the base children entirely, so the node shows exactly one child.
    /// </summary>
    public override IEnumerable GetChildren(TreePath treePath) {
      var e = (treePath.LastNode as Element)?.LinkedChild;
      if (e != null)
        return new object[] { e };
      return base.GetChildren(treePath);
    }

    // transforms a formula from one A1/R1C1 style to another, returns the original formula when no translation is needed
    public static FormulaTranslator FormulaTranslator => TranslateFormula;

    public static string TranslateFormula(string formula, FormulaStyle style, FormulaType type, ISheetContext context, Point location, FormulaStyle toStyle, Point toLocation) {
      // The && binds tighter than ||. As a result, the formula is returned unchanged only when no
      // conversion is needed and either the location is the same or the target is R1C1. An A1
      // formula moved from B2 to C3 in the same style is still re-parsed to shift its relative
      // references.
      if (string.IsNullOrEmpty(formula) || type == FormulaType.Data || !formula.StartsWith("=") || (style == toStyle || (style.IsR1C1 == toStyle.IsR1C1 && !App.Excel.LocalFormulasDifferent)) && (location == toLocation || toStyle.IsR1C1))
        return formula;

      var e = new Element(formula, style, context, type);
      e.BuildDisplayFormula(toStyle, toLocation, location);
      return e.DisplayFormula;
    }

    /// <summary>
    /// Holds the root cell's formatting and formula for one processing pass and puts them back on
    /// Dispose.
    /// </summary>
    private class CellState : IDisposable {
      private readonly Model _model;
      private ExcelState _state;
      private string _numberFormatLocal;

      public CellState(Model model) {
        _model = model;
      }

      /// <summary>
      /// Only the first call captures anything; later calls keep the original snapshot.
      /// </summary>
      public void Save() {
        if (_state != null)
          return;

        _state = new ExcelState(StateFlags.Style | StateFlags.NumberFormat | StateFlags.NumberFormatLocal | StateFlags.HorizontalAlignment | StateFlags.BorderLineStyle);
        _numberFormatLocal = _model.RootCell.NumberFormatLocal as string;
      }

      /// <summary>
      /// Alignment is restored first, then the formula, then the local number format. Both the
      /// ExcelState disposal and the reset to null happen in the finally block, so a second Dispose
      /// is a no-op.
      /// </summary>
      public void Dispose() {
        if (_state == null)
          return;

        try {
          _state.Restore(StateFlags.HorizontalAlignment);

          var rootCell = _model.RootCell;
          bool isSpillOrStatic = _model.FormulaType == FormulaType.SpillFormula || _model.FormulaType == FormulaType.StaticArray;
          if (isSpillOrStatic) {
            // Setting the array formula directly on the DA causes a bug in excel: if we move a range of cells off of an array's spill range, the array gets deleted and put on the cell.
            // Solution: first empty the spill range.
            if (rootCell.HasArray is bool hasArray && hasArray) {
              rootCell.CurrentArray.ClearContents();
            }
            rootCell.SetFormulaA1(_model.Formula, false, FormulaType.Normal);
          }
          else {
            // Fix for Excel's bug with some leaf formulas (for example: pointing to CELL-restricted type validations)
            // it was turning non-array formulas into array formulas that hid everything else
            bool arrayRestore = ((string)rootCell.GetFormulaA1(false)) != _model.Formula;
            // The formula is also rewritten when its text matches but its array state disagrees
            // with whether the formula type is CSE.
            if (!arrayRestore && rootCell.HasArray != (_model.FormulaType == FormulaType.CSEArrayFormula)) {
              arrayRestore = true;
            }
            if (arrayRestore) {
              if (_model.FormulaType == FormulaType.CSEArrayFormula)
                _model.RootRange.ExcelRange.SetArrayFormulaA1(_model.Formula, false); // now cells that have big conditional formatting, need this too!
              else
                rootCell.SetFormulaA1(_model.Formula, false, FormulaType.Normal);
            }
          }

          var currentLocalNumberFormat = rootCell.NumberFormatLocal as string;
          // A null local format on either side leaves the current format untouched.
          if (currentLocalNumberFormat != _numberFormatLocal && currentLocalNumberFormat != null && _numberFormatLocal != null) {
            rootCell.NumberFormatLocal = _numberFormatLocal;
          }

        } finally {
          _state.Dispose();
          _state = null;
        }
      }
    }
  }
}
