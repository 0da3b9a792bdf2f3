/*
 * Turns a criterion such as ">=10" or "a*" into a kind, a comparison operator and a normalized
 * value, then tests values against it under the ordering rules chosen by MatchStyle. Reset does
 * the parsing, and the instance IsMatch does the comparison. MatchByOrder turns a three-way
 * comparison result into a verdict for the operator. The static IsMatch keeps one cached instance
 * and re-parses only the criterion when style and default comparison are unchanged, rebuilding it
 * otherwise. Values no branch handles match only under "not equal".
 */
using System;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer;

/// <summary>
///     A class implementing Excel's method of matching an object with a generic criterion.
/// </summary>
internal class MatchCriterion
{
    /// <summary>
    ///     The type of the criterion
    /// </summary>
    private enum CriterionType
    {
        /// <summary>
        /// Nothing marks an unusable criterion: IsValid is false and every value fails to match.
        /// </summary>
        Nothing = 0,
        String = 1,
        Number = 2,
        Regex = 3, // Any string containing ? and * unescaped
        Boolean = 4,
        CVError = 5, // One of #Ref!, #Div/0!, Value!, #Name?, #NUM!, #NA
        Empty = 6
    }

    /// <summary>
    ///     A method evaluating whether a value matches Excel's criterion, optionally using an explicitly provided pattern
    ///     without an operator.
    /// </summary>
    public static bool IsMatch(object value, object criterion, MatchStyle style,
        ValueComparison defaultComparison = ValueComparison.Equal)
    {
        // Style and default comparison are readonly, so a change in either needs a new instance.
        // Otherwise Reset overwrites all per-criterion state.
        if (_singleton is null || (_singleton._style != style) || (_singleton._defaultComparison != defaultComparison))
        {
            _singleton = new MatchCriterion(criterion, style, defaultComparison);
        }
        else
        {
            _singleton.Reset(criterion);
        }

        return _singleton.IsMatch(value);
    }

    /// <summary>
    ///     Reports whether the object representing the criteria is valid.
    /// </summary>
    public bool IsValid => _type != CriterionType.Nothing;

    /// <summary>
    ///     Reports the string representing the criteria
    /// </summary>
    public object Criterion(ExcelLocale locale)
    {
        // For a non-equality operator, the operator text comes before the value as text. For a
        // Regex criterion the value is the converted pattern rather than the typed text, and for
        // Empty the returned value is null.
        if (_comparison != ValueComparison.Equal)
        {
            return ParsingHelpers.ValueComparisonToString(_comparison) + ExcelValue.AsString(_criterion, locale);
        }

        return _criterion;
    }

    public MatchCriterion(object criterion, MatchStyle style,
        ValueComparison defaultComparison = ValueComparison.Equal)
    {
        _style = style;
        _defaultComparison = defaultComparison;
        Reset(criterion);
    }

    /// <summary>
    ///     Resets a MatchCriterion object for another use.
    /// </summary>
    public void Reset(object criterion)
    {
        // All per-criterion fields are cleared first, so nothing from a previous criterion
        // survives reuse through the static IsMatch.
        _type = CriterionType.Nothing;
        _comparison = _defaultComparison;
        _criterion = null;

        // Null is considered as an empty string
        if ((criterion == null) && ((_style == MatchStyle.MatchEmptyCells) || (_style == MatchStyle.FormulaComparison)))
        {
            _type = CriterionType.Empty;
            return;
        }

        // A null criterion under the remaining styles becomes the number zero. Decimal is held as
        // double so that IsMatch can cast _criterion to double.
        if ((criterion == null) || (criterion is double) || (criterion is decimal))
        {
            _type = CriterionType.Number;
            _criterion = Convert.ToDouble(criterion ?? 0);
        }
        else if (criterion is string text && _style == MatchStyle.MatchCriteria)
        {
            // The first two characters should be checked first
            string s;

            // Two-character operators are tested before one-character ones, so ">=5" is not read
            // as ">" with operand "=5". A leading "=" keeps the default comparison, and text
            // without an operator is taken whole.
            if (text.Length == 0)
            {
                s = text;
            }
            else if (text[0] == '=')
            {
                s = text.Substring(1);
            }
            else if (text.Length > 1 && (text[0] == '>') && (text[1] == '='))
            {
                _comparison = ValueComparison.NotLessThan;
                s = text.Substring(2);
            }
            else if (text.Length > 1 && (text[0] == '<') && (text[1] == '='))
            {
                _comparison = ValueComparison.NotGreaterThan;
                s = text.Substring(2);
            }
            else if (text.Length > 1 && (text[0] == '<') && (text[1] == '>'))
            {
                _comparison = ValueComparison.NotEqual;
                s = text.Substring(2);
            }
            else if (text[0] == '>')
            {
                _comparison = ValueComparison.GreaterThan;
                s = text.Substring(1);
            }
            else if (text[0] == '<')
            {
                _comparison = ValueComparison.LessThan;
                s = text.Substring(1);
            }
            else
            {
                s = text;
            }

            var cvError = CVErrHelpers.FromString(s, App.Excel.UserLocale);

            // An ordering operator with nothing after it, such as ">" alone, leaves the criterion
            // invalid. By contrast, "=" or "<>" alone go on to match against empty text.
            if (s.Length == 0 && _comparison != ValueComparison.Equal && _comparison != ValueComparison.NotEqual)
            {
                _type = CriterionType.Nothing;
                _criterion = s;
            }
            else if (cvError != default)
            {
                _type = CriterionType.CVError;
                _criterion = (int)cvError;
            }
            else if (App.Excel.UserLocale.TryParseNumber(s, out double d))
            {
                _type = CriterionType.Number;
                _criterion = d;
            }
            else if (App.Excel.UserLocale.TryParseDate(s, out var dt))
            {
                _type = CriterionType.Number;

                try
                {
                    // A parsed date outside the OLE Automation range makes ToOADate throw, and the
                    // operand then falls back to plain text.
                    _criterion = dt.ToOADate();
                }
                catch (OverflowException)
                {
                    _type = CriterionType.String;
                    _criterion = s;
                }
            }
            else
            {
                // Keywords TRUE and FALSE should be recognized, too
                var result = ExcelValue.StringAsBoolean(s, App.Excel.UserLocale);

                if (result.HasValue)
                {
                    _type = CriterionType.Boolean;
                    _criterion = result.Value;
                }
                else
                {
                    // Wildcards count only with "=" or "<>". With an ordering operator, "a*" is
                    // compared as plain text.
                    if (_comparison == ValueComparison.Equal || _comparison == ValueComparison.NotEqual)
                    {
                        // Wildcards present
                        if (System.Text.RegularExpressions.Regex.IsMatch(s, "[^~]?[*?]"))
                        {
                            // The character before * or ? is optional in the test, so text holding
                            // "~*" also qualifies, and WildcardToRegex turns it back into a
                            // literal. For example, "<>a*" gives NotEqual with the pattern
                            // "^a.*$".
                            _type = CriterionType.Regex;
                            _criterion = WildcardToRegex(s);
                        }
                    }

                    if (_type == CriterionType.Nothing)
                    {
                        _type = CriterionType.String;
                        _criterion = s;
                    }
                }
            }
        }
        else
        {
            // Criteria that are not parsed text keep their value as given. Strings compare
            // literally, so ">5" means the text ">5", and dates become serial numbers. Other
            // types, and errors under FormulaComparison, leave the criterion invalid.
            if (criterion is string)
            {
                _type = CriterionType.String;
                _criterion = criterion;
            }
            else if (criterion is DateTime time)
            {
                _type = CriterionType.Number;
                _criterion = time.ToOADate();
            }
            else if (criterion is bool)
            {
                _type = CriterionType.Boolean;
                _criterion = criterion;
            }
            else if (_style != MatchStyle.FormulaComparison && ExcelValue.IsError(criterion))
            {
                _type = CriterionType.CVError;
                _criterion = criterion;
            }
        }
    }

    /// <summary>
    ///     Compares a value to the criterion
    /// </summary>
    public bool IsMatch(object value)
    {
        if (!IsValid)
        {
            return false;
        }

        switch (_type)
        {
            // A null value is equal to an Empty criterion under either style that creates one.
            case CriterionType.Empty
                when value is null:

                return MatchByOrder(0);

            // Under FormulaComparison, an empty criterion is ordered as zero against booleans,
            // numbers and dates, and below any string. For example, TRUE with GreaterThan compares
            // 1 to 0 and matches. Non-null values under MatchEmptyCells reach the final return
            // instead.
            case CriterionType.Empty
                when _style == MatchStyle.FormulaComparison:

                switch (value)
                {
                    case bool b:

                        return MatchByOrder(Convert.ToInt32(b).CompareTo(0));
                    case double or decimal:

                        return MatchByOrder(Convert.ToDouble(value).CompareTo(0));
                    case DateTime time:

                        return MatchByOrder(time.ToOADate().CompareTo(0));
                    case string:

                        // String considered greatest here
                        return MatchByOrder(1);
                }

                break;

            case CriterionType.Number:
            {
                double number;

                switch (value)
                {
                    // Numbers and dates, and depending on style also booleans, blanks and strings,
                    // are first reduced to one double. Other values either return at once or are
                    // parsed from text.
                    case double or decimal:
                    case bool when _style == MatchStyle.BooleansAsNumbersAndStringsAsZero:
                        number = Convert.ToDouble(value);
                        break;
                    case DateTime time:
                        number = time.ToOADate();
                        break;
                    case string when _style == MatchStyle.BooleansAsNumbersAndStringsAsZero:
                    case null when _style == MatchStyle.FormulaComparison:
                        number = 0.0;
                        break;
                    default:
                    {
                        if ((value is bool || value is string) && _style == MatchStyle.FormulaComparison)
                        {
                            // Boolean and string considered greatest here
                            return MatchByOrder(1);
                        }

                        // Under MatchCriteria with equality, text such as "10" or a date string is
                        // parsed so it can equal a numeric criterion. Text that parses as neither
                        // never matches, while other non-numeric values match only for "<>". For
                        // example, "<>10" against "abc" returns true.
                        if (value is string sValue && _style == MatchStyle.MatchCriteria &&
                            _comparison == ValueComparison.Equal)
                        {
                            if (App.Excel.UserLocale.TryParseNumber(sValue, out number))
                            {
                            }
                            else if (App.Excel.UserLocale.TryParseDate(sValue, out var dt1))
                            {
                                number = dt1.ToOADate();
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return _comparison == ValueComparison.NotEqual;
                        }

                        break;
                    }
                }

                // The sign here is that of value minus criterion. For ">=10" and 12.5 it is 1,
                // which NotLessThan accepts.
                var c = number.CompareTo((double)_criterion);

                return MatchByOrder(c);
            }

            case CriterionType.Boolean:
            {
                switch (value)
                {
                    case bool b:

                        // Booleans compare as 0 and 1, so FALSE orders below TRUE.
                        return MatchByOrder(Convert.ToInt32(b).CompareTo(Convert.ToInt32((bool)_criterion)));
                    default:
                    {
                        if (_style == MatchStyle.FormulaComparison)
                        {
                            // Under FormulaComparison a blank is ordered as FALSE, and any other
                            // non-boolean orders below both booleans.
                            if (value is null)
                            {
                                // Null considered less here
                                return MatchByOrder(0.CompareTo(Convert.ToInt32((bool)_criterion)));
                            }

                            return MatchByOrder(-1);
                        }

                        break;
                    }
                }

                break;
            }

            case CriterionType.String:
            {
                // FormulaComparison ranks blanks, numbers and dates below text, and booleans above
                // it.
                if (_style == MatchStyle.FormulaComparison)
                {
                    if (value is null || value is double || value is decimal || value is DateTime)
                    {
                        // Null, number and date considered less here
                        return MatchByOrder(-1);
                    }

                    if (value is bool)
                    {
                        // Boolean considered greatest here
                        return MatchByOrder(1);
                    }
                }

                // For "=" and "<>", a blank is treated as empty text, so "=" with empty criterion
                // text matches blanks. Under an ordering operator a blank is not text and fails.
                if ((value == null) &&
                    (_comparison == ValueComparison.Equal || _comparison == ValueComparison.NotEqual))
                {
                    // Try matching an empty string
                    value = string.Empty;
                }

                // Compare the strings, case insensitive
                var s = value as string;

                if (s != null)
                {
                    // Text compares case-insensitively under the current culture, so "apple"
                    // against "<Banana" orders lower and matches.
                    return MatchByOrder(string.Compare(s, (string)_criterion,
                        System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.CompareOptions.IgnoreCase));
                }

                break;
            }

            case CriterionType.Regex:
            {
                if ((value == null) &&
                    (_comparison == ValueComparison.Equal || _comparison == ValueComparison.NotEqual))
                {
                    // Try matching an empty string
                    value = string.Empty;
                }

                var s = value as string;

                if (s != null)
                {
                    var m = System.Text.RegularExpressions.Regex.Match(s, (string)_criterion,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    // A Regex criterion only ever carries "=" or "<>", so any other comparison
                    // here means "<>" and inverts the match.
                    if (_comparison != ValueComparison.Equal)
                    {
                        return !m.Success;
                    }

                    return m.Success;
                }

                break;
            }

            case CriterionType.CVError:
            {
                // Errors compare by integer code, so only the same error equals the criterion.
                if (ExcelValue.IsError(value))
                {
                    var c = ((int)value).CompareTo((int)_criterion);

                    return MatchByOrder(c);
                }

                break;
            }
            case CriterionType.Nothing:
            default:
                break;
        }

        // A value of a kind the criterion cannot compare matches only under "<>".
        return _comparison == ValueComparison.NotEqual;
    }

    private bool MatchByOrder(int order)
    {
        // Maps the sign of a three-way comparison onto the operator. An operator outside these six
        // throws.
        switch (_comparison)
        {
            case ValueComparison.Equal:
                return order == 0;
            case ValueComparison.LessThan:
                return order < 0;
            case ValueComparison.NotGreaterThan:
                return order <= 0;
            case ValueComparison.GreaterThan:
                return order > 0;
            case ValueComparison.NotLessThan:
                return order >= 0;
            case ValueComparison.NotEqual:
                return order != 0;
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// After escaping, "*" becomes "\*" and "?" becomes "\?". These are turned into ".*" and ".",
    /// and then "~" before them turns back into a literal. Example: "a~*b*" becomes "^a\*b.*$". The
    /// pattern is anchored at both ends, as a criterion matches the whole text.
    /// </summary>
    public static string WildcardToRegex(string pattern)
    {
        // Replacement order matters: stars become ".*" before "~.*" is reverted. The "~" survives
        // Regex.Escape unchanged, so it can still be found next to the converted wildcards.
        return "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("~.*", "\\*")
            .Replace("\\?", ".")
            .Replace("~.", "\\?") + "$";
    }

    /// <summary>
    /// Fixed per instance. The static IsMatch compares it and _style to decide whether the cached
    /// instance can be reused.
    /// </summary>
    private readonly ValueComparison _defaultComparison;
    private MatchCriterion.CriterionType _type;
    private readonly MatchStyle _style;

    private static MatchCriterion? _singleton;

    private ValueComparison _comparison;
    /// <summary>
    /// Depending on _type, this holds a double, an int error code, a bool, text or a regex pattern,
    /// and the casts in IsMatch rely on that pairing.
    /// </summary>
    private object? _criterion;
    // The singleton is created once for each distinct value of _style and _defaultComparison.
    // This optimizes the case where IsMatch is called multiple times, with the same style.
}
