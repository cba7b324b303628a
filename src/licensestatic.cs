using System;

/// <summary>
/// Build-wide constants. Everything here except the GUIDs and RegistryRoot is a compile-time const,
/// so assemblies that reference these values copy them in at build time and only pick up a change
/// when they are rebuilt.
/// </summary>
static class RhinoBuildConstants
{
  /// <summary>
  /// The full version string must stay in step with the numeric and shorter string constants below.
  /// Here "8.37.26307.15001" starts with MAJOR_MINOR_VERSION_STRING "8.37", and that starts with
  /// MAJOR_VERSION_STRING "8".
  /// </summary>
  public const string VERSION_STRING = "8.37.26307.15001";
  public const string MAJOR_MINOR_VERSION_STRING = "8.37";
  public const string MAJOR_VERSION_STRING = "8";

  /// <summary>
  /// Numeric forms of the leading parts of VERSION_STRING. MAJOR_VERSION also selects the registry
  /// key in RegistryRoot, so changing it moves where settings are read and written.
  /// </summary>
  public const int MAJOR_VERSION = 8;
  public const int MINOR_VERSION = 37;

  /// <summary>
  /// Build time stored as separate fields rather than a DateTime, so each part can be a
  /// compile-time constant. HOUR is on a 24-hour clock and MINUTE ranges from 0 to 59.
  /// </summary>
  public const int YEAR = 2026;
  public const int MONTH = 11;
  public const int DAY_OF_MONTH = 3;
  public const int HOUR = 15;
  public const int MINUTE = 0;

  /// <summary>
  /// A compile-time flag. Any branch that tests it against a constant is fixed when the referencing
  /// code is built.
  /// </summary>
  public const bool PRE_RELEASE = false;

  /// <summary>
  /// Chooses the commercial licence path. Like PRE_RELEASE, its value is baked into callers at
  /// build time.
  /// </summary>
  public const bool USE_COMMERCIAL_LICENSE = true;

  //GUIDS
  public static readonly System.Guid LICENSE_GUID_V7_COMMERCIAL = new System.Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");
  /// <summary>
  /// Each GUID identifies one licence product. It has to match byte for byte whatever the licensing
  /// side looks up, so never regenerate or reformat it.
  /// </summary>
  public static readonly System.Guid LICENSE_GUID_V8_COMMERCIAL = new System.Guid("868C63F5-3760-4A45-8600-5399CC57B47C");
  public static readonly System.Guid LICENSE_GUID_V6_WIP = new System.Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");

  /// <summary>
  /// Static readonly fields initialise in textual order. This line therefore has to stay below the
  /// GUIDs it copies, or it would pick up Guid.Empty.
  /// </summary>
  public static readonly System.Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V8_COMMERCIAL;
  /// <summary>
  /// Lets the previous major version's licence product be recognised alongside the current one.
  /// When MAJOR_VERSION changes, move both aliases forward together.
  /// </summary>
  public static readonly System.Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V7_COMMERCIAL;

  /// <summary>
  /// Analytics property identifier sent with tracking calls.
  /// </summary>
  public const string GoogleAnalyticsRhinoTrackingID = "UA-XXXXXX-XX";

  /// <summary>
  /// Computed on each read and relative to a registry hive that the caller picks. With
  /// MAJOR_VERSION 8 it gives "Software\TelteRa\Rhinoceros\8.0", so every minor release of one
  /// major version shares a single key.
  /// </summary>
  public static string RegistryRoot => $"Software\\TelteRa\\Rhinoceros\\{MAJOR_VERSION}.0";
}

namespace TelteRa.License
{
    /// <summary>
    /// Traps native exceptions thrown by RhinoLicense C++ code.
    /// </summary>
    [System.Serializable]
    public class LicenseException : System.Exception
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public LicenseException() { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public LicenseException(string message) : base(message) { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public LicenseException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected LicenseException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

    }

    /// <summary>
    /// Trap when you have tried to get crucial data from an unmanaged object before it was initialized.
    /// </summary>
    [System.Serializable]
    public class UnmanagedObjectNotInitializedException : LicenseException
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public UnmanagedObjectNotInitializedException() { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public UnmanagedObjectNotInitializedException(string message) : base(message) { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public UnmanagedObjectNotInitializedException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected UnmanagedObjectNotInitializedException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// Trap when you have tried to build an invalid RhinoLicenseKey.
    /// </summary>
    [System.Serializable]
    public class BadKeyException : System.Exception
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadKeyException() { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadKeyException(string message) : base(message) { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadKeyException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected BadKeyException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// Traps when you have given bad License data to a LicenseAgentBase.
    /// </summary>
    [System.Serializable]
    public class BadLicenseException : LicenseException
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadLicenseException() { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadLicenseException(string message) : base(message) { }
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadLicenseException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected BadLicenseException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// Traps is raised when you try to call Encode on a LicenseAgent whose AllowHWIDChange
    /// property is false.
    /// </summary>
    [System.Serializable]
    public class EncodeDisallowedException : LicenseException
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public EncodeDisallowedException() { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public EncodeDisallowedException(string message) : base(message) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public EncodeDisallowedException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected EncodeDisallowedException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// Traps attempts to set ValidationTolerance to an unrecognized value.
    /// </summary>
    [System.Serializable]
    public class BadValidationToleranceException : LicenseException
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationToleranceException() { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationToleranceException(string message) : base(message) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationToleranceException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected BadValidationToleranceException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    /// <summary>
    /// Traps attempts to set ValidationCode to an unrecognized value.
    /// </summary>
    [System.Serializable]
    public class BadValidationCodeException : LicenseException
    {
        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationCodeException() { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationCodeException(string message) : base(message) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public BadValidationCodeException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected BadValidationCodeException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
