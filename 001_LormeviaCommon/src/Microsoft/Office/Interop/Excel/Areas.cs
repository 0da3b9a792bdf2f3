/*
 * Embedded COM interop view of Excel's Areas collection, which exposes only enumeration over a
 * range's separate areas.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Excel;

[Guid("00020860-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeIdentifier]
[ComImport]
[DefaultMember("_Default")]
public interface Areas : IEnumerable
{
	/// <summary>
	/// DispId -4 is the COM enumerator member; the custom marshaler wraps the returned IEnumVARIANT
	/// as a .NET IEnumerator, so foreach works.
	/// </summary>
	[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[DispId(-4)]
	[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
	new IEnumerator GetEnumerator();

}
