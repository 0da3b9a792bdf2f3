' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.
' The members that comparing workbooks, sheets and ranges calls (Features/Comparison), as further parts of the
' interfaces declared beside this file.

Imports System.Collections
Imports System.Runtime.CompilerServices

Namespace Microsoft.Office.Interop.Excel

    Partial Public Interface Range
        Function AutoFilter(Optional Field As Object = Nothing, Optional Criteria1 As Object = Nothing,
                            Optional [Operator] As XlAutoFilterOperator = XlAutoFilterOperator.xlAnd,
                            Optional Criteria2 As Object = Nothing, Optional VisibleDropDown As Object = Nothing) As <Dynamic> Object
        Function Delete(Optional Shift As Object = Nothing) As <Dynamic> Object
        Function Insert(Optional Shift As Object = Nothing, Optional CopyOrigin As Object = Nothing) As <Dynamic> Object
        ReadOnly Property Offset(Optional RowOffset As Object = Nothing, Optional ColumnOffset As Object = Nothing) As Range
        Function Replace(What As Object, Replacement As Object, Optional LookAt As Object = Nothing,
                         Optional SearchOrder As Object = Nothing, Optional MatchCase As Object = Nothing,
                         Optional MatchByte As Object = Nothing, Optional SearchFormat As Object = Nothing,
                         Optional ReplaceFormat As Object = Nothing) As Boolean
        ReadOnly Property Resize(Optional RowSize As Object = Nothing, Optional ColumnSize As Object = Nothing) As Range
    End Interface

    Partial Public Interface Workbook
        <Dynamic> ReadOnly Property ActiveSheet As <Dynamic> Object
        ReadOnly Property Styles As Styles
    End Interface

    Public Interface Styles
        Inherits IEnumerable
        Function Add(Name As String, Optional BasedOn As Object = Nothing) As Style
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Object) As Style
    End Interface

    Partial Public Interface Style
        Property IncludeAlignment As Boolean
        Property IncludeBorder As Boolean
        Property IncludeFont As Boolean
        Property IncludeNumber As Boolean
        Property IncludePatterns As Boolean
        Property IncludeProtection As Boolean
    End Interface

    Partial Public Interface Worksheet
        Function PivotTables(Optional Index As Object = Nothing) As Object
    End Interface

    Partial Public Interface Chart
        ReadOnly Property Index As Integer
        Property Name As String
    End Interface

    Partial Public Interface Window
        Property ScrollColumn As Integer
        Property ScrollRow As Integer
    End Interface

    Partial Public Interface ListObject
        ReadOnly Property DataBodyRange As Range
        ReadOnly Property HeaderRowRange As Range
    End Interface

    Public Interface PivotTables
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    Public Interface PivotTable
        ReadOnly Property TableRange2 As Range
    End Interface

    Public Enum XlInsertShiftDirection
        xlShiftDown = -4121
        xlShiftToRight = -4161
    End Enum

    Public Enum XlInsertFormatOrigin
        xlFormatFromLeftOrAbove = 0
    End Enum

    ''' <summary>
    ''' Excel's XlLookAt also has xlWhole = 1 for whole-cell matching. Here only partial matching
    ''' (xlPart) can be passed by name to Replace.
    ''' </summary>
    Public Enum XlLookAt
        xlPart = 2
    End Enum

    Public Enum XlSearchOrder
        xlByRows = 1
    End Enum

    Public Enum XlAutoFilterOperator
        xlAnd = 1
    End Enum

End Namespace
