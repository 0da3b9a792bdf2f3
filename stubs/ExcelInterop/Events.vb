' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.
' The Application's events that the add-in handles, and the conditional formats of a range.

Imports System.Collections

Namespace Microsoft.Office.Interop.Excel

    Public Delegate Sub AppEvents_WorkbookOpenEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WorkbookBeforeSaveEventHandler(Wb As Workbook, SaveAsUI As Boolean, ByRef Cancel As Boolean)

    Public Interface AppEvents_Event
        Event WorkbookOpen As AppEvents_WorkbookOpenEventHandler
        Event WorkbookBeforeSave As AppEvents_WorkbookBeforeSaveEventHandler
    End Interface

    Public Interface FormatConditions
        Inherits IEnumerable
    End Interface

    Public Interface FormatCondition
        ReadOnly Property Interior As Interior
    End Interface

End Namespace
