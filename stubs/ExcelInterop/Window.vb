' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Collections
Imports System.Runtime.CompilerServices

Namespace Microsoft.Office.Interop.Excel

    Public Interface Window
        Function Activate() As <Dynamic> Object
        ReadOnly Property ActivePane As Pane
        <Dynamic> ReadOnly Property ActiveSheet As <Dynamic> Object
        Property DisplayFormulas As Boolean
        Property DisplayGridlines As Boolean
        Property DisplayHeadings As Boolean
        Property DisplayHorizontalScrollBar As Boolean
        Property DisplayOutline As Boolean
        Property DisplayRightToLeft As Boolean
        Property DisplayRuler As Boolean
        Property DisplayVerticalScrollBar As Boolean
        Property DisplayWhitespace As Boolean
        Property DisplayWorkbookTabs As Boolean
        Property DisplayZeros As Boolean
        Property FreezePanes As Boolean
        Property GridlineColor As Integer
        Property GridlineColorIndex As XlColorIndex
        ReadOnly Property Panes As Panes
        <Dynamic> ReadOnly Property Parent As <Dynamic> Object
        ReadOnly Property RangeSelection As Range
        ReadOnly Property SelectedSheets As Sheets
        Property Split As Boolean
        Property SplitColumn As Integer
        Property SplitRow As Integer
        ''' <summary>
        ''' Excel's XlWindowView also has page break preview (2) and page layout view (3). Reading
        ''' View in those modes gives a value with no member name here.
        ''' </summary>
        Property View As XlWindowView
        <Dynamic> Property Zoom As <Dynamic> Object
    End Interface

    Public Interface Windows
        Inherits IEnumerable
        Default ReadOnly Property _Default(Index As Object) As Window
    End Interface

    Public Interface Pane
        Function Activate() As Boolean
        ReadOnly Property Index As Integer
        Property ScrollColumn As Integer
        Property ScrollRow As Integer
    End Interface

    Public Interface Panes
        ReadOnly Property Count As Integer
        Default ReadOnly Property _Default(Index As Integer) As Pane
    End Interface

End Namespace
