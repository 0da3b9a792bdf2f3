using System;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common;

/// <summary>
/// Flags; options combine, for example Values | FormulasA1 is 3.
/// </summary>
[Flags]
public enum CellContentOptions { Nothing = 0, Values = 1, FormulasA1 = 2, FormulasR1C1 = 4, LocalFormulas = 8, ValuesWithTypedDates = 16,
    /// <summary>The least a reader needs to tell cells apart: their A1 formulas.</summary>
    MinimalContent = FormulasA1 }

public enum DateOrderOption
{
    MonthDayYear = 0,
    DayMonthYear = 1,
    YearMonthDay = 2
}

/// <summary>
/// Flags; QuoteStrings | FixedDecimals is 5.
/// </summary>
[Flags]
public enum ExcelValueDisplayFormat { None = 0, QuoteStrings = 1, ThousandsSeparator = 2, FixedDecimals = 4 }

/// <summary>
/// The order matters to callers that only ever widen an expected type (a higher value wins).
/// The second names are the ones the formula explorer uses for the same members.
/// </summary>
public enum ExcelValueType
{
    Variant = 0,
    Number = 1,
    Date = 2,
    Boolean = 3,
    Text = 4,
    Reference = 5,
    Function = 6,
    LinkedDataSource = 7,
    Any = 8,
    Array = 9,
    Range = 10,
    CellError = 11,
    NA = 12,

    Unknown = Variant,
    Nothing = Variant,
    Bool = Boolean,
    String = Text,
    LambdaFunction = Function,
    Label = LinkedDataSource,
}

public enum GridRefType { Invalid = 0, EntireRow = 1, EntireColumn = 2, Regular = 3 }

[Flags]
public enum GridRelation { Absolute = 0, RelativeRow = 1, RelativeColumn = 2, RelativeAll = 3 }

/// <summary>
/// Single bits may be combined; the members after them are ready-made combinations.
/// </summary>
[Flags]
public enum StateFlags
{
    None = 0,
    NoScreenUpdating = 0b_0000_0001,
    NoEvents = 0b_0000_0010,
    WaitCursor = 0b_0000_0100,
    ManualCalculation = 0b_0000_1000,
    RememberSelection = 0b_0001_0000,
    NoTransitionNavigKeys = 0b_0010_0000,
    ExcelToForegroundWindow = 0b_0100_0000,
    A1ReferenceStyle = 0b_1000_0000,
    R1C1ReferenceStyle = 0b_1_0000_0000,
    NoAutoFillFormulasInList = 0b_10_0000_0000,
    NoAlerts = 0b_100_0000_0000,
    /// <summary>The active cell's style, number formats, horizontal alignment and border line style</summary>
    Style = 0b_1000_0000_0000,
    NumberFormat = 0b_1_0000_0000_0000,
    NumberFormatLocal = 0b_10_0000_0000_0000,
    HorizontalAlignment = 0b_100_0000_0000_0000,
    BorderLineStyle = 0b_1000_0000_0000_0000,
    /// <summary>Excel's status bar text, put back as it was</summary>
    StatusBar = 0b_1_0000_0000_0000_0000,

    /// <summary>
    /// NoScreenUpdating | WaitCursor, 1 + 4 = 5.
    /// </summary>
    NoScreenUpdatingWait = 0b_0000_0101,
    /// <summary>
    /// NoScreenUpdating | NoEvents | WaitCursor, 1 + 2 + 4 = 7.
    /// </summary>
    NoScreenUpdatingEventsWait = 0b_0000_0111,
    /// <summary>
    /// NoScreenUpdating | WaitCursor | ManualCalculation, 1 + 4 + 8 = 13.
    /// </summary>
    NoScreenUpdatingManualWait = 0b_0000_1101,

    // The names newer callers use for the same settings
    ScreenUpdating = NoScreenUpdating,
    DisableEvents = NoEvents,
    Calculation = ManualCalculation,
    XlCalculation = ManualCalculation,
    Select = RememberSelection,
    Alerts = NoAlerts,
    DoNotAskOk = NoAlerts,
    /// <summary>
    /// No screen updating, events or automatic calculation while the work runs.
    /// </summary>
    Fast = NoScreenUpdating | NoEvents | ManualCalculation,
    All = NoScreenUpdating | NoEvents | WaitCursor | ManualCalculation | RememberSelection | NoAlerts,
}

public enum ValueComparison
{
    Equals,
    More,
    MoreOrEquals,
    Less,
    LessOrEquals,
    NotEquals,

    Equal = Equals,
    Exact = Equals,
    NotEqual = NotEquals,
    LessThan = Less,
    GreaterThan = More,
    NotLessThan = MoreOrEquals,
    NotGreaterThan = LessOrEquals,
}

/// <summary>
/// Values are negative as int; unchecked lets the high bit be set in a constant. None is 0 and
/// marks no error.
/// </summary>
public enum CVErr
{
    None = 0,
    /// <summary>
    /// Each error adds a small offset to the same 0x800A0000 base, so casting a stored int back
    /// gives the member.
    /// </summary>
    Null = unchecked((int)0x800A07D0),
    Div0 = unchecked((int)0x800A07D7),
    Value = unchecked((int)0x800A07DF),
    Ref = unchecked((int)0x800A07E7),
    Name = unchecked((int)0x800A07ED),
    Num = unchecked((int)0x800A07F4),
    NA = unchecked((int)0x800A07FA),
    GettingData = unchecked((int)0x800A07FB),
    Spill = unchecked((int)0x800A07FD),
    Connect = unchecked((int)0x800A07FE),
    Blocked = unchecked((int)0x800A07FF),
    Unknown = unchecked((int)0x800A0800),
    Field = unchecked((int)0x800A0801),
    Calc = unchecked((int)0x800A0802),
}

public enum Side { Left, Right }

public static class Sides
{
    /// <summary>Left, then right.</summary>
    public static readonly Side[] Both = { Side.Left, Side.Right };

    public static Side Opposite(this Side side) => side == Side.Left ? Side.Right : Side.Left;
}

public enum Direction { Up, Down, Right, Left }

public enum FormulaType
{
    Regular = 0,
    Constant = 1,
    LegacyArray = 2,
    SpilledArray = 3,
    SpillError = 4,
    DataTable = 5,
    /// <summary>A 2021 static array: an array formula that is not a legacy (CSE) one.</summary>
    StaticArray = 6,
    /// <summary>A formula that decides whether a menu item shows; it has no cell of its own.</summary>
    MenuItemVisibilityFormula = 7,

    Normal = Regular,
    Formula = Regular,
    Data = Constant,
    Array = LegacyArray,
    CSEArrayFormula = LegacyArray,
    DynamicArray = SpilledArray,
    DynamicArrayFormula = SpilledArray,
    SpillFormula = SpilledArray,
    DynamicArrayPart = SpillError,
    TableArray = DataTable,
    Table = DataTable,
    MultipleOperationDataTableFormula = DataTable,
}

public delegate string FormulaTranslator(string formula, FormulaStyle style, FormulaType type, ISheetContext context, Point location, FormulaStyle toStyle, Point toLocation);

public delegate string StringTranslator(string s, ExcelLocale? fromLocale, ExcelLocale toLocale);

/// <summary>
/// The Err members follow the same order as the CVErr members.
/// </summary>
public enum LocalePart
{
    None,
    LanguageId,
    LeftBrace,
    RightBrace,
    ColumnSeparator,
    RowSeparator,
    LeftBracket,
    RightBracket,
    RowLetter,
    ColumnLetter,
    DecimalSeparator,
    ListSeparator,
    ThousandsSeparator,
    DateSeparator,
    CurrencyCode,
    GeneralFormatName,
    TrueValue,
    FalseValue,
    ErrNull,
    ErrDiv0,
    ErrValue,
    ErrRef,
    ErrName,
    ErrNum,
    ErrNA,
    ErrGettingData,
    ErrSpill,
    ErrConnect,
    ErrBlocked,
    ErrUnknown,
    ErrField,
    ErrCalc,
    TableRefAll,
    TableRefData,
    TableRefHeaders,
    TableRefTotals,
    YearCode,
    MonthCode,
    DayCode,
    HourCode,
    MinuteCode,
    SecondCode,
    TimeSeparator,
}

public enum SplitMode
{
    LongerSide,
    ShorterSide,
    Horizontally,
    Vertically
}
