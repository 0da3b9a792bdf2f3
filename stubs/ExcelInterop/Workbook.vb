' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Collections
Imports System.Reflection
Imports System.Runtime.CompilerServices
Imports System.Runtime.InteropServices
Imports Microsoft.Office.Core

Namespace Microsoft.Office.Interop.Excel

    Public Interface Workbooks
        Inherits IEnumerable
        Default ReadOnly Property _Default(Index As Object) As Workbook
        Function Add(Optional Template As Object = Nothing) As Workbook
        ReadOnly Property Count As Integer
        ''' <summary>
        ''' Excel's Workbooks.Open takes many more optional parameters after ReadOnly, such as
        ''' Format and Password. This stub declares only the first three.
        ''' </summary>
        Function Open(Filename As String, Optional UpdateLinks As Object = Nothing, Optional [ReadOnly] As Object = Nothing) As Workbook
    End Interface

    Public Interface Workbook
        ''' <summary>
        ''' Excel's Workbook.Close also takes Filename and RouteWorkbook after SaveChanges. Only
        ''' SaveChanges is declared here.
        ''' </summary>
        Sub Close(Optional SaveChanges As Object = Nothing)
        ReadOnly Property CustomXMLParts As CustomXMLParts
        ReadOnly Property Name As String
        ReadOnly Property Names As Names
        ReadOnly Property Path As String
        ReadOnly Property Sheets As Sheets
        ReadOnly Property Windows As Windows
        ReadOnly Property Worksheets As Sheets
    End Interface

    Public Interface Sheets
        Inherits IEnumerable
        <Dynamic> Default ReadOnly Property _Default(Index As Object) As <Dynamic> Object
        ReadOnly Property Count As Integer
    End Interface

    ' ComImport: C# calls a non-default parameterized property (Range[...]) only on a COM interface.
    <ComImport, Guid("000208D8-0000-0000-C000-000000000046")>
    Public Interface Worksheet
        Sub Activate()
        ReadOnly Property AutoFilter As AutoFilter
        Property AutoFilterMode As Boolean
        ReadOnly Property Cells As Range
        ReadOnly Property Columns As Range
        ReadOnly Property FilterMode As Boolean
        ReadOnly Property ListObjects As ListObjects
        Property Name As String
        ReadOnly Property Names As Names
        ReadOnly Property Outline As Outline
        <Dynamic> ReadOnly Property Parent As <Dynamic> Object
        ReadOnly Property ProtectContents As Boolean
        ReadOnly Property Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
        ReadOnly Property Rows As Range
        ReadOnly Property UsedRange As Range
        Property Visible As XlSheetVisibility
        ReadOnly Property Index As Integer
    End Interface

    Public Interface Chart
    End Interface

    Public Interface Outline
        Function ShowLevels(Optional RowLevels As Object = Nothing, Optional ColumnLevels As Object = Nothing) As <Dynamic> Object
    End Interface

    <Guid("000208B9-0000-0000-C000-000000000046")>
    <DefaultMember("_Default")>
    Public Interface Name
        <DispId(0)>
        ReadOnly Property _Default As String
        <DispId(150)>
        <Dynamic> ReadOnly Property Parent As <Dynamic> Object
        <DispId(110)>
        Property Name As String
        <DispId(938)>
        <Dynamic> Property RefersTo As <Dynamic> Object
        <Dynamic> Property RefersToLocal As <Dynamic> Object
        <Dynamic> Property RefersToR1C1 As <Dynamic> Object
        <Dynamic> Property RefersToR1C1Local As <Dynamic> Object
    End Interface

    <Guid("000208B8-0000-0000-C000-000000000046")>
    <DefaultMember("_Default")>
    Public Interface Names
        Inherits IEnumerable
        <DispId(170)>
        Function Item(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name
        <DispId(0)>
        Function _Default(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name
        <DispId(-4)>
        Shadows Function GetEnumerator() As IEnumerator
    End Interface

    Public Interface ListObject
        ReadOnly Property AutoFilter As AutoFilter
        Property Name As String
    End Interface

    Public Interface ListObjects
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <Guid("00024432-0000-0000-C000-000000000046")>
    Public Interface AutoFilter
        <DispId(197)>
        ReadOnly Property Range As Range
        <DispId(800)>
        ReadOnly Property FilterMode As Boolean
    End Interface

End Namespace
