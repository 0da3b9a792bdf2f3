namespace IxnoLor
{
	/// <summary>
	/// The cell property a highlight colours. The values index arrays (EnumUtils.ArrayLength), so
	/// they start at zero and stay contiguous.
	/// </summary>
	public enum HighlightProperty
	{
		Interior = 0,
		Font = 1
	}
}
