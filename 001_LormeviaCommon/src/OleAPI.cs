using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Lormevia.Common {

	public static partial class OleAPI {
		/// <summary>
		/// PreserveSig keeps its default here and in CreateBindCtx, so a failure comes back as the
		/// returned HRESULT rather than as an exception.
		/// </summary>
		[DllImport ("ole32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
		public static extern HRESULT OleLoadFromStream (IStream pStm, [In] ref System.Guid riid, [MarshalAs (UnmanagedType.IUnknown)] out object ppvObj);

		[DllImport ("ole32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
		public static extern HRESULT CreateBindCtx (uint reserved, [MarshalAs (UnmanagedType.Interface)] out IBindCtx pctx);

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static nint GetComObjectId (object o) {
			// GetIUnknownForObject adds a reference, and releasing it at once keeps the count
			// balanced; the address then serves only as an identity value while o keeps the object
			// alive.
			var ptr = Marshal.GetIUnknownForObject (o);
			Marshal.Release (ptr);
			return ptr;
		}
	}
}
