using System;
using Xunit;
using TelteRa.License.Native;
using static TelteRa.License.Tests.KeyTests;

namespace TelteRa.License.Tests
{
  // The wrappers of src/Native/ over the native stand-in in stubs/rmalicense_c/.
  public class NativeTests
  {
    const string Impl4 = "RH40-K01Q-PFDM-U2GQ-M0DC-LX18";
    static readonly DateTime Date = new DateTime(2026, 12, 14, 10, 30, 0);

    [Theory]
    [InlineData(Impl4Seats)]
    [InlineData(Impl5Eval)]
    [InlineData(Impl6LabSeats)]
    [InlineData(Brazil)]
    [InlineData("rh60u19qpfdmuta2kr4ckt18")]
    public void NativeKeyDecodesAsKeyDoes(string s)
    {
      var key = new Key(s);
      var native = new NativeKey(s);
      Assert.Equal(
        (key.KeyString, key.ImplementationVersion, key.Product, key.Version, key.MajorVersion, key.MinorVersion, key.Edition, key.Language),
        (native.KeyString, native.ImplementationVersion, native.Product, native.Version, native.MajorVersion, native.MinorVersion, native.Edition, native.Language));
      Assert.Equal(
        (key.Locked, key.Upgrade, key.RequiresValidation, key.ExpirationMethod, key.ExpirationDate, key.SequenceNumber, key.Fingerprint, key.LicenseCount),
        (native.Locked, native.Upgrade, native.RequiresValidation, native.ExpirationMethod, native.ExpirationDate, native.SequenceNumber, native.Fingerprint, native.LicenseCount));
      Assert.Equal(key.SerialNumber, native.SerialNumber);
      Assert.Equal(key.IsValid(), native.IsValid());
    }

    [Theory]
    [InlineData("")]
    [InlineData("RH60-U19Q-PFDM-UTA2-KR4C-KT1")]
    [InlineData("RH60-U19Q-PFDM-UTA2-KR4C-KT1!")]
    [InlineData("00000000000000000000")]
    public void NativeKeyRefusesWhatKeyRefuses(string s)
    {
      Assert.Throws<ArgumentOutOfRangeException>(() => new NativeKey(s));
    }

    [Fact]
    public void NativeKeyBuiltThroughItsSettersAgreesWithKey()
    {
      var key = new NativeKey { Product = Product.Rhino, Version = 5.0, Edition = Edition.NFR, Language = Language.Italian,
        ExpirationMethod = ExpirationMethod.NeverExpires, SequenceNumber = 31337, Fingerprint = 65000, LicenseCount = 30 };
      Assert.Equal(4, key.ImplementationVersion);
      Assert.True(key.IsValid());
      Assert.Equal("4-1500-0402-100-0031337-65000-30", key.SerialNumber);
    }

    [Fact]
    public void NativeKeyRefusesAValueOutsideItsField()
    {
      var key = new NativeKey(Impl6);
      Assert.Throws<ArgumentOutOfRangeException>(() => key.LicenseCount = 7);
      Assert.Throws<ArgumentOutOfRangeException>(() => key.SerialNumber = key.SerialNumber);
      Assert.Equal(1, key.LicenseCount);
    }

    [Fact]
    public void NativeKeyResetsAndDisposes()
    {
      var key = new NativeKey(Impl6);
      key.Reset();
      Assert.False(key.IsValid());
      key.Dispose();
      Assert.Throws<UnmanagedObjectNotInitializedException>(() => key.SequenceNumber);
    }

    [Theory]
    [InlineData(Impl4Seats, NodeType.NetworkNode, true, "9999-12-31")]
    [InlineData(Impl5Eval, NodeType.StandAlone, false, "2027-03-01")]
    public void InstallsALicenseToAStringAndReadsItBack(string s, NodeType nodeType, bool requiresValidation, string expires)
    {
      var before = DateTime.Now.AddSeconds(-1);
      var licenseString = new NativeLicense().InstallToString(nodeType, new Key(s), 30);
      var after = DateTime.Now;

      ILicense license = new NativeLicense(licenseString);
      Assert.Equal(nodeType, license.NodeType);
      Assert.InRange(license.ValidationGracePeriodExpirationDate, before.AddDays(30), after.AddDays(30));
      Assert.Equal(requiresValidation, license.RequiresValidation);
      Assert.False(license.HasBeenValidated);
      Assert.Equal(DateTime.Parse(expires), license.LicenseExpirationDate);
    }

    [Fact]
    public void LicenseRefusesBadKeysAndStrings()
    {
      var license = new NativeLicense();
      Assert.Equal(ValidationStatus.InvalidKey,
        Assert.Throws<ValidationException>(() => license.InstallToString(NodeType.StandAlone, new Key(), 30)).ValidationStatus);
      Assert.Equal(ValidationStatus.InvalidLicense,
        Assert.Throws<ValidationException>(() => new NativeLicense("key=" + Impl6)).ValidationStatus);
      Assert.Throws<BadKeyException>(() => license.Key = new Key());
    }

    [Fact]
    public void LicenseTakesAValidationCodeForItsKey()
    {
      var key = new Key(Impl4Seats);
      var license = new NativeLicense(new NativeLicense().InstallToString(NodeType.StandAlone, key, 30));
      var code = new NativeValidationCode().ComputeValidationCode(Date, key, TimeSpan.Zero);
      var otherCode = new NativeValidationCode().ComputeValidationCode(Date, new Key(Impl6), TimeSpan.Zero);

      Assert.Equal(ValidationStatus.InvalidHash,
        Assert.Throws<ValidationException>(() => license.ValidationCode = new NativeValidationCode(otherCode, Date)).ValidationStatus);
      Assert.False(license.HasBeenValidated);
      Assert.Equal("", license.ValidationCode.ValidationCodeString);
      license.ValidationCode = new NativeValidationCode(code, Date);
      Assert.True(license.HasBeenValidated);
      Assert.True(new NativeLicense(license.LicenseString).HasBeenValidated);
      Assert.Throws<ValidationException>(() => license.ValidationCode = new NativeValidationCode(otherCode, Date.AddHours(1)));
      Assert.True(new NativeLicense(license.LicenseString).HasBeenValidated);

      Assert.Throws<ArgumentException>(() => new NativeLicense().InstallValidatedLicenseToString(NodeType.StandAlone, key, otherCode, 30));
      var validated = new NativeLicense().InstallValidatedLicenseToString(NodeType.StandAlone, key, code, 30);
      Assert.Equal(Date, new NativeLicense(validated).ValidationCode.ValidationInitiationDate);
    }

    [Fact]
    public void LicenseThrowsOnceDisposed()
    {
      var license = new NativeLicense();
      license.Dispose();
      Assert.Throws<UnmanagedObjectNotInitializedException>(() => license.ValidationCode);
    }

    [Fact]
    public void ValidationCodeChecksTheKey()
    {
      var key = new Key(Impl6);
      var code = new NativeValidationCode();
      var computed = code.ComputeValidationCode(Date, key, TimeSpan.FromHours(1));
      Assert.Equal(computed, new NativeValidationCode().ComputeValidationCode(Date, new Key(Impl6WithoutPrefix), TimeSpan.FromHours(1)));
      code.ValidationInitiationDate = Date;
      Assert.Matches("^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$", code.ValidationCodeString);
      Assert.Equal(ValidationStatus.Success, code.IsValid(key));
      Assert.Equal(ValidationStatus.InvalidHash, code.IsValid(new Key(Impl4Seats)));
    }

    // 1:30:30 counts 5430 seconds, 90 minutes or 1 hour, by the unit the key's product, version
    // and edition pick.
    [Theory]
    [InlineData(Beta, 5415, ValidationStatus.Success)]
    [InlineData(Impl4, 5415, ValidationStatus.ValidationCodeTooOld)]
    [InlineData(Impl4, 5000, ValidationStatus.Success)]
    [InlineData(Impl6, 5000, ValidationStatus.ValidationCodeTooOld)]
    [InlineData(Impl6, -5000, ValidationStatus.ValidationCodeTooNew)]
    public void ValidationCodeToleranceCountsTheKeysUnit(string s, int secondsAfter, ValidationStatus status)
    {
      var key = new Key(s);
      var code = new NativeValidationCode();
      code.ComputeValidationCode(Date, key, new TimeSpan(1, 30, 30));
      code.ValidationInitiationDate = Date.AddSeconds(secondsAfter);
      Assert.Equal(status, code.IsValid(key));
    }
  }
}
