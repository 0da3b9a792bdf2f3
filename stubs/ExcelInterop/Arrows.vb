' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.
' The members that exploring dependents and precedents through Excel's trace arrows calls
' (Features/Formulas/Dependents), as further parts of the interfaces declared beside this file.

Imports System.Runtime.CompilerServices

Namespace Microsoft.Office.Interop.Excel

    Partial Public Interface Range
        Function NavigateArrow(Optional TowardPrecedent As Object = Nothing, Optional ArrowNumber As Object = Nothing,
                               Optional LinkNumber As Object = Nothing) As <Dynamic> Object
        Function ShowDependents(Optional Remove As Object = Nothing) As <Dynamic> Object
        Function ShowPrecedents(Optional Remove As Object = Nothing) As <Dynamic> Object
    End Interface

    Partial Public Interface Worksheet
        Sub ClearArrows()
    End Interface

    Partial Public Interface Workbook
        Property ForceFullCalculation As Boolean
    End Interface

End Namespace
