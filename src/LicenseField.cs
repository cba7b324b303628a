namespace TelteRa.License
{
	/// <summary>
	/// Bit offset initializer.
	/// </summary>
	public class LicenseField
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="name">Field name.</param>
		/// <param name="start">Start bit offset.</param>
		/// <param name="length">Field length.</param>
		public LicenseField(FieldName name, int start, int length)
		{
			// The start is counted in bits, not characters; with 5 bits per key character, bit 10
			// is the start of the third character.
			Name = name;
			StartBit = start;
			Length = length;
		}

		/// <summary>
		/// Gets field name.
		/// </summary>
		public FieldName Name { get; set; }

		/// <summary>
		/// Gets the start bit offset.
		/// </summary>
		public int StartBit { get; set; }

		/// <summary>
		/// Gets field length.
		/// </summary>
		public int Length { get; set; }
	}
}
