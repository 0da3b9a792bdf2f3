' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Runtime.CompilerServices
Imports System.Runtime.InteropServices
Imports Microsoft.Office.Core

Namespace Microsoft.Office.Interop.Excel

    ' ComImport: C# calls a non-default parameterized property (International[...]) only on a COM interface.
    <ComImport, Guid("000208D5-0000-0000-C000-000000000046")>
    Public Interface Application
        Inherits AppEvents_Event
        ' App.ExcelApp[reference]: Excel's evaluate member (DISPID_EVALUATE), as square brackets in VBA.
        <DispId(-5)>
        <Dynamic> Default ReadOnly Property _Evaluate(Name As Object) As <Dynamic> Object
        ''' <summary>
        ''' Excel's interop gives Application a CoClass attribute, so New Application() can start
        ''' Excel. This stub declares no such class, so code compiled against it cannot create an
        ''' Application this way.
        ''' </summary>
        ReadOnly Property ActiveCell As Range
        <Dynamic> ReadOnly Property ActiveSheet As <Dynamic> Object
        ReadOnly Property ActiveWindow As Window
        ReadOnly Property ActiveWorkbook As Workbook
        ReadOnly Property AutoCorrect As AutoCorrect
        ReadOnly Property Build As Integer
        ''' <summary>
        ''' The XlCalculation enum here names only manual mode. Excel's enum also has automatic
        ''' (-4105) and semiautomatic (2). If Excel reports one of those, it arrives as a bare
        ''' number with no member name.
        ''' </summary>
        Property Calculation As XlCalculation
        Property Cursor As XlMousePointer
        Property DisplayAlerts As Boolean
        Property EnableEvents As Boolean
        ReadOnly Property Hwnd As Integer
        <Dynamic> ReadOnly Property International(Optional Index As Object = Nothing) As <Dynamic> Object
        Function Intersect(Arg1 As Range, Arg2 As Range,
                           Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing,
                           Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing,
                           Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing,
                           Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing,
                           Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing,
                           Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing,
                           Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing,
                           Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing,
                           Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing,
                           Optional Arg30 As Object = Nothing) As Range
        ReadOnly Property LanguageSettings As LanguageSettings
        Sub OnKey(Key As String, Optional Procedure As Object = Nothing)
        Property ReferenceStyle As XlReferenceStyle
        Function Run(Optional Macro As Object = Nothing,
                         Optional Arg1 As Object = Nothing, Optional Arg2 As Object = Nothing, Optional Arg3 As Object = Nothing,
                         Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing,
                         Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing,
                         Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing,
                         Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing,
                         Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing,
                         Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing,
                         Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing,
                         Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing,
                         Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As <Dynamic> Object
        Property ScreenUpdating As Boolean
        <Dynamic> ReadOnly Property Selection As <Dynamic> Object
        Sub SendKeys(Keys As Object, Optional Wait As Object = Nothing)
        Property TransitionNavigKeys As Boolean
        Function Union(Arg1 As Range, Arg2 As Range,
                       Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing, Optional Arg5 As Object = Nothing,
                       Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing, Optional Arg8 As Object = Nothing,
                       Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing, Optional Arg11 As Object = Nothing,
                       Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing, Optional Arg14 As Object = Nothing,
                       Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing, Optional Arg17 As Object = Nothing,
                       Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing, Optional Arg20 As Object = Nothing,
                       Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing, Optional Arg23 As Object = Nothing,
                       Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing, Optional Arg26 As Object = Nothing,
                       Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing, Optional Arg29 As Object = Nothing,
                       Optional Arg30 As Object = Nothing) As Range
        ReadOnly Property Version As String
        ReadOnly Property Workbooks As Workbooks
        ReadOnly Property WorksheetFunction As WorksheetFunction
        <Dynamic> Property StatusBar As <Dynamic> Object
        Function Evaluate(Name As Object) As <Dynamic> Object
    End Interface

    <Guid("000208D4-0000-0000-C000-000000000046")>
    Public Interface AutoCorrect
        <DispId(2642)>
        Property AutoFillFormulasInLists As Boolean
    End Interface

    Public Interface WorksheetFunction
        Function CountBlank(Arg1 As Range) As Double
    End Interface

End Namespace
