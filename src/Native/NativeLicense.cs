/*
 * Wraps one native license object through a pointer and reads or writes its fields by passing a
 * NativeField value to typed exports. String writes return a ValidationStatus, and any value other
 * than Success becomes ValidationException. Dates cross as OLE Automation doubles through GetDate
 * and SetDate. The validation code is cached as an IValidationCode object. InstallToString and
 * InstallValidatedLicenseToString hand a key to native code and return the license text it writes
 * into a 2048-character buffer. The object's lifetime follows the same pattern as the key wrapper:
 * it is allocated in the constructor, deleted once by Dispose or the finalizer, and every call
 * after that throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace TelteRa.License.Native
{
  public class NativeLicense : ILicense
  {
    /// <summary>
    /// Stays null until ValidationCode is first read or is successfully set; after that the getter
    /// returns this object without asking native code again.
    /// </summary>
    IValidationCode m_validation_code = null;

    /// <summary>
    /// This enum is numbered on its own from IsValid as 0 through NodeType as 10, separately from
    /// the key's enum, and it must line up with the license exports in the same way.
    /// </summary>
    enum NativeField
    {
      IsValid,
      RequiresValidation,
      HasBeenValidated,
      IsValidationGracePeriodExpired,
      InstallToString,
      LicenseString,
      ValidationCode,
      LicenseExpirationDate,
      ValidationGracePeriodExpirationDate,
      ValidationInitiationDate,
      NodeType
    }

    #region PInvoke Methods
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CRmaLicense_New();
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CRmaLicense_Delete(IntPtr unmanagedLicense);
    
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaLicense_GetBool(IntPtr unmanagedLicense, NativeField nativeField);
        
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CRmaLicense_GetInt(IntPtr unmanagedLicense, NativeField nativeField);
        
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs (UnmanagedType.LPWStr)]
    private static extern string CRmaLicense_GetString(IntPtr unmanagedLicense, NativeField nativeField);
    /// <summary>
    /// Unlike the key exports, this one reports a ValidationStatus, so a caller learns why a value
    /// was refused.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern ValidationStatus CRmaLicense_SetString(IntPtr unmanagedLicense, NativeField nativeField, string value);
        
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern double CRmaLicense_GetDouble(IntPtr unmanagedLicense, NativeField nativeField);
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool CRmaLicense_SetDouble(IntPtr unmanagedLicense, NativeField nativeField, double value);
        
    /// <summary>
    /// Native code writes at most resultLength characters into the caller's StringBuilder, and Out
    /// marshaling copies them back after the call.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern ValidationStatus CRmaLicense_InstallToString(IntPtr unmanagedLicense, NodeType nodeType, 
        string key, int validationGracePeriodDays, 
        [MarshalAs(UnmanagedType.LPWStr), Out()] StringBuilder result, int resultLength);
        
        /// <summary>
        /// This variant reports only success or failure as a one-byte bool, with no
        /// ValidationStatus.
        /// </summary>
        [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs ( UnmanagedType.I1 )]
    private static extern bool CRmaLicense_InstallValidatedLicenseToString(IntPtr unmanagedLicense, NodeType nodeType, 
        string key, string validationCode, int validationGracePeriodDays, 
        [MarshalAs ( UnmanagedType.LPWStr ), Out()] StringBuilder result, int resultLength);
        
        [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern ValidationStatus CRmaLicense_SetCdKey(IntPtr unmanagedLicense, string key);
    #endregion

    /// <summary>
    /// Zero means no native license exists; every accessor checks this before calling native code.
    /// </summary>
    IntPtr m_unmanaged_license = IntPtr.Zero;

    public NativeLicense()
    {
      m_unmanaged_license = CRmaLicense_New();
    }

    /// <summary>
    /// A license string that native code refuses makes this constructor throw ValidationException
    /// after the native license has been allocated.
    /// </summary>
    public NativeLicense(string licenseString)
    {
      m_unmanaged_license = CRmaLicense_New();
      LicenseString = licenseString;
    }

    ~NativeLicense()
    {
      Dispose(false);
    }

    #region IDisposable Member

    public void Dispose()
    {
      Dispose(true);
    }

    /// <summary>
    /// Returns early on zero, so repeated calls and the finalizer run after Dispose delete the
    /// native license only once.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (m_unmanaged_license == IntPtr.Zero)
        return;

      CRmaLicense_Delete(m_unmanaged_license);
      m_unmanaged_license = IntPtr.Zero;
    }

    #endregion

    #region ILicense Members

    public IKey Key
    {
      get { throw new NotImplementedException(); }
      // Only the key's KeyString reaches native code; any status other than Success becomes
      // BadKeyException, and a null value throws NullReferenceException when KeyString is read.
      set {
        if (m_unmanaged_license == IntPtr.Zero)
          throw new UnmanagedObjectNotInitializedException();

        if (CRmaLicense_SetCdKey(m_unmanaged_license, value.KeyString) != ValidationStatus.Success)
          throw new BadKeyException();
      }
    }

    /// <summary>
    /// Both expiration dates are read-only here and decoded from OLE Automation doubles by GetDate.
    /// </summary>
    public DateTime ValidationGracePeriodExpirationDate
    {
      get { return GetDate( NativeField.ValidationGracePeriodExpirationDate ); }
    }

    public DateTime LicenseExpirationDate
    {
      get { return GetDate( NativeField.LicenseExpirationDate ); }
    }

    public IValidationCode ValidationCode
    {
      get
      {
          // Built once from native on first read and cached. Later reads return the same object
          // until the setter replaces it with a code that the licence accepts.
          if (m_validation_code == null)
          {
              var code = GetString(NativeField.ValidationCode);
              var date = GetDate(NativeField.ValidationInitiationDate);
              m_validation_code = new NativeValidationCode(code, date);
          }
        return m_validation_code;
      }
      set
      {
          // The initiation date is written before the code, so if native code then rejects the
          // code, the date has already changed natively while the cached object stays as it was.
          if (m_unmanaged_license == IntPtr.Zero)
          {
              throw new UnmanagedObjectNotInitializedException( );
          }

          SetDate( NativeField.ValidationInitiationDate, value.ValidationInitiationDate );
          var status = CRmaLicense_SetString(m_unmanaged_license, NativeField.ValidationCode, value.ValidationCodeString);

          // The exception is thrown before the cache is updated, so a rejected code never replaces
          // m_validation_code.
          if (status != ValidationStatus.Success)
              throw new ValidationException(status);
          m_validation_code = value;
      }
    }

    public NodeType NodeType
    {
      // Casts the stored integer straight to NodeType, so an unknown number comes back as an
      // unnamed enum value.
      get { return (NodeType)GetInt(NativeField.NodeType); }
    }

    /// <summary>
    /// Setting this goes through SetString, so native code can refuse the text with a
    /// ValidationException.
    /// </summary>
    public string LicenseString // string to be converted when creating or before installing
    {
      get { return GetString(NativeField.LicenseString); }
      set { SetString(NativeField.LicenseString, value); }
    }

    /// <summary>
    /// These two properties are explicit interface implementations, so they can only be reached
    /// through an ILicense reference, not through a NativeLicense variable.
    /// </summary>
    bool ILicense.RequiresValidation
    {
      get { return GetBool(NativeField.RequiresValidation); }
    }

    bool ILicense.IsValidationGracePeriodExpired
    {
      get { return GetBool(NativeField.IsValidationGracePeriodExpired); }
    }

    public bool HasBeenValidated
    {
      get { return GetBool(NativeField.HasBeenValidated); }
    }

    /// <summary>
    /// 'detachable' convenience method - NOT PART OF INTERFACE!
    /// </summary>
    public string InstallToString(NodeType nodeType, IKey key, int validationGracePeriodDays)
    {
        if (m_unmanaged_license == IntPtr.Zero)
        {
            throw new UnmanagedObjectNotInitializedException( );
        }

        // The buffer capacity and the resultLength argument are both 2048 and must be kept equal,
        // because native code trusts resultLength as the buffer's size.
        StringBuilder licenseString = new StringBuilder(2048);

        ValidationStatus status = CRmaLicense_InstallToString(m_unmanaged_license,
            nodeType, key.KeyString, validationGracePeriodDays, licenseString, 2048);

        if (status != ValidationStatus.Success)
        {
            throw new ValidationException(status);
        }

        // Returns whatever text native code wrote into the buffer, which can be empty if it wrote
        // nothing.
        return licenseString.ToString();
    }
    /// <summary>
    /// Takes the same steps as InstallToString but also passes a validation code; because the
    /// export returns only a bool, failure surfaces as an ArgumentException with no status or
    /// message.
    /// </summary>
    public string InstallValidatedLicenseToString(NodeType nodeType, IKey key, string validationCode, int validationGracePeriodDays)
    {
        if (m_unmanaged_license == IntPtr.Zero)
        {
            throw new UnmanagedObjectNotInitializedException( );
        }

        StringBuilder licenseString = new StringBuilder(2048);

        bool status = CRmaLicense_InstallValidatedLicenseToString(m_unmanaged_license,
            nodeType, key.KeyString, validationCode, validationGracePeriodDays, licenseString, 2048);

        if (!status)
        {
            throw new System.ArgumentException();
        }

        return licenseString.ToString();
    }
        #endregion

        #region Private Methods
        private int GetInt(NativeField field)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          return CRmaLicense_GetInt(m_unmanaged_license, field);
        }

        private bool GetBool(NativeField field)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          return CRmaLicense_GetBool(m_unmanaged_license, field);
        }

      /// <summary>
      /// Shared by both expiration dates and the validation initiation date; the pointer check
      /// happens inside GetDouble.
      /// </summary>
      private DateTime GetDate( NativeField field )
      {
        return DateTime.FromOADate(GetDouble(field));
      }

      /// <summary>
      /// Converts to an OLE Automation double so that ValidationCode's setter can store its
      /// initiation date through SetDouble.
      /// </summary>
      private void SetDate( NativeField field, DateTime date )
      {
        double oaDate = date.ToOADate();
        SetDouble( field, oaDate );
      }

      private string GetString(NativeField field)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          return CRmaLicense_GetString(m_unmanaged_license, field);
        }

        private void SetString(NativeField field, string value)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          // Every string write on the license goes through this status check, except the
          // ValidationCode setter and the Key setter, which call their exports directly.
          ValidationStatus result = CRmaLicense_SetString(m_unmanaged_license, field, value);
          if (result != ValidationStatus.Success)
            throw new ValidationException(result);
        }

        private double GetDouble(NativeField field)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          return CRmaLicense_GetDouble(m_unmanaged_license, field);
        }

        /// <summary>
        /// Used only by SetDate, so every double written to the license is an OLE Automation date.
        /// </summary>
        private void SetDouble(NativeField field, double value)
        {
          if (m_unmanaged_license == IntPtr.Zero)
            throw new UnmanagedObjectNotInitializedException();

          CRmaLicense_SetDouble(m_unmanaged_license, field, value);
        }
        #endregion
    }
}
