namespace GARSAVIA.BUD01
{
	/// <summary>
	/// EPC サイズ
	/// </summary>
	public enum EPCLength
	{
		/// <summary>
		/// Each value is a raw byte sent to set the EPC length filter.
		/// </summary>
		bit96  = 0x06,
		bit128 = 0x08,
		bit256 = 0x10,
		bit496 = 0x1F
	}
}
