using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using log4net;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Lormevia.Common
{
    /// <summary>
    /// Stores the language-dependent aspects of Excel's syntax for formulas.
    /// Includes language-specific token strings for error values.
    /// </summary>
    public class ExcelLocale
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This dictionary exists to facilitate JSON serialization.
        /// </summary>
        [JsonPropertyName("Parts")]
        [JsonInclude]
        private Dictionary<LocalePart, string> PartDict
        {
            get
            {
                // Every enum value gets an entry, including parts never assigned, which serialize
                // as null.
                return EnumUtils.GetValues<LocalePart>().ToDictionary(e => e, e => this[e]);
            }
            set
            {
                foreach (var part in EnumUtils.GetValues<LocalePart>())
                {
                    // Keys missing from the input leave the current values, so older serialized
                    // data keeps the defaults for newer parts.
                    if (value.ContainsKey(part))
                    {
                        this[part] = value[part];
                    }
                }
            }
        }

        /// <summary>
        /// Sized from the enum so every LocalePart value cast to int is a valid index.
        /// </summary>
        private readonly string[] _parts = new string[EnumUtils.ArrayLength<LocalePart>()];

        /// <summary>
        /// Get or set a string-valued locale constant.
        /// </summary>
        /// <param name="part">Locale constant type</param>
        /// <returns>The requested string value, for get operations.</returns>
        public string this[LocalePart part]
        {
            get
            {
                return _parts[(int)part];
            }
            private set
            {
                _parts[(int)part] = value;
            }
        }

        // True for the default locale, which is not tied to a specific Excel instance.
        [JsonInclude]
        public bool IsInvariant { get; private set; } = true;

        /// <summary>
        /// Whether the locale language parameters are fully constructed.
        /// </summary>
        [JsonInclude]
        public bool FullyConstructed { get; private set; }

        [JsonInclude]
        public bool LanguageSupported { get; private set; } = true; // Is this language among the supported languages?

        [JsonInclude]
        public CultureInfo Language { get; private set; } = new CultureInfo("en-US"); // The language requested in Excel 

        [JsonInclude]
        public CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture; // Both number and date parsing and formatting

        /// <summary>
        /// Each char accessor takes the first character only and throws if the part is null or
        /// empty.
        /// </summary>
        public char LeftBrace { get => this[LocalePart.LeftBrace][0]; }

        public char RightBrace { get => this[LocalePart.RightBrace][0]; }

        public char ColumnSeparator { get => this[LocalePart.ColumnSeparator][0]; }

        public char RowSeparator { get => this[LocalePart.RowSeparator][0]; }

        public char LeftBracket { get => this[LocalePart.LeftBracket][0]; }

        public char RightBracket { get => this[LocalePart.RightBracket][0]; }

        public char RowLetter { get => this[LocalePart.RowLetter][0]; }

        public char ColumnLetter { get => this[LocalePart.ColumnLetter][0]; }

        public char DecimalSeparator { get => this[LocalePart.DecimalSeparator][0]; }

        public char ThousandsSeparator { get => this[LocalePart.ThousandsSeparator][0]; }

        public char ListSeparator { get => this[LocalePart.ListSeparator][0]; }

        public string CurrencyCode { get => this[LocalePart.CurrencyCode]; }

        public char DateSeparator { get => this[LocalePart.DateSeparator][0]; }

        public char YearCode { get => this[LocalePart.YearCode][0]; }

        public char MonthCode { get => this[LocalePart.MonthCode][0]; }

        public char DayCode { get => this[LocalePart.DayCode][0]; }

        public char HourCode { get => this[LocalePart.HourCode][0]; }

        public char MinuteCode { get => this[LocalePart.MinuteCode][0]; }

        public char SecondCode { get => this[LocalePart.SecondCode][0]; }

        public char TimeSeparator { get => this[LocalePart.TimeSeparator][0]; }

        [JsonInclude]
        public string DollarFunctionName { get; private set; } = "DOLLAR";

        [JsonInclude]
        public DateOrderOption DateOrder { get; private set; }

        [JsonInclude]
        public bool FourDigitYears { get; private set; } = true;

        [JsonInclude]
        public bool DayLeadingZero { get; private set; }

        [JsonInclude]
        public bool MonthLeadingZero { get; private set; }

        [JsonInclude]
        public bool TimeLeadingZero { get; private set; }

        public string TrueValue { get => this[LocalePart.TrueValue]; }

        public string FalseValue { get => this[LocalePart.FalseValue]; }

        public string BoolValue(bool b) { return this[b ? LocalePart.TrueValue : LocalePart.FalseValue]; }

        [JsonInclude]
        public bool DateMDY { get; private set; } = true;

        [JsonInclude]
        public string FloatNumberRegexPattern { get; private set; } = @"^-?[0-9]+(\.[0-9]+)?(E[-+][0-9]+)?%?$";

        /// <summary>
        /// Locales with date order YMD will interpret numbers of the form "####/##" as competing with
        /// that format's implied "short sortable yyyy-MM" syntax.
        /// </summary>
        /// <example>In ja-JP, both "1901/01" and "1970/12" are parsed as dates.</example>
        private string ShortSortableDatePattern { get; set; } = @"^\s*\d{4}\s*(-|/)\s*\d{1,2}\s*$";

        /// <summary>
        /// Creates the invariant (English) locale with Excel's default formula syntax, boolean words,
        /// error values and table reference specifiers.
        /// </summary>
        public ExcelLocale()
        {
            // Default constructor
            this[LocalePart.LanguageId] = Language.Name;
            this[LocalePart.LeftBrace] = @"{";
            this[LocalePart.RightBrace] = @"}";
            this[LocalePart.ColumnSeparator] = @",";
            this[LocalePart.RowSeparator] = @";";
            this[LocalePart.LeftBracket] = @"[";
            this[LocalePart.RightBracket] = @"]";
            this[LocalePart.RowLetter] = @"R";
            this[LocalePart.ColumnLetter] = @"C";
            this[LocalePart.DecimalSeparator] = @".";
            this[LocalePart.ListSeparator] = @",";
            this[LocalePart.ThousandsSeparator] = @",";
            this[LocalePart.TrueValue] = @"TRUE";
            this[LocalePart.FalseValue] = @"FALSE";
            this[LocalePart.GeneralFormatName] = @"General";
            this[LocalePart.CurrencyCode] = @"$";
            this[LocalePart.DateSeparator] = @"/";
            this[LocalePart.YearCode] = @"y";
            this[LocalePart.MonthCode] = @"m";
            this[LocalePart.DayCode] = @"d";
            this[LocalePart.HourCode] = @"h";
            this[LocalePart.MinuteCode] = @"m";
            this[LocalePart.SecondCode] = @"s";
            this[LocalePart.TimeSeparator] = @":";

            this[LocalePart.ErrNull] = "#NULL!";
            this[LocalePart.ErrDiv0] = "#DIV/0!";
            this[LocalePart.ErrValue] = "#VALUE!";
            this[LocalePart.ErrRef] = "#REF!";
            this[LocalePart.ErrName] = "#NAME?";
            this[LocalePart.ErrNum] = "#NUM!";
            this[LocalePart.ErrNA] = "#N/A";
            this[LocalePart.ErrGettingData] = "#GETTING_DATA";
            this[LocalePart.ErrSpill] = "#SPILL!";
            this[LocalePart.ErrConnect] = "#CONNECT!";
            this[LocalePart.ErrBlocked] = "#BLOCKED!";
            this[LocalePart.ErrUnknown] = "#UNKNOWN!";
            this[LocalePart.ErrField] = "#FIELD!";
            this[LocalePart.ErrCalc] = "#CALC!";
            this[LocalePart.TableRefAll] = "[#All]";
            this[LocalePart.TableRefData] = "[#Data]";
            this[LocalePart.TableRefHeaders] = "[#Headers]";
            this[LocalePart.TableRefTotals] = "[#Totals]";
            // The invariant locale needs no data sheet, so it is complete at once.
            FullyConstructed = true;
        }

        public ExcelLocale(Microsoft.Office.Interop.Excel.Application app, IEnumerable<string> supportedLanguages, ExcelLocale invariantLocale)
            // The constructor for an Excel-specific language localization parameter set.
            // Excel internationalization constants: https://msdn.microsoft.com/EN-US/library/bb212283.
        {
            IsInvariant = false;
            int id = app.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI];
            Language = CultureInfo.GetCultureInfo(id);
            // A null list makes every language unsupported.
            LanguageSupported = supportedLanguages != null && supportedLanguages.Contains(Language.Name);
            Culture = CultureInfo.CurrentCulture;
            this[LocalePart.LanguageId] = Language.Name;
            // Refresh runs before the invariant check so separators and date codes always come
            // from Excel; only words, errors and table specifiers are copied below.
            Refresh(app);

            // If Excel is set to the invariant locale, defer to the given invariant locale.
            if (Language.Name == invariantLocale.Language.Name)
            {
                // These are exactly the parts FinishConstruction would read from the data sheet,
                // so copying them leaves nothing to finish.
                foreach (var part in CVErrHelpers.AllLocaleParts().Concat(TableRefParts.Concat(
                    new[] { LocalePart.TrueValue, LocalePart.FalseValue })))
                {
                    this[part] = invariantLocale[part];
                }

                DollarFunctionName = invariantLocale.DollarFunctionName;
                FullyConstructed = true;
            }
        }

        internal void Refresh(Microsoft.Office.Interop.Excel.Application app)
        {
            // Only an Excel-bound locale may be overwritten from an instance; the invariant one
            // keeps its fixed English values.
            if (IsInvariant) { return; /* Shouldn't happen, but just in case... */ }
            // Force refresh of list and currency separator.  See https://support.microsoft.com/es-cl/help/2640267.
            CultureInfo.CurrentCulture.ClearCachedData();
            Culture = CultureInfo.CurrentCulture;
            this[LocalePart.LeftBrace] = app.International[XlApplicationInternational.xlLeftBrace];
            this[LocalePart.RightBrace] = app.International[XlApplicationInternational.xlRightBrace];
            this[LocalePart.ColumnSeparator] = app.International[XlApplicationInternational.xlColumnSeparator];
            this[LocalePart.RowSeparator] = app.International[XlApplicationInternational.xlRowSeparator];
            this[LocalePart.LeftBracket] = app.International[XlApplicationInternational.xlLeftBracket];
            this[LocalePart.RightBracket] = app.International[XlApplicationInternational.xlRightBracket];
            this[LocalePart.RowLetter] = app.International[XlApplicationInternational.xlUpperCaseRowLetter];
            this[LocalePart.ColumnLetter] = app.International[XlApplicationInternational.xlUpperCaseColumnLetter];
            this[LocalePart.DecimalSeparator] = app.International[XlApplicationInternational.xlDecimalSeparator];
            this[LocalePart.ListSeparator] = app.International[XlApplicationInternational.xlListSeparator];
            this[LocalePart.ThousandsSeparator] = app.International[XlApplicationInternational.xlThousandsSeparator];
            this[LocalePart.GeneralFormatName] = app.International[XlApplicationInternational.xlGeneralFormatName];
            this[LocalePart.CurrencyCode] = app.International[XlApplicationInternational.xlCurrencyCode];
            this[LocalePart.DateSeparator] = app.International[XlApplicationInternational.xlDateSeparator];
            this[LocalePart.YearCode] = app.International[XlApplicationInternational.xlYearCode];
            this[LocalePart.MonthCode] = app.International[XlApplicationInternational.xlMonthCode];
            this[LocalePart.DayCode] = app.International[XlApplicationInternational.xlDayCode];
            this[LocalePart.HourCode] = app.International[XlApplicationInternational.xlHourCode];
            this[LocalePart.MinuteCode] = app.International[XlApplicationInternational.xlMinuteCode];
            this[LocalePart.SecondCode] = app.International[XlApplicationInternational.xlSecondCode];
            this[LocalePart.TimeSeparator] = app.International[XlApplicationInternational.xlTimeSeparator];
            FourDigitYears = app.International[XlApplicationInternational.xl4DigitYears];
            // Excel returns the date order as a number, which is cast straight to the enum, so the
            // enum values must match Excel's codes.
            DateOrder = (DateOrderOption)(int)app.International[XlApplicationInternational.xlDateOrder];
            DateMDY = app.International[XlApplicationInternational.xlMDY];
            DayLeadingZero = app.International[XlApplicationInternational.xlDayLeadingZero];
            MonthLeadingZero = app.International[XlApplicationInternational.xlMonthLeadingZero];
            TimeLeadingZero = app.International[XlApplicationInternational.xlTimeLeadingZero];
            var escapedDecSep = Regex.Escape(this[LocalePart.DecimalSeparator]);
            // The pattern is rebuilt with the escaped local decimal separator, so a ',' separator
            // accepts "-1,5E+03%" as a plain number; Regex.Escape keeps a '.' from matching any
            // character.
            FloatNumberRegexPattern = @"^-?[0-9]+(" + escapedDecSep + @"[0-9]+)?(E[-+][0-9]+)?%?$";
            var escapedDateSep = Regex.Escape(this[LocalePart.DateSeparator]);
            // Either a dash or the local date separator counts as the short sortable form,
            // matching what the culture's parser accepts.
            ShortSortableDatePattern = @"^\s*\d{4}\s*(-|" + escapedDateSep + @")\s*\d{1,2}\s*$";
        }

        /// <summary>
        /// Parses dates expressed in text format using this locale's culture, rejecting text of the
        /// short sortable form "yyyy-MM" (with a dash or the locale's date separator).
        /// <para>
        /// Note that numbers "D/D" in some locales (e.g. ja-JP) but not others (e.g. en-US) are interpreted
        /// as ISO 8601 short form.
        /// </para>
        /// </summary>
        public bool TryParseDate(string value, out DateTime dt)
        {
            // Both tests must pass. Text such as "2018/12", which some cultures read as year and
            // month, matches the short sortable pattern and is rejected even though the parse
            // succeeds.
            return DateTime.TryParse(value, Culture,
                    DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite, out dt)
                && !Regex.IsMatch(value, ShortSortableDatePattern);
                // DateTime.TryParse("2018/12", new CultureInfo("ja-JP")) evaluates to true.
        }

        /// <summary>
        /// Handles Excel's localized formatting of numbers in text format.
        /// </summary>
        public bool TryParseNumber(string value, out double n)
        {
            return double.TryParse(value, NumberStyles.Any, Culture, out n);
        }

        /// <summary>
        /// Finish initialization of a locale that could not be fully constructed in the constructor, by reading the
        /// localized boolean words, error values, dollar function name and table reference specifiers from the
        /// add-in's data sheet. On failure, the error is logged (and optionally shown in a message box) and the
        /// previous parameters are kept.
        /// </summary>
        /// <returns>Whether the locale is fully constructed.</returns>
        public bool FinishConstruction(Microsoft.Office.Interop.Excel.Workbook addin, bool showErrorMessage)
        {
            // An already complete locale returns at once without touching the workbook, so a
            // repeated call neither rereads the sheet nor repeats messages.
            if (!FullyConstructed)
            {
                try
                {
                    Worksheet dataSheet = addin.GetWorksheet("Data")
                        ?? throw new UnexpectedException("Could not find worksheet 'Data' in the Lormevia Explorer add-in " + addin.Name); // Shouldn't happen.
                    // Formulas are read in local A1 style.
                    var localA1 = new FormulaStyle(XlReferenceStyle.xlA1, true);
                    this[LocalePart.TrueValue] = (string)dataSheet.Range[LocalePart.TrueValue.ToString()].GetFormula(localA1);
                    this[LocalePart.FalseValue] = (string)dataSheet.Range[LocalePart.FalseValue.ToString()].GetFormula(localA1);
                    var errorTableRange = dataSheet.Range["ErrorTable"];
                    var errorTable = new ExcelArray(errorTableRange.GetRectangle().Size);
                    errorTable.ReadFromSheet(errorTableRange, CellContentOptions.FormulasA1 | CellContentOptions.LocalFormulas);
                    for (int irow = 1; irow <= errorTable.Height; irow++)
                    {
                        // Column 3 holds the numeric error code as text, parsed in this locale's
                        // culture; column 2 holds the localized label written into the matching
                        // error part.
                        if (!int.TryParse(errorTable[irow, 3] as string, NumberStyles.Integer, Culture, out int errCode))
                        {
                            throw new UnexpectedException($"Invalid value on data sheet in row {irow}: {errorTable[irow, 3]}"); // Shouldn't happen.
                        }

                        var err = (CVErr)errCode;
                        // A zero code would map to no error value, so it is rejected instead of
                        // overwriting some part.
                        if (err == CVErr.None)
                        {
                            throw new UnexpectedException($"Unexpected code on data sheet in row {irow}: {errCode}"); // Shouldn't happen.
                        }

                        if (!(errorTable[irow, 2] is string label) || string.IsNullOrWhiteSpace(label))
                        {
                            throw new UnexpectedException($"Empty label on data sheet in row {irow}"); // Shouldn't happen.
                        }

                        this[err.AsLocalePart()] = label;
                    }

                    var dollarValueFormula = dataSheet.Range["DollarValue"].GetFormula(localA1) as string;
                    // The name runs from after the leading '=' up to the first '('. For
                    // "=DOLLAR(1)" the index is 7 and Substring(1, 6) gives "DOLLAR". A formula
                    // without '=' or without '(' leaves -1 and ends in the exception below.
                    int leftParenIndex = dollarValueFormula != null && dollarValueFormula.StartsWith("=")
                        ? dollarValueFormula.IndexOf('(')
                        : -1;
                    if (leftParenIndex > 0)
                    {
                        DollarFunctionName = dollarValueFormula.Substring(1, leftParenIndex - 1);
                    }
                    else
                    {
                        throw new UnexpectedException("Unexpected dollar function name: " + dollarValueFormula); // Shouldn't happen.
                    }

                    foreach (var part in TableRefParts)
                    {
                        var formulaText = (string)dataSheet.Range[part.ToString()].GetFormula(localA1);
                        int lbracketIndex = formulaText.IndexOf("[[", 0, StringComparison.Ordinal);
                        // The search for ']' starts after the first '[' of "[[", so it finds the
                        // first closing bracket, which ends the inner specifier. If "[[" is
                        // absent, lbracketIndex is -1, the search starts at 0 and the check below
                        // rejects it.
                        int rbracketIndex = formulaText.IndexOf(']', lbracketIndex + 1);
                        if (lbracketIndex <= 0 || rbracketIndex < 0)
                        {
                            throw new UnexpectedException("Unexpected table reference formula " + formulaText);
                        }
                        // Keeps one '[' through the first ']' inclusive. For "=T[[#All],[X]]" with
                        // "[[" at 2 and ']' at 8, this takes Substring(3, 6), giving "[#All]", the
                        // same form as the invariant defaults.
                        this[part] = formulaText.Substring(lbracketIndex + 1, rbracketIndex - lbracketIndex);
                    }

                    // Set only after every part was read. Any exception skips it, so the locale
                    // stays incomplete and a later call may try again; parts read before the
                    // failure stay overwritten.
                    FullyConstructed = true;

                    if (showErrorMessage)
                    {
                        log.Info("Locale " + Language.Name + " initialized");
                    }
                }
                catch (Exception e)
                {
                    string logMsg = $"Failed to initialize locale parameters for {Language.Name}: local language formulas will not be shown.\n\n{e.Message}";
                    log.Error(logMsg, e);
                    if (showErrorMessage)
                    {
                        MessageBox.Show(logMsg, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            return FullyConstructed;
        }

        /// <summary>
        /// True if any formulas we would display (to an English-speaker) for one locale would not also
        /// work in the other language (eg en-US vs es-ES).
        /// </summary>
        public bool DifferentFormulas(ExcelLocale other)
        {
            // Two different English cultures still write the same formula words, so their formulas
            // differ only if a separator, bracket or R1C1 letter differs. Any other language
            // change always counts as different.
            return Language.LCID != other.Language.LCID
                && (!Language.Name.StartsWith("en") || !other.Language.Name.StartsWith("en"))
                || DecimalSeparator != other.DecimalSeparator
                || ListSeparator != other.ListSeparator
                || RowSeparator != other.RowSeparator
                || ColumnSeparator != other.ColumnSeparator
                || LeftBrace != other.LeftBrace
                || RightBrace != other.RightBrace
                || RightBracket != other.RightBracket
                || LeftBracket != other.LeftBracket
                || RowLetter != other.RowLetter
                || ColumnLetter != other.ColumnLetter;
        }

        /// <summary>
        /// Order matches the four table specifier parts; used both for copying invariant values and
        /// reading the data sheet.
        /// </summary>
        static public readonly LocalePart[] TableRefParts = new[] { LocalePart.TableRefAll, LocalePart.TableRefData, LocalePart.TableRefHeaders, LocalePart.TableRefTotals };
    }
}
