' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Runtime.InteropServices

Namespace Extensibility

    ' What a COM add-in implements for its host to connect and disconnect it.
    <Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")>
    Public Interface IDTExtensibility2
        Sub OnConnection(Application As Object, ConnectMode As ext_ConnectMode, AddInInst As Object, ByRef custom As Array)
        Sub OnDisconnection(RemoveMode As ext_DisconnectMode, ByRef custom As Array)
        Sub OnAddInsUpdate(ByRef custom As Array)
        Sub OnStartupComplete(ByRef custom As Array)
        Sub OnBeginShutdown(ByRef custom As Array)
    End Interface

    Public Enum ext_ConnectMode
        ext_cm_AfterStartup = 0
        ext_cm_Startup = 1
        ext_cm_External = 2
        ext_cm_CommandLine = 3
    End Enum

    Public Enum ext_DisconnectMode
        ext_dm_HostShutdown = 0
        ext_dm_UserClosed = 1
    End Enum

End Namespace

Namespace Microsoft.Office.Core

    ' What an add-in implements for its host to ask for its ribbon XML.
    <Guid("000C0396-0000-0000-C000-000000000046")>
    Public Interface IRibbonExtensibility
        Function GetCustomUI(RibbonID As String) As String
    End Interface

    ' The host's ribbon, handed to the add-in's onLoad callback.
    <Guid("000C03A7-0000-0000-C000-000000000046")>
    Public Interface IRibbonUI
        Sub Invalidate()
        Sub InvalidateControl(ControlID As String)
    End Interface

    ' The control the host passes to the add-in's callbacks.
    <Guid("000C0395-0000-0000-C000-000000000046")>
    Public Interface IRibbonControl
        ReadOnly Property Id As String
    End Interface

End Namespace
