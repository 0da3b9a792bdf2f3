/*
 * Embedded COM interop view of a run of characters in a cell's text, giving its length and its
 * Font so that part of a value can be formatted.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("00020878-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
public interface Characters
{
	[DispId(118)]
	int Count { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(118)] get; }

	[DispId(146)]
	Font Font { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(146)] [return: MarshalAs(UnmanagedType.Interface)] get; }

}
