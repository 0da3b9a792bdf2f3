' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Collections
Imports System.Runtime.CompilerServices
Imports System.Runtime.InteropServices

Namespace Microsoft.Office.Interop.Excel

    ' ComImport: C# calls non-default parameterized properties (Value, Address, Characters, End...) only on a
    ' COM interface.
    <ComImport, Guid("00020846-0000-0000-C000-000000000046")>
    Public Interface Range
        Inherits IEnumerable
        <Dynamic> Default ReadOnly Property Item(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As <Dynamic> Object
        Function Activate() As <Dynamic> Object
        <Dynamic> Property AddIndent As <Dynamic> Object
        ReadOnly Property Address(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing,
                                  Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1,
                                  Optional External As Object = Nothing, Optional RelativeTo As Object = Nothing) As String
        ReadOnly Property AddressLocal(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing,
                                       Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1,
                                       Optional External As Object = Nothing, Optional RelativeTo As Object = Nothing) As String
        ReadOnly Property Areas As Areas
        ReadOnly Property Borders As Borders
        ReadOnly Property Cells As Range
        ReadOnly Property Characters(Optional Start As Object = Nothing, Optional Length As Object = Nothing) As Characters
        Function ClearContents() As <Dynamic> Object
        ReadOnly Property Column As Integer
        <Dynamic> Property ColumnWidth As <Dynamic> Object
        Function Copy(Optional Destination As Object = Nothing) As <Dynamic> Object
        ReadOnly Property Count As Integer
        <Dynamic> ReadOnly Property CountLarge As <Dynamic> Object
        ReadOnly Property CurrentArray As Range
        ReadOnly Property [End](Direction As XlDirection) As Range
        ReadOnly Property EntireColumn As Range
        ReadOnly Property EntireRow As Range
        ReadOnly Property Font As Font
        <Dynamic> Property Formula As <Dynamic> Object
        <Dynamic> Property FormulaArray As <Dynamic> Object
        <Dynamic> Property FormulaHidden As <Dynamic> Object
        <Dynamic> Property FormulaLocal As <Dynamic> Object
        <Dynamic> Property FormulaR1C1 As <Dynamic> Object
        <Dynamic> Property FormulaR1C1Local As <Dynamic> Object
        <Dynamic> ReadOnly Property HasArray As <Dynamic> Object
        <Dynamic> Property HorizontalAlignment As <Dynamic> Object
        <Dynamic> Property IndentLevel As <Dynamic> Object
        ReadOnly Property Interior As Interior
        ReadOnly Property ListObject As ListObject
        ReadOnly Property MergeArea As Range
        <Dynamic> Property Locked As <Dynamic> Object
        <Dynamic> Property MergeCells As <Dynamic> Object
        <Dynamic> Property NumberFormatLocal As <Dynamic> Object
        <Dynamic> Property Orientation As <Dynamic> Object
        <Dynamic> Property OutlineLevel As <Dynamic> Object
        <Dynamic> ReadOnly Property PrefixCharacter As <Dynamic> Object
        Property ReadingOrder As Integer
        ReadOnly Property Row As Integer
        <Dynamic> Property RowHeight As <Dynamic> Object
        Function [Select]() As <Dynamic> Object
        <Dynamic> Property ShrinkToFit As <Dynamic> Object
        Function SpecialCells(Type As XlCellType, Optional Value As Object = Nothing) As Range
        <Dynamic> Property Style As <Dynamic> Object
        <Dynamic> ReadOnly Property Text As <Dynamic> Object
        ReadOnly Property Validation As Validation
        <Dynamic> Property Value(Optional RangeValueDataType As Object = Nothing) As <Dynamic> Object
        <Dynamic> Property Value2 As <Dynamic> Object
        <Dynamic> Property VerticalAlignment As <Dynamic> Object
        ReadOnly Property Worksheet As Worksheet
        <Dynamic> Property WrapText As <Dynamic> Object
        <Dynamic> Property NumberFormat As <Dynamic> Object
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property FormatConditions As FormatConditions
        ''' <summary>
        ''' Excel's PasteSpecial also takes Operation, SkipBlanks and Transpose after Paste. This
        ''' stub declares only Paste, so calls against it cannot pass the others.
        ''' </summary>
        Function PasteSpecial(Optional Paste As XlPasteType = XlPasteType.xlPasteAll) As <Dynamic> Object
    End Interface

    <Guid("00020860-0000-0000-C000-000000000046")>
    Public Interface Areas
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Integer) As Range
        <DispId(-4)>
        Shadows Function GetEnumerator() As IEnumerator
    End Interface

    <Guid("00020878-0000-0000-C000-000000000046")>
    Public Interface Characters
        <DispId(118)>
        ReadOnly Property Count As Integer
        <DispId(146)>
        ReadOnly Property Font As Font
    End Interface

    Public Interface Font
        <Dynamic> Property Bold As <Dynamic> Object
        <Dynamic> Property Color As <Dynamic> Object
        <Dynamic> Property ColorIndex As <Dynamic> Object
        <Dynamic> Property Italic As <Dynamic> Object
        <Dynamic> Property Name As <Dynamic> Object
        <Dynamic> Property Size As <Dynamic> Object
        <Dynamic> Property Strikethrough As <Dynamic> Object
        <Dynamic> Property Subscript As <Dynamic> Object
        <Dynamic> Property Superscript As <Dynamic> Object
        <Dynamic> Property Underline As <Dynamic> Object
    End Interface

    Public Interface Interior
        <Dynamic> Property Color As <Dynamic> Object
        <Dynamic> Property ColorIndex As <Dynamic> Object
        <Dynamic> Property Pattern As <Dynamic> Object
        <Dynamic> Property PatternColor As <Dynamic> Object
        <Dynamic> Property PatternColorIndex As <Dynamic> Object
    End Interface

    Public Interface Style
        ReadOnly Property Name As String
    End Interface

    <Guid("00020854-0000-0000-C000-000000000046")>
    Public Interface Border
        <DispId(99)>
        <Dynamic> Property Color As <Dynamic> Object
        <DispId(97)>
        <Dynamic> Property ColorIndex As <Dynamic> Object
        <DispId(119)>
        <Dynamic> Property LineStyle As <Dynamic> Object
        <DispId(120)>
        <Dynamic> Property Weight As <Dynamic> Object
    End Interface

    <Guid("00020855-0000-0000-C000-000000000046")>
    Public Interface Borders
        Inherits IEnumerable
        <DispId(99)>
        <Dynamic> Property Color As <Dynamic> Object
        <DispId(97)>
        <Dynamic> Property ColorIndex As <Dynamic> Object
        <DispId(119)>
        <Dynamic> Property LineStyle As <Dynamic> Object
        <DispId(120)>
        <Dynamic> Property Weight As <Dynamic> Object
        <DispId(0)>
        Default ReadOnly Property _Default(Index As XlBordersIndex) As Border
    End Interface

    Public Interface Validation
        Sub Add(Type As XlDVType, Optional AlertStyle As Object = Nothing, Optional [Operator] As Object = Nothing,
                Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing)
        ReadOnly Property AlertStyle As Integer
        Sub Delete()
        Property ErrorMessage As String
        Property ErrorTitle As String
        ReadOnly Property Formula1 As String
        ReadOnly Property Formula2 As String
        Property IgnoreBlank As Boolean
        Property IMEMode As Integer
        Property InCellDropdown As Boolean
        Property InputMessage As String
        Property InputTitle As String
        ReadOnly Property [Operator] As Integer
        Property ShowError As Boolean
        Property ShowInput As Boolean
        ReadOnly Property Type As Integer
        ReadOnly Property Value As Boolean
    End Interface

End Namespace
