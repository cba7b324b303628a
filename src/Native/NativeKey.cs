/*
 * Wraps one native key object that is reached through a pointer and exposes each of its fields as
 * a typed property. Each property passes a NativeField value to a private helper. The helper
 * checks the pointer and then calls the matching typed export: string, int, double or bool.
 * Setters turn a false reply from native code into ArgumentOutOfRangeException, while getters pass
 * the native value through unchecked. A constructor allocates the native key, and Dispose or the
 * finalizer deletes it and zeroes the pointer, after which every property and method throws
 * UnmanagedObjectNotInitializedException.
 */
using System;
using System.Runtime.InteropServices;

namespace TelteRa.License.Native
{
  public class NativeKey : IKey
  {
    #region PInvoke Methods
    /// <summary>
    /// Allocates the native key; the returned pointer belongs to this instance until Dispose or the
    /// finalizer hands it to CRmaCdKey3_Delete.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CRmaCdKey3_New();
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CRmaCdKey3_Delete(IntPtr unmanagedKey);
    /// <summary>
    /// The export returns a one-byte bool, so the I1 attribute makes the marshaler read a single
    /// byte instead of the default four-byte Win32 BOOL.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_IsValid(IntPtr unmanagedKey);
    #endregion

    #region NativeField enum
    // This enum must match a similar one in rmalicense_c\rmalicense_c.h or else very bad things will happen... and
    // no you won't be warned that something isn't matching.
    enum NativeField
    {
      /// <summary>
      /// Members take implicit values from 0 in declaration order, so KeyString is 0, Product is 5,
      /// ExpirationDate is 16 and LicenseCount is 19; inserting, removing or reordering a member
      /// changes the number sent for every later member.
      /// </summary>
      KeyString,
      ShortKeyString,
      SerialNumber,
      ImplementationVersion,
      PartNumber,
      Product,
      Version,
      MajorVersion,
      MinorVersion,
      Language,
      Edition,
      Locked,
      Upgrade,
      RequiresValidation,
      ExpirationMethod,
      /// <summary>
      /// No property reads or writes this field, but it still occupies value 15 and so keeps the
      /// numbers of the members below it in place.
      /// </summary>
      ExpirationCounter,
      ExpirationDate,
      SequenceNumber,
      Fingerprint,
      LicenseCount
    }
    #endregion

    #region PInvoke Methods
    /// <summary>
    /// The marshaler copies the returned wide string into a managed string; by standard interop
    /// rules it then releases the native buffer with CoTaskMemFree.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    private static extern string CRmaCdKey3_GetString(IntPtr unmanagedKey, NativeField nativeField);
    /// <summary>
    /// Returns false when native code rejects the value for that field, and SetString below turns
    /// this into ArgumentOutOfRangeException.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_SetString(IntPtr unmanagedKey, NativeField nativeField, 
      [MarshalAs(UnmanagedType.LPWStr)] string value);

    /// <summary>
    /// Serves plain integer fields and also the enum-typed properties, which cast their enum to and
    /// from Int32 across this call.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CRmaCdKey3_GetInt(IntPtr unmanagedKey, NativeField nativeField);
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_SetInt(IntPtr unmanagedKey, NativeField nativeField, int value);

    /// <summary>
    /// Carries Version and also ExpirationDate, which crosses as an OLE Automation date number.
    /// </summary>
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern double CRmaCdKey3_GetDouble(IntPtr unmanagedKey, NativeField nativeField);
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_SetDouble(IntPtr unmanagedKey, NativeField nativeField, double value);

    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_GetBool(IntPtr unmanagedKey, NativeField nativeField);
    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CRmaCdKey3_SetBool(IntPtr unmanagedKey, NativeField nativeField, bool value);

    [DllImport("C:\\dev\\rhino\\6\\trunk\\src4\\ProductLicenseSystem\\rmalicense_c\\Debug\\rmalicense_c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CRmaCdKey3_Reset(IntPtr unmanagedKey);
    #endregion

    /// <summary>
    /// Zero means no native key exists, either because allocation returned zero or because Dispose
    /// has run; every helper tests this before calling native code.
    /// </summary>
    IntPtr m_unmanaged_key = IntPtr.Zero;


    public NativeKey()
    {
      m_unmanaged_key = CRmaCdKey3_New();
    }

    /// <summary>
    /// KeyString is set after allocation, so a key string that native code rejects makes the
    /// constructor throw ArgumentOutOfRangeException; the key already allocated is then released
    /// only when the finalizer runs.
    /// </summary>
    public NativeKey(string keyString)
    {
      m_unmanaged_key = CRmaCdKey3_New();
      KeyString = keyString;
    }

    /// <summary>
    /// Lets the native key be released by garbage collection when Dispose was never called.
    /// </summary>
    ~NativeKey()
    {
      Dispose(false);
    }

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
    }

        /// <summary>
        /// Deletes the native key at most once, because the pointer is zeroed afterwards and a
        /// second call finds zero and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_unmanaged_key != IntPtr.Zero)
            {
                CRmaCdKey3_Delete(m_unmanaged_key);
            }

            m_unmanaged_key = IntPtr.Zero;
        }

        #endregion

        #region Properties

        public string KeyString
        {
            get { return GetString(NativeField.KeyString); }
            set { SetString(NativeField.KeyString, value); }
        }

        /// <summary>
        /// Read-only; native code produces this value from the key's own data, and no setter exists
        /// for it.
        /// </summary>
        public string ShortKeyString
        {
            get { return GetString(NativeField.ShortKeyString); }
        }

        public string SerialNumber
        {
            get { return GetString(NativeField.SerialNumber); }
            set { SetString(NativeField.SerialNumber, value); }
        }

        public int ImplementationVersion
        {
            get { return GetInt(NativeField.ImplementationVersion); }
            set { SetInt(NativeField.ImplementationVersion, value); }
        }

        public String PartNumber
        {
            get { return GetString(NativeField.PartNumber); }
            set { SetString(NativeField.PartNumber, value); }
        }

        /// <summary>
        /// The integer stored by native code is cast straight to Product, so a number with no
        /// matching member still comes back as an unnamed enum value.
        /// </summary>
        public Product Product
        {
            get { return (Product)GetInt(NativeField.Product); }
            set { SetInt(NativeField.Product, (Int32)value); }
        }
        
        /// <summary>
        /// The old native license system returns only the version part of the product string.
        /// </summary>
        public string ProductString
        {
          // Reads the same Product field as the property above, but through the string export, so
          // native code chooses its text form.
          get { return GetString(NativeField.Product); }
        }

        public double Version
        {
            get { return GetDouble(NativeField.Version); }
            set { SetDouble(NativeField.Version, value); }
        }

        /// <summary>
        /// MajorVersion and MinorVersion are read-only integers kept separately from the Version
        /// double, which is the only one of the three that can be set.
        /// </summary>
        public int MajorVersion
        {
            get { return GetInt(NativeField.MajorVersion); }
        }

        public int MinorVersion
        {
            get { return GetInt(NativeField.MinorVersion); }
        }

        public Language Language
        {
            get { return (Language)GetInt(NativeField.Language); }
            set { SetInt(NativeField.Language, (Int32)value); }
        }

        public Edition Edition
        {
            get { return (Edition)GetInt(NativeField.Edition); }
            set { SetInt(NativeField.Edition, (Int32)value); }
        }

        public bool Locked
        {
            get { return GetBool(NativeField.Locked); }
            set { SetBool(NativeField.Locked, value); }
        }

        public bool Upgrade
        {
            get { return GetBool(NativeField.Upgrade); }
            set { SetBool(NativeField.Upgrade, value); }
        }

        public bool RequiresValidation
        {
            get { return GetBool(NativeField.RequiresValidation); }
            set { SetBool(NativeField.RequiresValidation, value); }
        }

        public ExpirationMethod ExpirationMethod
        {
            get { return (ExpirationMethod)GetInt(NativeField.ExpirationMethod); }
            set { SetInt(NativeField.ExpirationMethod, (Int32)value); }
        }

        /// <summary>
        /// The field is stored as an OLE Automation date, where the whole part counts days from
        /// that format's epoch and the fraction is the time of day; 2.5, for example, is noon two
        /// days after the epoch. FromOADate throws ArgumentException if native code returns a
        /// number outside that range.
        /// </summary>
        public DateTime ExpirationDate
        {
            get { return DateTime.FromOADate(GetDouble(NativeField.ExpirationDate)); }
            set
            {
                // ToOADate drops the DateTime Kind, so local and UTC values with the same clock
                // reading store the same number.
                double oaDate = value.ToOADate();
                SetDouble(NativeField.ExpirationDate, oaDate);
            }
        }

        public int SequenceNumber
        {
            get { return GetInt(NativeField.SequenceNumber); }
            set { SetInt(NativeField.SequenceNumber, value); }
        }

        public int Fingerprint
        {
            get { return GetInt(NativeField.Fingerprint); }
            set { SetInt(NativeField.Fingerprint, value); }
        }

        public int LicenseCount
        {
            get { return GetInt(NativeField.LicenseCount); }
            set { SetInt(NativeField.LicenseCount, value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Passes the whole key back to native code; which fields change is decided there.
        /// </summary>
        public void Reset()
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            CRmaCdKey3_Reset(m_unmanaged_key);
        }

        /// <summary>
        /// Reports native code's verdict on the key as it stands now, after any setters that ran
        /// before it.
        /// </summary>
        public bool IsValid()
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            return CRmaCdKey3_IsValid(m_unmanaged_key);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// All four getters follow this pattern: check the pointer, then return native code's value
        /// with no failure check.
        /// </summary>
        private string GetString(NativeField nativeField)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            return CRmaCdKey3_GetString(m_unmanaged_key, nativeField);
        }

        private void SetString(NativeField nativeField, string value)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            // The setters share this shape: a false reply means native code refused the value, and
            // it surfaces as an ArgumentOutOfRangeException with no message.
            if (false == CRmaCdKey3_SetString(m_unmanaged_key, nativeField, value))
                throw new ArgumentOutOfRangeException();
        }

        private int GetInt(NativeField nativeField)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            return CRmaCdKey3_GetInt(m_unmanaged_key, nativeField);
        }

        private void SetInt(NativeField nativeField, int value)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            if (false == CRmaCdKey3_SetInt(m_unmanaged_key, nativeField, value))
                throw new ArgumentOutOfRangeException();
        }

        private double GetDouble(NativeField nativeField)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            return CRmaCdKey3_GetDouble(m_unmanaged_key, nativeField);
        }

        private void SetDouble(NativeField nativeField, double value)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            if (false == CRmaCdKey3_SetDouble(m_unmanaged_key, nativeField, value))
                throw new ArgumentOutOfRangeException();
        }

        private bool GetBool(NativeField nativeField)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            return CRmaCdKey3_GetBool(m_unmanaged_key, nativeField);
        }

        private void SetBool(NativeField nativeField, bool value)
        {
            if (m_unmanaged_key == IntPtr.Zero)
                throw new UnmanagedObjectNotInitializedException();

            if (false == CRmaCdKey3_SetBool(m_unmanaged_key, nativeField, value))
                throw new ArgumentOutOfRangeException();
        }
        #endregion
    }
}
