/*
 * Wraps a native validation-code object behind IValidationCode, holding its handle in m_vc from
 * construction until Dispose or the finalizer deletes it. Every property and method forwards to an
 * imported C function on that handle, converting DateTime values to and from OLE automation dates.
 * Callers set the key, either directly or through IsValid or ComputeValidationCode, before asking
 * the native object to validate or compute. ComputeValidationCode also converts the TimeSpan
 * tolerance into a whole count of seconds, minutes or hours, chosen from the key's product,
 * version and edition.
 */
using System;
using System.Runtime.InteropServices;

// A wrapper class for the native C++ CMirozoValidationCode class.
namespace TelteRa.License.Native
{
  public class NativeValidationCode : IValidationCode, IDisposable
  {
    #region native module

    const string _LICENSE_MODULE_ = @"C:\dev\rhino\6\trunk\src4\ProductLicenseSystem\rmalicense_c\Debug\rmalicense_c.dll"; 

 
    #endregion

    #region types and declarations

    /// <summary>
    /// The key most recently assigned through Key; IsValid and ComputeValidationCode both replace
    /// it.
    /// </summary>
    private IKey m_key;

    #endregion

    #region imports
    /// <summary>
    /// All imports use Cdecl and Unicode. For the LPWStr returns, the marshaler copies the wide
    /// string and frees the native buffer with CoTaskMemFree, so the native side must allocate it
    /// that way. The I1 returns read a one-byte bool.
    /// </summary>
    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern IntPtr CMirozoValidationCode_New();

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern void CMirozoValidationCode_Delete(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern int CMirozoValidationCode_IsValid(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern int CMirozoValidationCode_GetTimezoneOffset(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs( UnmanagedType.LPWStr ) ]
    private static extern string CMirozoValidationCode_GetValidationCode(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs(UnmanagedType.I1) ]
    private static extern bool CMirozoValidationCode_SetValidationCode(IntPtr pValidationCode, string validationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs(UnmanagedType.I1) ]
    private static extern bool CMirozoValidationCode_SetCdKey(IntPtr pValidationCode, string key);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs(UnmanagedType.I1) ]
    private static extern bool CMirozoValidationCode_SetValidationTolerance(IntPtr pValidationCode, int tolerance);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs( UnmanagedType.LPWStr ) ]
    private static extern string CMirozoValidationCode_ComputeValidationCode(IntPtr pValidationCode, double validationDate);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern double CMirozoValidationCode_GetTimestamp(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs(UnmanagedType.I1) ]
    private static extern bool CMirozoValidationCode_SetTimestamp(IntPtr pValidationCode, double timestamp);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    private static extern double CMirozoValidationCode_GetValidationInitiationDate(IntPtr pValidationCode);

    [ DllImport(_LICENSE_MODULE_, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl) ]
    [ return: MarshalAs(UnmanagedType.I1) ]
    private static extern bool CMirozoValidationCode_SetValidationInitiationDate(IntPtr pValidationCode, double date);

    #endregion

    /// <summary>
    /// Zero means the native object was never created or has been deleted; Dispose resets it to
    /// zero so that a later Dispose or the finalizer does not delete it a second time.
    /// </summary>
    private IntPtr m_vc = IntPtr.Zero;

    public NativeValidationCode ()
    {
      m_vc = CMirozoValidationCode_New();
    }

    /// <summary>
    /// Each setter throws ArgumentException when the native call returns false; the native object
    /// already created is then deleted only when the finalizer runs.
    /// </summary>
    public NativeValidationCode ( String validationCode, DateTime validationInitiationDate)
    {
      m_vc = CMirozoValidationCode_New();
      ValidationInitiationDate = validationInitiationDate;
      ValidationCodeString = validationCode;
    }

    ~NativeValidationCode()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool disposing)
    {
      if (m_vc != IntPtr.Zero)
      {
        CMirozoValidationCode_Delete(m_vc);
      }
      m_vc = IntPtr.Zero;
    }

    public IKey Key
    {
      get { return m_key; }
      // m_key is assigned before the native call, so a null key is stored and then throws
      // NullReferenceException when KeyString is read.
      set
      {
        m_key = value;
        CMirozoValidationCode_SetCdKey(m_vc, m_key.KeyString);
      }
    }

    /// <summary>
    /// Not part of IValidationCode; it round-trips through OLE automation dates, and a native
    /// rejection throws ArgumentException.
    /// </summary>
    public DateTime Timestamp
    {
      get { return DateTime.FromOADate(CMirozoValidationCode_GetTimestamp(m_vc)); }
      set
      {
        if (!CMirozoValidationCode_SetTimestamp(m_vc, value.ToOADate()))
        {
          throw new ArgumentException();
        }
      }
    }

    public int TimeZoneOffset
    {
      get { return CMirozoValidationCode_GetTimezoneOffset(m_vc); }
    }

    /// <summary>
    /// The key is passed to the native object first, so the check uses this key and not one set
    /// earlier.
    /// </summary>
    public ValidationStatus IsValid(IKey key)
    {
      Key = key;
      return (ValidationStatus) CMirozoValidationCode_IsValid(m_vc);
    }

    public DateTime ValidationInitiationDate
    {
      get {  return DateTime.FromOADate(CMirozoValidationCode_GetValidationInitiationDate(m_vc));  }
      set
      {
        if (!CMirozoValidationCode_SetValidationInitiationDate(m_vc, value.ToOADate()))
        {
          throw new ArgumentException();
        }
      }
    }
      public String ValidationCodeString
      {
          get
          {
              if (m_vc == IntPtr.Zero) throw new UnmanagedObjectNotInitializedException();
              // Example: a native "ABCDEFGHIJ" becomes "ABCD-EFGH-IJ", and "ABCDEFGH" becomes
              // "ABCD-EFGH-" before TrimEnd removes the trailing dash; a string that already
              // contains a dash is returned unchanged.
              String str = CMirozoValidationCode_GetValidationCode(m_vc);
              // Add dashes between each four characters
              if(!string.IsNullOrEmpty(str) && !str.Contains("-"))
              {
                  str = System.Text.RegularExpressions.Regex.Replace(str, ".{4}", "$0-");
                  str = str.TrimEnd('-');
              }
              return str;
          }

          set
          {
              if (m_vc == IntPtr.Zero) throw new UnmanagedObjectNotInitializedException();
              // The string is passed as given, without removing any dashes the getter added.
              if (!CMirozoValidationCode_SetValidationCode(m_vc, value))
              {
                  throw new ArgumentException();
              }
          }
      }
    /// <summary>
    /// The Key setter first hands the native object the full KeyString, and the next line then
    /// passes ShortKeyString, so the short form is the one sent last before computing. Like the Key
    /// setter, a null key throws NullReferenceException.
    /// </summary>
    public string ComputeValidationCode(DateTime validationDate, IKey key, TimeSpan tolerance)
    {
      if (m_vc == IntPtr.Zero) throw new UnmanagedObjectNotInitializedException();
      Key = key;
      CMirozoValidationCode_SetCdKey(m_vc, key.ShortKeyString);
      // The casts truncate toward zero, e.g. a 90-minute tolerance in Hours gives 1 and in Minutes
      // gives 90. A tolerance shorter than one unit gives 0.
      int unitValue = 0;
      switch (GetValidationToleranceUnit(key))
      {
        case ValidationToleranceUnit.Seconds:
          unitValue = (int) tolerance.TotalSeconds;
          break;
        case ValidationToleranceUnit.Minutes:
          unitValue = (int) tolerance.TotalMinutes;
          break;
        case ValidationToleranceUnit.Hours:
          unitValue = (int) tolerance.TotalHours;
          break;
      }
      CMirozoValidationCode_SetValidationTolerance(m_vc, unitValue);
      return CMirozoValidationCode_ComputeValidationCode(m_vc, validationDate.ToOADate());
    }

    /// <summary>
    /// The rules are checked in order: Product value 1 at version exactly 5.0 in the Beta or
    /// BetaLab edition uses seconds; Product value 1 or 4 at version exactly 4 uses minutes; every
    /// other key uses hours. For example, Product 1, version 5.0, Commercial edition falls through
    /// to hours.
    /// </summary>
    private ValidationToleranceUnit GetValidationToleranceUnit(IKey key)
    {
      // Version is a double compared exactly, so a value such as 5.0001 does not match.
      if ((key.Product == Product.Rhino) && (key.Version == 5.0))
      {
        if ((key.Edition == Edition.Beta) || (key.Edition == Edition.BetaLab))
        {
          return ValidationToleranceUnit.Seconds;
        }
      }

      if ((key.Product == Product.Rhino) || (key.Product == Product.Rhino2))
      {
        if (key.Version == 4)
        {
          return ValidationToleranceUnit.Minutes;
        }
      }

      return ValidationToleranceUnit.Hours;
    }
  }
}
