using System;
using TelteRa.License;
using TelteRa.License.Native;

namespace KeyInfo
{
	/// <summary>
	/// Prints what the library reads from a key, first through Key, then through the native
	/// wrappers (here over the stand-in in stubs/rmalicense_c/): KeyInfo &lt;key&gt;
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: KeyInfo <key>");
				return 2;
			}

			Key key;
			try
			{
				key = new Key(args[0]);
			}
			catch (BadKeyException)
			{
				Console.WriteLine("Not a valid key: " + args[0]);
				return 1;
			}

			Console.WriteLine("Product:          {0} {1:0.0}", key.ProductString, key.Version);
			Console.WriteLine("Edition:          {0}", key.EditionString);
			Console.WriteLine("Language:         {0}", key.Language);
			Console.WriteLine("Flags:            locked {0}, upgrade {1}, requires validation {2}", key.Locked, key.Upgrade, key.RequiresValidation);
			// Only a fixed date is a date of its own; other methods have no date until activation.
			var expires = key.ExpirationMethod == ExpirationMethod.FixedDate ? key.ExpirationDate.ToString(", yyyy-MM-dd") : "";
			Console.WriteLine("Expiration:       {0}{1}", key.ExpirationMethod, expires);
			Console.WriteLine("Seats:            {0}", key.LicenseCount);
			Console.WriteLine("Sequence number:  {0}", key.SequenceNumber);
			Console.WriteLine("Fingerprint:      {0}", key.Fingerprint);
			Console.WriteLine("Valid:            {0}", key.IsValid());
			Console.WriteLine("Serial number:    {0}", key.SerialNumber);
			Console.WriteLine("Part number:      {0}", key.PartNumber);

			var nativeKey = new NativeKey(args[0]);
			Console.WriteLine("Native key:       serial number {0}, valid {1}", nativeKey.SerialNumber, nativeKey.IsValid());

			ILicense license = new NativeLicense(new NativeLicense().InstallToString(NodeType.StandAlone, key, 30));
			Console.WriteLine("Licence:          {0}, grace period ends {1:yyyy-MM-dd HH:mm}, requires validation {2}", license.NodeType, license.ValidationGracePeriodExpirationDate, license.RequiresValidation);

			var now = DateTime.Now;
			var code = new NativeValidationCode().ComputeValidationCode(now, key, TimeSpan.FromHours(1));
			var validationCode = new NativeValidationCode(code, now);
			Console.WriteLine("Validation code:  {0}, {1}", validationCode.ValidationCodeString, validationCode.IsValid(key));
			return 0;
		}
	}
}
