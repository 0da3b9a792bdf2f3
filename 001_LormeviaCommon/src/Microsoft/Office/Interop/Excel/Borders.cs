/*
 * Embedded COM interop view of a range's borders as a whole. Setting colour, colour index, line
 * style or weight here acts on the collection, and the indexer picks a single Border by
 * XlBordersIndex.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("00020855-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
public interface Borders : IEnumerable
{
	/// <summary>
	/// These DispIds are the same as Border's, so the same property reads and writes work on one
	/// edge or on the whole collection.
	/// </summary>
	[DispId(99)]
	object Color { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	[DispId(97)]
	object ColorIndex { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(97)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(97)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	[DispId(119)]
	object LineStyle { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(119)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(119)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	[DispId(120)]
	object Weight { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(120)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(120)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

	/// <summary>
	/// The indexer is COM member 0, the default member, and is named _Default to match
	/// DefaultMember. XlBordersIndex selects the edge or line, for example a left edge or an inside
	/// line, and the result is marshalled as a live Border interface.
	/// </summary>
	[IndexerName("_Default")]
	[DispId(0)]
	Border this[[In] XlBordersIndex Index] { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }

}
