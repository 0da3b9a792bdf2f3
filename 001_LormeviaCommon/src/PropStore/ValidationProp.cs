/*
 * Reads the data validation rule of a range into plain properties and recreates it on another
 * range. TryToDerive succeeds when the range has one readable rule or none. For a mixed range it
 * fails and caches the cells that carry validation, which Split then reuses to break the range
 * into pieces that derive on their own. ApplyProp deletes whatever validation the target had, then
 * adds the stored rule with its formulas translated from the source location to the target.
 * GetDescription and GetFormulaTitles turn the stored type and operator into display text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using XlDVType = Microsoft.Office.Interop.Excel.XlDVType;

namespace Lormevia.Common.PropStore;

public sealed class ValidationProp : RangeProp
{
    /// <summary>
    /// Value starts as true and is set to true again whenever no validation is found.
    /// </summary>
    public ValidationProp(FormulaTranslator translator)
    {
        Value = true;
        _translator = translator;
    }

    [MemberNotNullWhen(true, nameof(Formula1), nameof(Formula2))]
    public bool HasValidation
    {
        get => fa;
        set => fa = value;
    }

    public XlDVType Type { get; set; }
    public XlDVAlertStyle AlertStyle { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorTitle { get; set; }
    public string? Formula1 { get; set; }
    public string? Formula2 { get; set; }
    public FormulaStyle FormulaStyle { get; set; }
    public bool IgnoreBlank { get; set; }
    public int IMEMode { get; set; }
    public bool InCellDropdown { get; set; }
    public string? InputMessage { get; set; }
    public string? InputTitle { get; set; }
    public XlFormatConditionOperator Operator { get; set; }
    public bool ShowError { get; set; }
    public bool ShowInput { get; set; }
    public bool Value { get; private set; }

    public override RangeProp New() => new ValidationProp(_translator);

    /// <summary>
    /// Copies every stored setting, the source range and the translator; the validation-cell cache
    /// is not copied.
    /// </summary>
    public override RangeProp Clone() => new ValidationProp(_translator)
    {
        DerivedFrom = DerivedFrom,
        HasValidation = HasValidation,
        Type = Type,
        AlertStyle = AlertStyle,
        ErrorMessage = ErrorMessage,
        ErrorTitle = ErrorTitle,
        Formula1 = Formula1,
        Formula2 = Formula2,
        FormulaStyle = FormulaStyle,
        IgnoreBlank = IgnoreBlank,
        IMEMode = IMEMode,
        InCellDropdown = InCellDropdown,
        InputMessage = InputMessage,
        InputTitle = InputTitle,
        Operator = Operator,
        ShowError = ShowError,
        ShowInput = ShowInput,
        Value = Value
    };

    /// <summary>
    /// Compares the seventeen rule settings but not DerivedFrom or the cache, so the same rule read
    /// from different ranges compares equal.
    /// </summary>
    public override bool Equals(RangeProp? other) => other is ValidationProp vp &&
                                                     HasValidation == vp.HasValidation &&
                                                     Type == vp.Type &&
                                                     AlertStyle == vp.AlertStyle &&
                                                     ErrorMessage == vp.ErrorMessage &&
                                                     ErrorTitle == vp.ErrorTitle &&
                                                     Formula1 == vp.Formula1 &&
                                                     Formula2 == vp.Formula2 &&
                                                     FormulaStyle == vp.FormulaStyle &&
                                                     IgnoreBlank == vp.IgnoreBlank &&
                                                     IMEMode == vp.IMEMode &&
                                                     InCellDropdown == vp.InCellDropdown &&
                                                     InputMessage == vp.InputMessage &&
                                                     InputTitle == vp.InputTitle &&
                                                     Operator == vp.Operator &&
                                                     ShowError == vp.ShowError &&
                                                     ShowInput == vp.ShowInput &&
                                                     Value == vp.Value;

    /// <summary>
    /// Folds the same settings in the same order as Equals; strings go through the default
    /// comparer, so a null string hashes without throwing.
    /// </summary>
    public override int GetHashCode()
    {
        var strings = EqualityComparer<string?>.Default;
        int hash = 1791935980;
        hash = hash * -1521134295 + HasValidation.GetHashCode();
        hash = hash * -1521134295 + Type.GetHashCode();
        hash = hash * -1521134295 + AlertStyle.GetHashCode();
        hash = hash * -1521134295 + strings.GetHashCode(ErrorMessage);
        hash = hash * -1521134295 + strings.GetHashCode(ErrorTitle);
        hash = hash * -1521134295 + strings.GetHashCode(Formula1);
        hash = hash * -1521134295 + strings.GetHashCode(Formula2);
        hash = hash * -1521134295 + FormulaStyle.GetHashCode();
        hash = hash * -1521134295 + IgnoreBlank.GetHashCode();
        hash = hash * -1521134295 + IMEMode.GetHashCode();
        hash = hash * -1521134295 + InCellDropdown.GetHashCode();
        hash = hash * -1521134295 + strings.GetHashCode(InputMessage);
        hash = hash * -1521134295 + strings.GetHashCode(InputTitle);
        hash = hash * -1521134295 + Operator.GetHashCode();
        hash = hash * -1521134295 + ShowError.GetHashCode();
        hash = hash * -1521134295 + ShowInput.GetHashCode();
        hash = hash * -1521134295 + Value.GetHashCode();
        return hash;
    }

    public override bool TryToDerive(FastRange? range)
    {
        var validation = range?.ExcelRange?.Validation;
        if (validation is null)
            return false;

        // ok has three states: true means one readable rule, false means no validation, and null
        // means undecided, which ends in returning false so the store splits the range.
        bool? ok = null;
        try
        {
            // Any exception while reading Type leaves ok null.
            Type = (XlDVType)validation.Type;
            ok = true;
        }
        catch
        {
            // ignored
        }

        if (ok is null && range!.Area == 1) // If there is no validation, cannot check for "HasValidation" directly unless we know we have 1 cell
            ok = false;

        if (ok is null)
            try
            {
                // The cells found are cached with the range they came from, so Split on this same
                // instance can reuse them; finding some leaves ok null.
                _validationCells = range!.ExcelRange!.SpecialCells(XlCellType.xlCellTypeAllValidation);
                _validationCellsRange = range;
            }
            catch (COMException ex) when (ex.HResult == -2146827284)
            {
                // This specific COM error is taken to mean the range has no validated cells, so
                // the range derives as having no validation.
                ok = false;
            }
            catch
            {
                // ignored
            }

        // Any other failure also leaves the range undecided.
        if (ok is null)
            return false;

        HasValidation = ok.Value;

        if (HasValidation)
        {
            // The remaining settings are read only when the range holds one rule.
            AlertStyle = (XlDVAlertStyle)validation.AlertStyle;
            ErrorMessage = validation.ErrorMessage;
            ErrorTitle = validation.ErrorTitle;
            Formula1 = validation.Formula1;
            Formula2 = validation.Formula2;
            // The formulas are recorded with the application's current reference style and the
            // flag true; ApplyProp translates them from this style to the same reference style
            // with the flag false.
            FormulaStyle = new FormulaStyle(App.ExcelApp.ReferenceStyle, true);
            IgnoreBlank = validation.IgnoreBlank;
            IMEMode = validation.IMEMode;
            InCellDropdown = validation.InCellDropdown;
            InputMessage = validation.InputMessage;
            InputTitle = validation.InputTitle;
            Operator = (XlFormatConditionOperator)validation.Operator;
            ShowError = validation.ShowError;
            ShowInput = validation.ShowInput;
            Value = validation.Value;
        }
        else
        {
            Value = true;
        }

        // DerivedFrom becomes this part's key in the store and the origin used when formulas are
        // translated.
        DerivedFrom = range;
        return true;
    }

    /// <summary>
    /// Breaks a mixed range into the areas of validated cells and the parts without validation;
    /// each validated area that still cannot be read as one rule is broken into single cells.
    /// </summary>
    public override List<FastRange>? Split(FastRange range, ISheetContext context)
    {
        _ = context;
        if (range.ExcelRange is null)
            return null;
        // The cache filled by TryToDerive is reused only for an equal range; otherwise the cells
        // are looked up again, and any failure makes the split fail.
        if (_validationCells is null || !range.Equals(_validationCellsRange))
        {
            try
            {
                _validationCells = range.ExcelRange.SpecialCells(XlCellType.xlCellTypeAllValidation);
            }
            catch
            {
                return null;
            }

            _validationCellsRange = range;
        }

        var result = new List<FastRange>();
        using var enu = new FastRangeStore(_validationCells).GetEnumerator();
        while (enu.MoveNext())
        {
            var area = enu.Current;
            bool ok = false;
            try
            {
                // This is the same test as in TryToDerive: an area whose Type can be read holds
                // one rule.
                _ = area.ExcelRange!.Validation.Type;
                ok = true;
            }
            catch
            {
                // ignored
            }

            if (ok)
                result.Add(area);
            else
                result.AddRange(area.Cells(CellContentOptions.Nothing, false)
                    .Select(c => area.SingleCell(c)));
        }

        // The cells without validation are split off too, so their state is stored as well.
        result.AddRange(new FastRangeStore(_validationCells).GetNonIntersectingParts(range));
        return result;
    }

    protected override void ApplyProp(FastRange range)
    {
        var r = range.ExcelRange;
        if (r is null)
            throw new UnexpectedException("Range no longer accessible");
        var validation = r.Validation;
        // Deleting first leaves the target with exactly the stored state; when HasValidation is
        // false this delete is all that happens.
        validation.Delete();
        if (HasValidation)
        {
            // ReSharper disable AssignNullToNotNullAttribute
            // ReSharper disable PossibleNullReferenceException
            // ReSharper disable once InconsistentNaming
            var f1 = Formula1;
            // ReSharper disable once InconsistentNaming
            var f2 = Formula2;

            if (!string.IsNullOrEmpty(f1) || !string.IsNullOrEmpty(f2))
            {
                if (DerivedFrom == null)
                    throw new UnexpectedException("Validation object has not been derived");

                // Formulas are rebased from the top-left cell of the source part to the top-left
                // cell of the target, so their references move with the copy. Empty formulas are
                // passed on unchanged.
                var context = new SheetContext(DerivedFrom);
                var toStyle = new FormulaStyle(App.ExcelApp.ReferenceStyle, false);
                if (!string.IsNullOrEmpty(f1))
                    f1 = _translator(f1, FormulaStyle, FormulaType.Regular, context,
                        DerivedFrom.Rectangle.Location, toStyle, range.Rectangle.Location);
                if (!string.IsNullOrEmpty(f2))
                    f2 = _translator(f2, FormulaStyle, FormulaType.Regular, context,
                        DerivedFrom.Rectangle.Location, toStyle, range.Rectangle.Location);
            }
            // ReSharper restore PossibleNullReferenceException
            // ReSharper restore AssignNullToNotNullAttribute

            validation.Add(Type, AlertStyle, Operator, f1, f2);
            // Add takes only the type, alert style, operator and formulas, so the other settings
            // are set on the new rule after it.
            validation.ErrorMessage = ErrorMessage;
            validation.ErrorTitle = ErrorTitle;
            validation.IgnoreBlank = IgnoreBlank;
            validation.IMEMode = IMEMode;
            validation.InCellDropdown = InCellDropdown;
            validation.InputMessage = InputMessage;
            validation.InputTitle = InputTitle;
            validation.ShowError = ShowError;
            validation.ShowInput = ShowInput;
        }
    }

    /// <summary>
    /// Builds a short label from the stored rule, passing each English piece through the caller's
    /// translator.
    /// </summary>
    public string GetDescription(Func<string, string> translator)
    {
        if (!HasValidation)
            return translator("None");

        // Both tables are checked even for list and custom rules, so an operator missing from
        // OperatorNames gives "Not supported" for those too.
        if (!TypeNames.ContainsKey(Type) || !OperatorNames.ContainsKey(Operator))
            return translator("Not supported");

        if (Type is XlDVType.xlValidateCustom or XlDVType.xlValidateList)
            return translator(TypeNames[Type]);

        // Example: a whole number rule with xlBetween gives translator("Whole number") + " " +
        // translator("between").
        return translator(TypeNames[Type]) + " " + translator(OperatorNames[Operator].ToLower());
    }

    /// <summary>
    /// Returns labels for the formula inputs the stored operator uses. Example: a decimal rule with
    /// xlLess gives ("Maximum", null), and with xlEqual it gives ("Value", null). List and custom
    /// rules give one fixed label. A type outside the switch leaves every name null.
    /// </summary>
    public (string? firstName, string? secondName) GetFormulaTitles()
    {
        if (!HasValidation)
            return (null, null);

        string? firstName = null;
        string? secondName = null;
        string? name = null;
        switch (Type)
        {
            case XlDVType.xlValidateWholeNumber:
            case XlDVType.xlValidateDecimal:
                name = "Value";
                firstName = "Minimum";
                secondName = "Maximum";
                break;
            case XlDVType.xlValidateTextLength:
                name = "Length";
                firstName = "Minimum";
                secondName = "Maximum";
                break;
            case XlDVType.xlValidateDate:
                name = "Date";
                firstName = "Start date";
                secondName = "End date";
                break;
            case XlDVType.xlValidateTime:
                name = "Time";
                firstName = "Start time";
                secondName = "End time";
                break;
            case XlDVType.xlValidateList:
                return ("Source", null);
            case XlDVType.xlValidateCustom:
                return ("Formula", null);
        }

        switch (Operator)
        {
            case XlFormatConditionOperator.xlBetween:
            case XlFormatConditionOperator.xlNotBetween:
                return (firstName, secondName);
            case XlFormatConditionOperator.xlGreater:
            case XlFormatConditionOperator.xlGreaterEqual:
                return (firstName, null);
            case XlFormatConditionOperator.xlLess:
            case XlFormatConditionOperator.xlLessEqual:
                return (secondName, null);
            default:
                return (name, null);
        }
    }

    /// <summary>
    /// Set by TryToDerive or Split: the Excel cells with validation found inside
    /// _validationCellsRange.
    /// </summary>
    private Microsoft.Office.Interop.Excel.Range? _validationCells;
    private FastRange? _validationCellsRange;
    private bool fa; // Rider no longer complains about "write only" fields with these names
    /// <summary>
    /// Called with a formula, its style and type, a context, the source origin, the target style
    /// and the target origin, and returns the rewritten formula.
    /// </summary>
    private readonly FormulaTranslator _translator;

    /// <summary>
    /// The keys of both tables decide what GetDescription supports; the strings are passed to the
    /// caller's translator.
    /// </summary>
    private static readonly Dictionary<XlDVType, string> TypeNames = new()
    {
        { XlDVType.xlValidateWholeNumber, "Whole number" },
        { XlDVType.xlValidateDecimal, "Decimal" },
        { XlDVType.xlValidateTextLength, "Text length" },
        { XlDVType.xlValidateDate, "Date" },
        { XlDVType.xlValidateTime, "Time" },
        { XlDVType.xlValidateList, "List" },
        { XlDVType.xlValidateCustom, "Formula" }
    };

    private static readonly Dictionary<XlFormatConditionOperator, string> OperatorNames = new()
    {
        { XlFormatConditionOperator.xlBetween, "Between" },
        { XlFormatConditionOperator.xlNotBetween, "Not between" },
        { XlFormatConditionOperator.xlEqual, "Equals to" },
        { XlFormatConditionOperator.xlNotEqual, "Does not equal to" },
        { XlFormatConditionOperator.xlGreater, "Greater than" },
        { XlFormatConditionOperator.xlLess, "Less than" },
        { XlFormatConditionOperator.xlGreaterEqual, "Greater than or equal to" },
        { XlFormatConditionOperator.xlLessEqual, "Less than or equal to" }
    };
}
