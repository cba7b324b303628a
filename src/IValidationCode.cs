/*
 * Declares the contracts and enumerations the licensing code shares: IKey holds the fields of a
 * product key, ILicense ties a key to a validation code and an install node type, and
 * IValidationCode computes and checks codes for a key. ValidationStatus gives the result codes
 * that validation returns, and the remaining enums give the values that key fields may take.
 */
using System;

namespace TelteRa.License
{
  public interface IKey
  {

    /// <summary>
    /// The full key string; ShortKeyString is a read-only alternate form of the same key.
    /// </summary>
    string KeyString
    {
      get;
      set;
    }

    string ShortKeyString
    {
      get;
    }

    string SerialNumber
    {
      get;
      set;
    }

    int ImplementationVersion
    {
      get;
      set;
    }

    string PartNumber
    {
      get;
      set;
    }

    Product Product
    {
      get;
      set;
    }

    string ProductString
    {
      get;
    }

    /// <summary>
    /// Version is a settable double, while MajorVersion and MinorVersion are read-only companions
    /// to it.
    /// </summary>
    double Version
    {
      get;
      set;
    }

    int MajorVersion
    {
      get;
    }

    int MinorVersion
    {
      get;
    }

    Language Language
    {
      get;
      set;
    }

    Edition Edition
    {
      get;
      set;
    }

    bool Locked
    {
      get;
      set;
    }

    bool Upgrade
    {
      get;
      set;
    }

    bool RequiresValidation
    {
      get;
      set;
    }

    ExpirationMethod ExpirationMethod
    {
      get;
      set;
    }

    DateTime ExpirationDate
    {
      get;
      set;
    }

    int SequenceNumber
    {
      get;
      set;
    }
    int Fingerprint
    {
      get;
      set;
    }

    int LicenseCount
    {
      get; set;
    }

    /// <summary>
    /// Reports whether the key's current field values form a valid key; Reset returns the key to
    /// its initial state.
    /// </summary>
    bool IsValid();

    void Reset();
  }

  public interface ILicense
  {
    /// <summary>
    /// Instance of the IKey object for this license
    /// </summary>
    IKey Key
    {
      get;
      set;
    }

    IValidationCode ValidationCode
    {
      get;
      set;
    }

    DateTime LicenseExpirationDate
    {
      get;
    }

    DateTime ValidationGracePeriodExpirationDate
    {
      get;
    }

    NodeType NodeType
    {
      get;
    }

    string LicenseString
    {
      get;
      set;
    }

    bool RequiresValidation
    {
      get;
    }

    bool IsValidationGracePeriodExpired
    {
      get;
    }

    bool HasBeenValidated
    {
      get;
    }

    /// <summary>
    /// Both install methods return the license as a string; the second also takes an already known
    /// validation code, and both take a grace period in days.
    /// </summary>
    string InstallToString(NodeType nodeType, IKey key, int validationGracePeriodDays);
    string InstallValidatedLicenseToString(NodeType nodeType, IKey key, string validationCode, int validationGracePeriodDays);
  }

  public interface IValidationCode
  {
    int TimeZoneOffset
    {
      get;
    }

    DateTime ValidationInitiationDate
    {
      get;
      set;
    }

    string ValidationCodeString
    {
      get;
      set;
    }

    /// <summary>
    /// The tolerance is a TimeSpan here; implementations choose what unit it is counted in.
    /// </summary>
    String ComputeValidationCode(DateTime validationTime, IKey key, TimeSpan tolerance);

    /// <summary>
    /// The key is passed in so the code is checked against that key rather than one set earlier.
    /// </summary>
    ValidationStatus IsValid(IKey key);
  }

  /// <summary>
  /// Every member has an explicit number, so an integer status from native code maps by a plain
  /// cast; an integer not listed here still casts, but to an unnamed value that no case will match.
  /// </summary>
  public enum ValidationStatus
  {
    Success = 200,

    KeyNotInitialized = 301,
    InvalidVersion = 302,
    InvalidChecksum = 303,
    InvalidHash = 304,

    ValidationCodeTooOld = 305,
    ValidationCodeTooNew = 306,

    SetValidationCodeFailed = 307,

    WriteToFileFailed = 308,

    InvalidToleranceUnit = 309,

    ConnectFailed = 400,

    InvalidResponse = 700,
    InvalidLicense = 800,
    UnknownFailure = 900,

    InvalidKey = 901,
    TooManyValidations = 902,
    InvalidValidationCode = 903,
    InvalidExpirationDate = 904,
    SerialNumberError = 905,
    InvalidMachineId = 906,
    InvalidLocaleId = 907,
    InvalidTimeZone = 908,
    LicenseExpired = 909,
    UpgradeInvalid = 913,
    WrongEmail = 914,
    UpgradedAlready = 915,
    UpgradedLicenseNotValidated = 916,
    UpgradedLicenseWrongEmail = 917,
    InconsistentData = 918,
    WrongEmailDomain = 919
  }

  /// <summary>
  /// These numbers differ from Language, where English is 1 rather than 1033, so converting between
  /// the two enums needs an explicit mapping rather than a cast.
  /// </summary>
  public enum SupportedLocales
  {
    Undefined = 0,
    English = 1033,
    ChineseTraditional = 1028,
    ChineseSimplified = 2052,
    Czech = 1029,
    German = 1031,
    Spanish = 1034,
    French = 1036,
    Italian = 1040,
    Japanese = 1041,
    Korean = 1042,
    Polish = 1045
  }

  /// <summary>
  /// Implicitly numbered 0, 1 and 2.
  /// </summary>
  public enum NodeType
  {
    StandAlone,
    NetworkNode,
    NetworkNodeCheckedOut
  }

  /// <summary>
  /// ValidationToleranceUnit and Max have no access modifier, so they are internal to the assembly.
  /// </summary>
  enum ValidationToleranceUnit
  {
    Seconds,
    Minutes,
    Hours
  }

  /// <summary>
  /// Most members are one less than a power of two, such as 127 = 2^7 - 1 and 511 = 2^9 - 1;
  /// Fingerprint (65534) and DataBits (100) are not of that form.
  /// </summary>
  enum Max
  {
    Product = 15,
    Version = 127,
    InstallType = 31,
    Language = 31,
    Fingerprint = 65534,
    ImplementationVersion = 7,
    ExpirationMethod = 7,
    ExpirationCounter = 511,
    ExpirationCounterDays = 31,
    SequenceNumber = 1048575,
    Checksum = 15,
    Vendor = 15,
    DataBits = 100
  }

  /// <summary>
  /// Count is not a product; being last and implicitly numbered, it is one more than the highest
  /// member, here 11.
  /// </summary>
  public enum Product
  {
    Undefined = 0,
    Rhino = 1,
    AccuRender = 2,
    Flamingo = 3,
    Rhino2 = 4,
    Penguin = 5,
    Bongo = 6,
    Brazil = 7,
    AccuRenderNXT = 8,
    nXtRenderFarm = 9,
    MacRhino = 10,
    Count
  }

  /// <summary>
  /// Count is 14, one past Neutral.
  /// </summary>
  public enum Language
  {
    Undefined = 0,
    English = 1,
    Spanish = 2,
    German = 3,
    Italian = 4,
    French = 5,
    Japanese = 6,
    ChineseTraditional = 7,
    Korean = 8,
    Czech = 9,
    European = 10,
    Asian = 11,
    ChineseSimplified = 12,
    Neutral = 13,
    Count
  }

  /// <summary>
  /// Members after Undefined are numbered implicitly from 1, so RolandDGA is 14 and Count is 15;
  /// inserting a member in the middle renumbers every member after it.
  /// </summary>
  public enum Edition
  {
    Undefined = 0,
    Commercial,
    NFR,
    Educational,
    Lab,
    Preview,
    Beta,
    BetaLab,
    Eval,
    CommercialIgnoreOS,
    NFRLab,
    Corporate,
    CorporateNeverLocked,
    LabWithZoo,
    RolandDGA,
    Count
  }

  /// <summary>
  /// Count is 4, one past MonthsFromActivation.
  /// </summary>
  public enum ExpirationMethod
  {
    Undefined = 0,
    NeverExpires,
    FixedDate,
    MonthsFromActivation,
    Count
  }

  /// <summary>
  /// Implicitly numbered from 0 through Checksum at 16, so the order of members fixes each field's
  /// number.
  /// </summary>
  public enum FieldName
  {
    ImplementationVersion = 0,
    Product,
    Version,
    RequiresValidation,
    Locked,
    Upgrade,
    Edition,
    Language,
    ExpirationMethod,
    ExpirationCounter,
    SequenceNumber,
    Fingerprint,
    VendorId,
    LicenseCount,
    ExpirationCounterDays,
    Reserved,
    Checksum
  }
}
