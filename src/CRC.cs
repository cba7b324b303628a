using System.IO.Hashing;
using System.Text;

namespace TelteRa.License
{
	/// <summary>
	/// CRC-32 of a string's UTF-8 bytes, computed by System.IO.Hashing.
	/// </summary>
	internal static class CRC
	{
		public static uint CRC32(string value)
		{
			return Crc32.HashToUInt32(Encoding.UTF8.GetBytes(value));
		}
	}
}
