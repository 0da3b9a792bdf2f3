/*
 * Embedded COM interop view of a sheet's AutoFilter: the range it covers and whether a filter is
 * currently applied.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("00024432-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
public interface AutoFilter
{
	[DispId(197)]
	Range Range { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(197)] [return: MarshalAs(UnmanagedType.Interface)] get; }

	[DispId(800)]
	bool FilterMode { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(800)] get; }

}
