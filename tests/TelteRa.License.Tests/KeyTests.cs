using System;
using Xunit;

namespace TelteRa.License.Tests
{
	// Sample keys from the key format's notes.
	public class KeyTests
	{
		internal const string Impl6 = "RH60-U19Q-PFDM-UTA2-KR4C-KT18";
		internal const string Impl6WithoutPrefix = "U19Q-PFDM-UTA2-KR4C-KT18";
		internal const string Impl4Seats = "RH50-K1M0-7YDM-U3R2-P1DC-2X18";
		internal const string Impl5Eval = "RH50-P1LT-XC28-UA0L-81UC-KT18";
		internal const string Impl6LabSeats = "RH70-U6WR-XM29-4WNE-PX4D-Q218";
		internal const string Beta = "RH5B-K1LR-FFDM-U2FN-PP9C-M318";
		internal const string Brazil = "BR20-JKRQ-FDDC-U29T-PV8C-G8K8";

		static Key NewKey()
		{
			return new Key { Product = Product.Rhino, Version = 6.0, Edition = Edition.Commercial, Language = Language.English, ExpirationMethod = ExpirationMethod.NeverExpires, SequenceNumber = 1 };
		}

		[Theory]
		[InlineData(Impl6, 6, 6.0, Edition.Commercial, Language.English, ExpirationMethod.NeverExpires, 12345, 4321, 1, false)]
		[InlineData("rh60u19qpfdmuta2kr4ckt18", 6, 6.0, Edition.Commercial, Language.English, ExpirationMethod.NeverExpires, 12345, 4321, 1, false)]
		[InlineData(Impl4Seats, 4, 5.0, Edition.Educational, Language.German, ExpirationMethod.NeverExpires, 777, 1000, 10, true)]
		[InlineData(Impl5Eval, 5, 5.0, Edition.Eval, Language.French, ExpirationMethod.FixedDate, 4242, 65534, 1, false)]
		[InlineData(Impl6LabSeats, 6, 7.0, Edition.Lab, Language.Japanese, ExpirationMethod.FixedDate, 1048575, 1, 50, false)]
		public void DecodesTheFieldsOfAKey(string s, int implementation, double version, Edition edition, Language language,
			ExpirationMethod method, int sequence, int fingerprint, int seats, bool flags)
		{
			var key = new Key(s);
			Assert.Equal(implementation, key.ImplementationVersion);
			Assert.Equal(Product.Rhino, key.Product);
			Assert.Equal(version, key.Version);
			Assert.Equal(edition, key.Edition);
			Assert.Equal(language, key.Language);
			Assert.Equal(method, key.ExpirationMethod);
			Assert.Equal(sequence, key.SequenceNumber);
			Assert.Equal(fingerprint, key.Fingerprint);
			Assert.Equal(seats, key.LicenseCount);
			Assert.Equal(new[] { flags, flags, flags }, new[] { key.Locked, key.Upgrade, key.RequiresValidation });
			Assert.True(key.IsValid());
		}

		[Theory]
		[InlineData(null)]
		[InlineData("")]
		[InlineData("RH60-U19Q-PFDM-UTA2-KR4C-KT1")]
		[InlineData("RH60-U19Q-PFDM-UTA2-KR4C-KT1!")]
		[InlineData("00000000000000000000")]
		public void RefusesABadKeyString(string s)
		{
			Assert.Throws<BadKeyException>(() => new Key(s));
		}

		[Fact]
		public void IsValidFollowsTheRulesOfItsFields()
		{
			var key = NewKey();
			Assert.True(key.IsValid());

			key.ExpirationMethod = ExpirationMethod.FixedDate;
			Assert.False(key.IsValid());
			key.ExpirationDate = new DateTime(2027, 3, 15);
			Assert.True(key.IsValid());

			key = NewKey();
			key.SequenceNumber = 0;
			Assert.False(key.IsValid());
		}

		[Fact]
		public void AcceptsAKeyBuiltThroughItsSettersWithALargeFingerprint()
		{
			var key = new Key { Product = Product.Rhino, Version = 5.0, Edition = Edition.NFR, Language = Language.Italian,
				ExpirationMethod = ExpirationMethod.NeverExpires, SequenceNumber = 31337, Fingerprint = 65000, LicenseCount = 30 };
			Assert.True(key.IsValid());
			Assert.Equal("4-1500-0402-100-0031337-65000-30", key.SerialNumber);
		}

		[Theory]
		[InlineData(Impl4Seats, "4-1507-0303-100-0000777-01000-10")]
		[InlineData(Impl6, "6-1600-0101-1-12345-4321")]
		[InlineData(Impl6LabSeats, "6-1700-0604-225415-1048575-1")]
		public void DerivesTheSerialNumber(string s, string serialNumber)
		{
			Assert.Equal(serialNumber, new Key(s).SerialNumber);
		}

		[Fact]
		public void DerivesThePartNumberAndRefusesToSetOne()
		{
			var key = new Key(Impl4Seats);
			Assert.Equal("R50U-EL-DE", key.PartNumber);
			Assert.Throws<EncodeDisallowedException>(() => key.PartNumber = "R50");
		}

		[Fact]
		public void NamesTheProductAndEditionOfADecodedKey()
		{
			var key = new Key(Brazil);
			Assert.Equal("Brazil", key.ProductString);
			Assert.Equal("Not For Resale", key.EditionString);
			Assert.Equal("JKRQFDDCU29TPV8CG8K8", key.ShortKeyString);
		}

		[Theory]
		[InlineData("rh60u19qpfdmuta2kr4ckt18")]
		[InlineData(Impl6WithoutPrefix)]
		public void GivesTheShortKeyStringOfAKeyWithoutHyphensOrPrefix(string s)
		{
			Assert.Equal("U19QPFDMUTA2KR4CKT18", new Key(s).ShortKeyString);
		}

		[Fact]
		public void ComputesTheExpirationDate()
		{
			Assert.Equal(new DateTime(2027, 3, 1), new Key(Impl5Eval).ExpirationDate);
			Assert.Equal(new DateTime(2027, 3, 16), new Key(Impl6LabSeats).ExpirationDate);

			var key = new Key { Product = Product.Rhino, Version = 5.0, ExpirationMethod = ExpirationMethod.FixedDate };
			key.ExpirationDate = new DateTime(2007, 3, 15);
			Assert.Equal(new DateTime(2007, 4, 1), key.ExpirationDate);
		}

		[Theory]
		[InlineData(Impl6, Impl4Seats, true)]
		[InlineData(Impl6, Beta, false)]
		[InlineData(Impl6, Impl5Eval, false)]
		[InlineData(Impl6LabSeats, Impl6, false)]
		[InlineData(Impl6, Impl6LabSeats, false)]
		[InlineData(Brazil, Impl6, false)]
		public void DecidesWhichKeysMayBeUpgraded(string current, string previous, bool allowed)
		{
			Assert.Equal(allowed, new Key(current).CanUpgradeFromKey(new Key(previous)));
		}

		[Fact]
		public void RefusesAnUnlistedLicenseCount()
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => new Key(Impl6).LicenseCount = 7);
		}

		[Fact]
		public void GivesAFreshKeyAStableFingerprint()
		{
			var key = new Key { Product = Product.Rhino, Version = 6.0 };
			var fingerprint = key.Fingerprint;
			Assert.InRange(fingerprint, 1, 65533);
			Assert.Equal(fingerprint, key.Fingerprint);
		}

		[Fact]
		public void ResetLeavesAKeyThatIsNotValid()
		{
			var key = new Key(Impl6LabSeats);
			key.Reset();
			Assert.Null(key.KeyString);
			Assert.Equal(1, key.LicenseCount);
			Assert.False(key.IsValid());

			// A refused key with vendor bits set, then a key built through the setters.
			Assert.Throws<BadKeyException>(() => key.KeyString = "RH60-U19Q-PFDM-UTA2-KR4E-KT18");
			key.Reset();
			key.Product = Product.Rhino;
			key.Version = 6.0;
			key.Edition = Edition.Commercial;
			key.Language = Language.English;
			key.ExpirationMethod = ExpirationMethod.NeverExpires;
			key.SequenceNumber = 1;
			Assert.True(key.IsValid());
		}
	}
}
