namespace Lormevia.Common {

	public static partial class OleAPI {
		/// <summary>
		/// An OLE result code; it converts to true only for S_OK, so S_FALSE reads as false.
		/// </summary>
		public struct HRESULT {
			public const int S_OK = 0;

			private readonly int _value;

			private HRESULT (int value) {
				_value = value;
			}

			public static explicit operator bool (HRESULT hr) => hr._value == S_OK;

			public static explicit operator HRESULT (int value) => new HRESULT (value);

			public override string ToString () => "0x" + _value.ToString ("X8");
		}
	}
}
