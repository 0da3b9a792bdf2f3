/*
 * Declares a few COM interfaces of the Excel object model by hand: a defined name, the names
 * collection and autocorrect settings. Only the members listed here are reachable through them.
 * InterfaceType(2) is ComInterfaceType.InterfaceIsIDispatch, so every call is dispatched by its
 * DispId. The GUIDs and DispIds must match Excel's type library, or calls will bind to the wrong
 * member or fail. TypeIdentifier marks the interfaces for type equivalence with embedded interop
 * types of the same GUID.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// A single defined name, exposing only its text, parent, name and RefersTo members.
    /// </summary>
    [Guid("000208B9-0000-0000-C000-000000000046"), InterfaceType(2)]
    [DefaultMember("_Default")]
    [TypeIdentifier]
    [ComImport]
    public interface Name
    {
        /// <summary>
        /// DispId 0 is the default member, which late-bound callers reach without naming a
        /// property.
        /// </summary>
        [DispId(0)]
        string _Default { [DispId(0)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(150)]
        object Parent { [DispId(150)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(110)]
        string Name { [DispId(110)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(110)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The BStr and Struct marshalling attributes make this object cross the COM boundary as a
        /// VARIANT. The name's text is passed as a BSTR.
        /// </summary>
        [DispId(938)]
        object RefersTo { [DispId(938)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(938)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
    }

    /// <summary>
    /// The collection of defined names. It derives from IEnumerable so that foreach can walk it.
    /// </summary>
    [ComImport, TypeIdentifier]
    [Guid("000208B8-0000-0000-C000-000000000046")]
    [InterfaceType(2)]
    [DefaultMember("_Default")]
    public interface Names : IEnumerable
    {
        /// <summary>
        /// All three lookup arguments are optional VARIANTs, so a caller supplies only the key it
        /// uses.
        /// </summary>
        [DispId(170)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Name Item([In][Optional][MarshalAs(UnmanagedType.Struct)] object Index, [In][Optional][MarshalAs(UnmanagedType.Struct)] object IndexLocal, [In][Optional][MarshalAs(UnmanagedType.Struct)] object RefersTo);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Name _Default([In][Optional][MarshalAs(UnmanagedType.Struct)] object Index, [In][Optional][MarshalAs(UnmanagedType.Struct)] object IndexLocal, [In][Optional][MarshalAs(UnmanagedType.Struct)] object RefersTo);
        /// <summary>
        /// DispId -4 is the standard COM new-enum id. The custom marshaler turns the returned
        /// IEnumVARIANT into a .NET IEnumerator.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Exposes only the setting that controls automatic filling of formulas in table columns.
    /// </summary>
    [ComImport]
    [Guid("000208D4-0000-0000-C000-000000000046")]
    [InterfaceType(2)]
    [TypeIdentifier]
    public interface AutoCorrect
    {
        [DispId(2642)]
        bool AutoFillFormulasInLists { [DispId(2642), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] get; [DispId(2642), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] set; }
    }
}
