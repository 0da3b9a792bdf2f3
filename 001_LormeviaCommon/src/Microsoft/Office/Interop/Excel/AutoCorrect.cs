/*
 * Embedded COM interop view of Excel's AutoCorrect object with one read-write property, which
 * turns automatic filling of formulas in table columns on or off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("000208D4-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
public interface AutoCorrect
{
	[DispId(2642)]
	bool AutoFillFormulasInLists { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(2642)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(2642)] set; }

}
