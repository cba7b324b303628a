using System.Collections.Generic;

namespace TelteRa.License
{
	/// <summary>
	/// The Max.DataBits bits of a key, each value written most significant bit first, and the
	/// field layout of the key's implementation version. A field the layout does not hold reads 0.
	/// </summary>
	internal class BinaryKey
	{
		private readonly bool[] m_bits = new bool[(int) Max.DataBits];
		private List<LicenseField> m_layout;

		public BinaryKey(int implementationVersion)
		{
			SetImplementationVersion(implementationVersion);
		}

		public void SetImplementationVersion(int implementationVersion)
		{
			// ImplementationVersion stands at the same place in every layout, so it can be read
			// before the layout is known.
			m_layout = new List<LicenseField> { new LicenseField(FieldName.ImplementationVersion, 0, 3) };
			if (implementationVersion < 4 || implementationVersion > 6)
				return;

			m_layout.Add(new LicenseField(FieldName.Product, 3, 4));
			m_layout.Add(new LicenseField(FieldName.Version, 7, 7));
			m_layout.Add(new LicenseField(FieldName.RequiresValidation, 14, 1));
			m_layout.Add(new LicenseField(FieldName.Locked, 15, 1));
			m_layout.Add(new LicenseField(FieldName.Upgrade, 16, 1));
			m_layout.Add(new LicenseField(FieldName.Edition, 17, 5));
			m_layout.Add(new LicenseField(FieldName.Language, 22, 5));
			m_layout.Add(new LicenseField(FieldName.ExpirationMethod, 27, 3));
			m_layout.Add(new LicenseField(FieldName.ExpirationCounter, 30, 9));
			m_layout.Add(new LicenseField(FieldName.SequenceNumber, 39, 20));
			m_layout.Add(new LicenseField(FieldName.Fingerprint, 59, 16));
			m_layout.Add(new LicenseField(FieldName.VendorId, 75, 4));
			m_layout.Add(new LicenseField(FieldName.LicenseCount, 79, 3));
			// Implementation 6 takes the expiration days from the reserved bits.
			if (implementationVersion == 6)
			{
				m_layout.Add(new LicenseField(FieldName.ExpirationCounterDays, 82, 5));
				m_layout.Add(new LicenseField(FieldName.Reserved, 87, 7));
			}
			else
				m_layout.Add(new LicenseField(FieldName.Reserved, 82, 12));
			m_layout.Add(new LicenseField(FieldName.Checksum, 94, 4));
		}

		public void Set(int start, int length, int value)
		{
			for (var i = 0; i < length; i++)
				m_bits[start + i] = ((value >> (length - 1 - i)) & 1) != 0;
		}

		public int Get(FieldName name)
		{
			var field = m_layout.Find(f => f.Name == name);
			return field == null ? 0 : Read(field.StartBit, field.Length);
		}

		public bool GetBool(FieldName name)
		{
			return Get(name) != 0;
		}

		/// <summary>
		/// XORs letter group i (5 bits) with (i*7 + 3) &amp; 31; scrambling twice restores the bits.
		/// </summary>
		public void Scramble()
		{
			for (var i = 0; i < (int) Max.DataBits/5; i++)
				Set(i*5, 5, Read(i*5, 5) ^ ((i*7 + 3) & 31));
		}

		private int Read(int start, int length)
		{
			var value = 0;
			for (var i = 0; i < length; i++)
				value = (value << 1) | (m_bits[start + i] ? 1 : 0);
			return value;
		}
	}
}
