/*
 * Embedded COM interop view of a single border line of a range, with read-write colour, colour
 * index, line style and weight.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("00020854-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
public interface Border
{
	/// <summary>
	/// Each property is typed as object and marshalled as a VARIANT, so callers convert the boxed
	/// value themselves. The DispId must match Excel's member ID, because calls are dispatched by
	/// that ID.
	/// </summary>
	[DispId(99)]
	object Color { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	/// <summary>
	/// ColorIndex is a palette index, kept separately from the Color value.
	/// </summary>
	[DispId(97)]
	object ColorIndex { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(97)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(97)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	/// <summary>
	/// StateFlags.BorderLineStyle names this setting among the ones the state flags cover.
	/// </summary>
	[DispId(119)]
	object LineStyle { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(119)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(119)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	/// <summary>
	/// Weight, like the other properties, is read and written as a boxed value.
	/// </summary>
	[DispId(120)]
	object Weight { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(120)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(120)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

}
