' Stand-in for Microsoft Excel's (Office's) interop assembly: declarations only, the members this project calls.

Imports System.Collections
Imports System.Runtime.InteropServices

Namespace Microsoft.Office.Core

    ' ComImport: C# calls a non-default parameterized property (LanguageID[...]) only on a COM interface.
    <ComImport, Guid("000C0353-0000-0000-C000-000000000046")>
    Public Interface LanguageSettings
        <DispId(1)>
        ReadOnly Property LanguageID(Id As MsoAppLanguageID) As Integer
    End Interface

    Public Enum MsoAppLanguageID
        msoLanguageIDInstall = 1
        msoLanguageIDUI = 2
        msoLanguageIDHelp = 3
        msoLanguageIDExeMode = 4
        msoLanguageIDUIPrevious = 5
    End Enum

    Public Interface CustomXMLPart
        Sub Delete()
        ReadOnly Property XML As String
    End Interface

    Public Interface CustomXMLParts
        Inherits IEnumerable
        Function Add(Optional XML As String = "", Optional SchemaCollection As Object = Nothing) As CustomXMLPart
        Function SelectByNamespace(NamespaceURI As String) As CustomXMLParts
    End Interface

End Namespace
