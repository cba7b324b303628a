/*
 * Decodes a 24- or 20-letter license key into product, version, edition, language, expiration,
 * sequence, fingerprint and license-count fields, checks them against fixed ranges, and renders
 * them back as a serial number and a part number. Setting KeyString cleans look-alike letters,
 * packs each letter as five bits into a BinaryKey, calls Scramble on it and reads the fields back
 * through the property setters. The setters for product, version, edition, expiration method and
 * fingerprint each recompute ImplementationVersion, so the order of assignments in parsing decides
 * which value later steps see. IsValid runs at the end of parsing and blanks the stored string
 * when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelteRa.License
{
	// ReSharper disable once InconsistentNaming
	public class Key : IKey
	{
		/// <summary>
		/// Stored key text with hyphens kept; null after Reset and empty after a failed IsValid,
		/// and GetShortKeyString returns null in both cases.
		/// </summary>
		private string m_license_string;
		private Product m_product;
		private double m_version;
		private Edition m_edition;
		private ExpirationMethod m_expiration_method;
		/// <summary>
		/// 32 symbols, so each key letter maps to a 5-bit index; I, O, S and Z are absent, which is
		/// why CleanLicenseString rewrites them to digits before lookup. A symbol's position is its
		/// value, so the order, including M before L, must not change.
		/// </summary>
		private const string valid_letters = "0123456789ABCDEFGHJKMLNPQRTUVWXY";
		/// <summary>
		/// Zero means unset; the Fingerprint getter then generates one.
		/// </summary>
		private int m_fingerprint;
		/// <summary>
		/// Holds only the low 12 bits, enforced by the Reserved setter; IsValid compares it with
		/// the square of the fingerprint.
		/// </summary>
		private int m_reserved;
		/// <summary>
		/// Month zero for ExpirationCounter; ExpirationDate adds the counter in months and, from
		/// implementation 6, the day counter to this base.
		/// </summary>
		private DateTime m_expire_base_date = new DateTime(2006, 1, 1);
		private int m_license_count = 1;

		public Key()
		{
		}

		/// <summary>
		/// Parsing runs inside the KeyString setter, so this constructor throws BadKeyException for
		/// any key that fails decoding or IsValid.
		/// </summary>
		public Key(string keyString)
		{

			KeyString = keyString;
		}

		/// <summary>
		/// Months past the base date; IsValid allows 1 to 511 when the method is fixed date or
		/// months from activation.
		/// </summary>
		private int ExpirationCounter { get; set; }
		/// <summary>
		/// Days added after the months, read and checked only from implementation 6; IsValid allows
		/// 1 to 31.
		/// </summary>
		private int ExpirationCounterDays { get; set; }
		private int VendorId { get; set; }
		private int Checksum { get; set; }

		public string KeyString
		{
			get { return m_license_string; }

			set
			{
				// The string is cleaned of look-alike letters first and stored with its hyphens;
				// parsing then throws BadKeyException on any bad input, null included, leaving the
				// cleaned string stored.
				m_license_string = CleanLicenseString(value ?? "", false);

				ParseLicenseString(m_license_string);
			}
		}

		public string ShortKeyString
		{
			get { return GetShortKeyString(); }
		}

		public string SerialNumber
		{
			get { return GetSerialNumber(); }
			set
			{
			}
		}

		public int ImplementationVersion { get; set; }

		public string PartNumber
		{
			get { return GetPartNumber(); }
			set { SetPartNumber(value); }
		}

		public Product Product
		{
			get { return m_product; }
			set
			{
				m_product = value;
				// Each of these setters reruns SyncImplementationVersion, which overwrites
				// ImplementationVersion from product, version, edition and expiration method, so a
				// value assigned to ImplementationVersion earlier does not survive.
				SyncImplementationVersion();
			}
		}

		public string ProductString
		{
			get
			{
				switch (Product)
				{
					case Product.Rhino:
					case Product.Rhino2:
						return "Rhinoceros";
					case Product.AccuRender:
						return "AccuRender";
					case Product.Flamingo:
						return "Flamingo";
					case Product.Penguin:
						return "Penguin";
					case Product.Brazil:
						return "Brazil";
					case Product.AccuRenderNXT:
						return "AccuRender nXt";
					case Product.nXtRenderFarm:
						return "nXt Render Farm";
					case Product.MacRhino:
						return "Rhino for Mac";
					case Product.Bongo:
						return "Bongo";
					default:
						return "Undefined";
				}
			}
		}

		public double Version
		{
			get { return m_version; }

			set
			{
				m_version = value;
				SyncImplementationVersion();
			}
		}

		public int MajorVersion
		{
			get { return (int) Version; }
		}

		public int MinorVersion
		{
			// Tenths digit of Version: 4.5 gives 45.0 modulo 10, so 5, while MajorVersion
			// truncates the same value to 4.
			get { return (int) ((Version*10.0) % 10.0); }
		}

		public Language Language { get; set; }

		public Edition Edition
		{
			get { return m_edition; }
			set
			{
				m_edition = value;
				SyncImplementationVersion();
			}
		}

		public string EditionString
		{
			get
			{
				switch (Edition)
				{
					case Edition.Beta:
						return "Beta";
					case Edition.BetaLab:
						return "Beta Lab";
					case Edition.Commercial:
					case Edition.CommercialIgnoreOS:
						return "Commercial";
					case Edition.Corporate:
					case Edition.CorporateNeverLocked:
						return "Corporate";
					case Edition.Educational:
						return "Educational";
					case Edition.Eval:
						return "Evaluation";
					case Edition.Lab:
					case Edition.LabWithZoo:
						return "Educational Lab License";
					case Edition.NFR:
						return "Not For Resale";
					case Edition.NFRLab:
						return "NFR Lab";
					default:
						return "Unknown";
				}
			}
		}

		public bool Locked { get; set; }

		public bool Upgrade { get; set; }

		public bool RequiresValidation { get; set; }

		public ExpirationMethod ExpirationMethod
		{
			get { return m_expiration_method; }

			set
			{
				m_expiration_method = value;
				SyncImplementationVersion();
			}
		}

		public DateTime ExpirationDate
		{
			get
			{
				// Whole months are added first, then days only from implementation 6; 38 months
				// and 5 days give the base plus 38 months plus 5 days.
				DateTime dt = m_expire_base_date;
				dt = dt.AddMonths(ExpirationCounter);

				if (this.ImplementationVersion >= 6)
					dt = dt.AddDays(ExpirationCounterDays);

				return dt;
			}

			set
			{
				// Splits the target into year, month and day differences from the base; month_diff
				// can be negative, and year_diff times 12 makes up for it.
				int year_diff = value.Year - m_expire_base_date.Year;
				int month_diff = value.Month - m_expire_base_date.Month;
				int day_diff = value.Day - m_expire_base_date.Day;

				// Up to implementation 5 there is no day field, so any day past the base day
				// rounds up to the next whole month: a target 3 years, 2 months and 4 days past
				// the base gives 36 + 2 + 1 = 39.
				if ((day_diff > 0) && (ImplementationVersion <= 5))
					month_diff += 1;

				ExpirationCounter = ((year_diff*12) + month_diff);

				// From implementation 6 the same target stores 38 months and 4 + 1 = 5 days; the
				// added one keeps the day counter at 1 or more when the days match, as IsValid
				// requires.
				if (this.ImplementationVersion >= 6)
					this.ExpirationCounterDays = day_diff + 1;
			}
		}

		public int SequenceNumber { get; set; }

		public int Fingerprint
		{
			get
			{
				// Reading an unset fingerprint creates a random one, so even the range check in
				// IsValid can assign a value here; InitializeFingerprint leaves it at zero while
				// the implementation version is 0.
				if (m_fingerprint == 0)
					InitializeFingerprint();

				return m_fingerprint;
			}

			set
			{
				m_fingerprint = value;
				SyncImplementationVersion();
				// Below implementation 5 the reserved bits follow from the fingerprint;
				// ParseLicenseString later overwrites them with the decoded value.
				if (ImplementationVersion < 5)
					Reserved = m_fingerprint*m_fingerprint;
			}
		}

		private int Reserved
		{
			get { return m_reserved; }
			// Keeps the low 12 bits only, so 10000 (0x2710) is stored as 0x710, which is 1808.
			set { m_reserved = value & 0xFFF; }
		}

		// ReSharper disable once InconsistentNaming
		public int LicenseCount
		{
			get { return m_license_count; }
			set
			{
				// Only implementation 3 and implementation 4 or above check the value; for
				// versions 0 to 2 the assignment is ignored and the old count stays. Sizes outside
				// the listed ones throw ArgumentOutOfRangeException.
				if (ImplementationVersion == 3)
				{
					// limited set of license sizes
					switch (value)
					{
						case 1:
						case 5:
						case 10:
						case 25:
							m_license_count = value;
							return;
						default:
							throw new ArgumentOutOfRangeException(string.Format("LicenseCount expected 1, 5, 10, 25; got {0}", value));
					}
				}
				if (ImplementationVersion >= 4)
				{
					// limited set of license sizes
					switch (value)
					{
						case 1:
						case 5:
						case 10:
						case 25:
						case 30:
						case 50:
							m_license_count = value;
							return;
						default:
							throw new ArgumentOutOfRangeException(string.Format("LicenseCount expected 1, 5, 10, 25, 30, or 50; got {0}", value));
					}
				}
			}
		}

		/// <summary>
		/// Checks run as one else-if chain, so the first failing rule decides; implementation must
		/// be 4 to 6, language, product and edition must be neither Undefined nor Count, Version
		/// must be above 0 and at most 127, and the expiration method must not be Undefined and
		/// must be below 4 as an integer.
		/// </summary>
		public bool IsValid()
		{
			var is_valid = true;

			// Check Implementation
			if (ImplementationVersion <= 0 || ImplementationVersion > 7)
				is_valid = false;
			// Check Implementation
			else if (!IsImplementationVersionSupported(ImplementationVersion))
				is_valid = false;
			// Check Language
			else if (Language == Language.Undefined || Language == Language.Count)
				is_valid = false;
			// Check Product
			else if (Product == Product.Undefined || Product == Product.Count)
				is_valid = false;
			// Check Version
			else if (Version == 0.0 || Version > 127)
				is_valid = false;
			// Check Language
			else if (Language == Language.Undefined || Language == Language.Count)
				is_valid = false;
			// Check Edition
			else if (Edition == Edition.Undefined || Edition == Edition.Count)
				is_valid = false;
			// Check ExpirationMethod
			else if ((ExpirationMethod == ExpirationMethod.Undefined) || ((int) ExpirationMethod >= 0x4))
				is_valid = false;
			else
			{
				// Check ExpirationCounter
				if ((ExpirationMethod == ExpirationMethod.FixedDate) || (ExpirationMethod == ExpirationMethod.MonthsFromActivation))
				{
					// Counter checks apply only to these two methods; other methods skip both.
					if ((ExpirationCounter == 0) || ExpirationCounter > 511)
					{
						is_valid = false;
					}
					else if (ImplementationVersion >= 6)
					{
						if ((ExpirationCounterDays == 0) || ExpirationCounterDays > 31)
						{
							is_valid = false;
						}
					}
				}

				// Sequence must be 1 to 1048575, the largest 20-bit value, fingerprint 1 to 65534,
				// and VendorId zero.
				if (is_valid)
				{
					// Check SequenceNumber
					if ((SequenceNumber == 0) || (SequenceNumber > 1048575))
						is_valid = false;
					// Check Fingerprint
					else if (Fingerprint == 0 || Fingerprint > 65534)
						is_valid = false;
					// Check VendorId
					else if (VendorId != 0)
						is_valid = false;
					else
					{
						var fp = Fingerprint;
						// The reserved bits must equal the low 12 bits of the fingerprint squared:
						// fingerprint 100 gives 10000, masked to 1808. Unchecked wrapping of a
						// square beyond the int range leaves those low bits unchanged.
						var reservedValue = (uint) (fp*fp);
						reservedValue &= 0xFFF;
						// Check Reserved
						if ((Reserved & 0xFFF) != reservedValue)
						{
							// A mismatch is still accepted when Reserved is zero and the
							// implementation is 5 or above.
							if (!(((ImplementationVersion == 5) && (Reserved == 0)) || ((ImplementationVersion > 5) && (Reserved == 0))))
								is_valid = false;
						}
					}
				}
			}

			// No need to keep the license string in the case that the license is not valid
			if (!is_valid)
				m_license_string = "";

			return is_valid;

		}

		public void Reset()
		{
			// This 4 lasts only until the Product setter below resyncs the version to 0, because
			// the product is then Undefined.
			ImplementationVersion = 4;
			Product = Product.Undefined;
			Version = 0.0;
			Language = Language.Undefined;
			Edition = Edition.Undefined;
			ExpirationMethod = ExpirationMethod.Undefined;
			Locked = false;
			Upgrade = false;
			RequiresValidation = false;
			ExpirationCounter = 0;
			ExpirationCounterDays = 0;
			VendorId = 0;
			Checksum = 0;
			// Set directly: the setter ignores the value for the implementation version 0 that the
			// setters above leave.
			m_license_count = 1;
			SequenceNumber = 0;
			// A zero fingerprint makes the next Fingerprint read generate a fresh one.
			Fingerprint = 0;
			Reserved = 0;
			m_license_string = null;
		}

		/// <summary>
		/// Rules run in order and the first that matches decides; previousKey must not be null.
		/// </summary>
		public bool CanUpgradeFromKey(Key previousKey)
		{
			// This product-and-version case returns true early for a previous key of the product
			// it tests or any previous key at version 5, skipping every edition rule below.
			if (Product == Product.MacRhino && Version == 5)
			{
				if (previousKey.Product == Product.Rhino || previousKey.Version == 5)
					return true;
			}

			// In Rhino3, Rhino and MacRhino keys are combined, all these have an 'RH' prefix.
			// If we are allowing these keys to be compatible, we can just treat them as the same product
			if ((Product != Product.Rhino || previousKey.Product != Product.MacRhino) && (Product != previousKey.Product)) 
				return false;
			// officially not allowed to upgrade from or to BETA or EVAL
			if (previousKey.IsBeta || previousKey.IsEval)
				return false;
			// Lab and non-lab editions don't cross: commercial or educational keys cannot follow a
			// lab key, and lab keys cannot follow a commercial or educational one.
			if ((IsCommercial || IsEducational) && previousKey.IsLab)
				return false;
			if (IsLab && (previousKey.IsCommercial || previousKey.IsEducational))
				return false;
			return true;
		}

		/// <summary>
		/// The fingerprint is a CRC32 of a new GUID string reduced modulo 65534 to 0..65533; a
		/// result of 0 is regenerated at the next read.
		/// </summary>
		private void InitializeFingerprint()
		{
			SyncImplementationVersion();
			// Without a valid product and version the sync leaves 0, and no fingerprint is
			// created.
			if (ImplementationVersion < 1)
				return;

			var guid = Guid.NewGuid().ToString();
			// would normally ToUpper, but we are gathering as a numeric value
			m_fingerprint = Math.Abs((int) CRC.CRC32(guid))%65534;

			if (ImplementationVersion < 5)
				Reserved = m_fingerprint*m_fingerprint;
		}

		private static bool IsImplementationVersionSupported(int implementationVersion)
		{
			// Keys up to implementation 3 are no longer supported; they are far too old
			return (implementationVersion >= 4) && (implementationVersion <= 6);
		}

		/// <summary>
		/// Derives ImplementationVersion from product, version, edition and expiration method, with
		/// 0 meaning invalid; it starts at 6, listed products lower it for older versions, and
		/// unlisted products keep 6.
		/// </summary>
		private void SyncImplementationVersion()
		{
			ImplementationVersion = 0;

			// with an unknown Product, the ImplementationVersion is meaningless, so return invalid
			if (Product == Product.Undefined)
				return;

			// A version of 0 or above 100 leaves 0, which IsValid then rejects.
			if (m_version == 0.0 || m_version > 100)
				return;

			ImplementationVersion = 6;

			switch (Product)
			{
				case Product.Rhino:
				case Product.Rhino2:
					// For this product pair, 3.0 or less gives 1, up to 5.0 gives 4, and exactly
					// 6.0 gives 4 only for beta editions; other versions stay 6.
					if (Version <= 3)
						ImplementationVersion = 1;
					else if (Version <= 5)
						ImplementationVersion = 4;
					else if (Version == 6)
					{
						if (Edition == Edition.Beta || Edition == Edition.BetaLab)
							ImplementationVersion = 4;

					}
					break;
				case Product.Flamingo:
					if (Version <= 1.1)
						ImplementationVersion = 1;
					else if (Version <= 3)
						ImplementationVersion = 4;
					break;
				case Product.Bongo:
					if (Version == 1)
					{
						ImplementationVersion = 1;
					}
					else if (Version == 2)
					{
						ImplementationVersion = 4;
					}
					break;
				case Product.Brazil:
					if (Version <= 2)
						ImplementationVersion = 4;
					break;
				case Product.AccuRender:
					if (Version == 4)
					{
						ImplementationVersion = 2;
					}
					else
						ImplementationVersion = 4;
					break;
				case Product.AccuRenderNXT:
					ImplementationVersion = 4;
					break;
				case Product.Penguin:
					if (Version == 1)
						ImplementationVersion = 1;
					else if (Version == 2)
						ImplementationVersion = 4;
					break;
				case Product.nXtRenderFarm:
					if (Version == 1)
					{
						ImplementationVersion = 4;
					}
					break;
				case Product.MacRhino:
					if (Version == 5)
					{
						if (Edition == Edition.Beta || Edition == Edition.BetaLab)
							ImplementationVersion = 4;

						else
							ImplementationVersion = 6;
					}
					else ImplementationVersion = 6;
					break;
			}

			// impl5 is just impl4 but with days for expiration... This must be checked here because the code above would set it to
			// the highest always. Impl6 must be specified explicitly for now.
			if ((ExpirationMethod == ExpirationMethod.FixedDate) && ImplementationVersion < 5)
				ImplementationVersion = 5;

		}

		/// <summary>
		/// Uppercases, optionally strips spaces and hyphens, then maps O, I, S and Z to 0, 1, 5 and
		/// 2: "ab-sz" becomes "AB-52" with hyphens kept and "AB52" with them stripped. Null input
		/// throws, which is why KeyString passes an empty string instead.
		/// </summary>
		private string CleanLicenseString(string licenseString, bool stripHyphens)
		{

			var s = licenseString;

			s = s.ToUpper();

			if (stripHyphens)
			{
				s = s.Replace(" ", "");
				s = s.Replace("-", "");
			}

			s = s.Replace("O", "0"); // these could actually go round and round
			s = s.Replace("I", "1"); // but as really I'm not supposed to be used, 
			s = s.Replace("S", "5"); // we only do one counter-transform. This is fine
			s = s.Replace("Z", "2");
			return s;
		}

		/// <summary>
		/// Builds the numeric serial from the decoded fields, with a layout chosen by the
		/// implementation version.
		/// </summary>
		private string GetSerialNumber()
		{
			var locked = (Locked ? 1 : 0);
			var upgrade = (Upgrade ? 1 : 0);
			var requiresValidation = (RequiresValidation ? 1 : 0);
			// Three flags packed into one digit: locked counts 4, upgrade 2 and validation 1, so
			// locked with validation gives 5.
			var flags = (locked << 2) | (upgrade << 1) | requiresValidation;
			string s = "";

			if (ImplementationVersion <= 5)
			{
				// Up to implementation 5 the groups have fixed widths: the counter is padded to
				// two digits, the sequence to seven and the fingerprint to five, so sequence 42
				// prints as 0000042.
				s = string.Format("{0}-{1}{2}{3}{4}-{5:00}{6:00}-{7}{8:00}-{9:0000000}-{10:00000}", ImplementationVersion, (int) Product, MajorVersion, MinorVersion, flags, (int) Language, (int) Edition, (int) ExpirationMethod, ExpirationCounter, SequenceNumber, Fingerprint);
			}
			else
			{
				var impl6expirationfield = "";

				// From implementation 6 the expiration group is the method alone for keys that
				// never expire, otherwise the method, three-digit months and two-digit days: 38
				// months with 5 days print as the method digit then 03805. Sequence and
				// fingerprint are unpadded.
				if (ExpirationMethod == ExpirationMethod.NeverExpires)
					impl6expirationfield = string.Format("{0}", (int) ExpirationMethod);
				else
					impl6expirationfield = string.Format("{0}{1:000}{2:00}", (int) ExpirationMethod, ExpirationCounter, ExpirationCounterDays);

				s = string.Format("{0}-{1}{2}{3}{4}-{5:00}{6:00}-{7}-{8}-{9}", ImplementationVersion, (int) Product, MajorVersion, MinorVersion, flags, (int) Language, (int) Edition, impl6expirationfield, SequenceNumber, Fingerprint);
			}
			// A count above 1 is appended, as in -25, except for the four lab editions.
			if (LicenseCount > 1 && Edition != Edition.BetaLab && Edition != Edition.NFRLab && Edition != Edition.Lab && Edition != Edition.LabWithZoo)
				s += string.Format("-{0}", LicenseCount);

			return s;
		}

		// ReSharper disable once UnusedParameter.Local
		private void SetSerialNumber(string serialNumber)
		{
		}

		/// <summary>
		/// Only the first two letters after uppercasing matter, so "english" is looked up as "EN";
		/// an empty code maps to English, and an unknown code leaves Language unchanged and returns
		/// false. Null input throws.
		/// </summary>
		private bool SetLanguage(string language)
		{
			var languages = new Dictionary<string, Language>
			{
				{"EN", Language.English},
				{"FR", Language.French},
				{"ES", Language.Spanish},
				{"DE", Language.German},
				{"IT", Language.Italian},
				{"JP", Language.Japanese},
				{"JA", Language.Japanese},
				{"TW", Language.ChineseTraditional},
				{"KR", Language.Korean},
				{"KO", Language.Korean},
				{"CZ", Language.Czech},
				{"EU", Language.European},
				{"AS", Language.Asian},
				{"CN", Language.ChineseSimplified},
				{"", Language.English}
			};

			var code = language.ToUpper();
			if (code.Length > 2)
				code = code.Substring(0, 2);

			if (languages.ContainsKey(code))
			{
				Language = languages[code];
				return true;
			}
			return false;
		}

		/// <summary>
		/// Exact match after uppercasing on the short codes GetEditionAbbreviation gives newer
		/// keys, with an empty string meaning Commercial; setting Edition resyncs the
		/// implementation version.
		/// </summary>
		private bool SetEdition(string edition)
		{
			var editions = new Dictionary<string, Edition>
			{
				{"", Edition.Commercial},
				{"NFR", Edition.NFR},
				{"E", Edition.Educational},
				{"LAB", Edition.Lab},
				{"PRE", Edition.Preview},
				{"BTA", Edition.Beta},
				{"BLB", Edition.BetaLab},
				{"EVA", Edition.Eval},
				{"NLB", Edition.NFRLab}
			};

			edition = edition.ToUpper();
			if (editions.ContainsKey(edition))
			{
				Edition = editions[edition];
				return true;
			}
			return false;
		}

		/// <summary>
		/// Two product letters then major and minor digits, so major 4 and minor 5 give four
		/// characters ending in 45; beta editions replace the fourth character with B. Unlisted
		/// products throw BadLicenseException.
		/// </summary>
		private string LicensePrefix
		{
			get
			{
				string format;
				switch (Product)
				{
					case Product.Rhino:
					case Product.Rhino2:
						format = "RH{0}{1}";
						break;
					case Product.MacRhino:
						format = "MR{0}{1}";
						break;
					case Product.AccuRender:
						format = "AR{0}{1}";
						break;
					case Product.AccuRenderNXT:
						format = "NX{0}{1}";
						break;
					case Product.Flamingo:
						format = "FL{0}{1}";
						break;
					case Product.Penguin:
						format = "PE{0}{1}";
						break;
					case Product.Bongo:
						format = "BO{0}{1}";
						break;
					case Product.Brazil:
						format = "BR{0}{1}";
						break;
					default:
						throw new BadLicenseException();
				}

				var prefix = string.Format(format, MajorVersion, MinorVersion);
				if (Edition == Edition.Beta || Edition == Edition.BetaLab)
					prefix = prefix.Substring(0, 3) + "B";

				return prefix;
			}
		}

		/// <summary>
		/// Leading letters of the part number; unlisted products throw BadLicenseException, so
		/// GetPartNumber throws for them too.
		/// </summary>
		private string ProductInitial
		{
			get
			{
				switch (Product)
				{
					case Product.Rhino:
					case Product.Rhino2:
						return "R";
					case Product.MacRhino:
						return "MR";
					case Product.AccuRender:
						return "A";
					case Product.AccuRenderNXT:
						return "NX";
					case Product.nXtRenderFarm:
						return "XF";
					case Product.Flamingo:
						return "F";
					case Product.Penguin:
						return "P";
					case Product.Bongo:
						return "B";
					case Product.Brazil:
						return "BR";
					default:
						throw new BadLicenseException();
				}
			}
		}

		/// <summary>
		/// The same four lab editions are left out of the license-count suffix in GetSerialNumber
		/// and kept apart from commercial and educational keys in CanUpgradeFromKey.
		/// </summary>
		private bool IsLab
		{
			get { return Edition == Edition.BetaLab || Edition == Edition.Lab || Edition == Edition.LabWithZoo || Edition == Edition.NFRLab; }
		}

		private bool IsEducational
		{
			get { return Edition == Edition.Educational; }
		}

		private bool IsEval
		{
			get { return Edition == Edition.Eval; }
		}

		private bool IsCommercial
		{
			get { return Edition == Edition.Commercial || Edition == Edition.CommercialIgnoreOS || Edition == Edition.Corporate || Edition == Edition.CorporateNeverLocked; }
		}

		private bool IsBeta
		{
			get { return Edition == Edition.Beta || Edition == Edition.BetaLab; }
		}

		internal string GetShortKeyString()
		{
			// Null results from a key never set, reset, or cleared by a failed IsValid.
			if (string.IsNullOrEmpty(m_license_string))
				return null;

			// The 20 letters without hyphens, spaces or the 4-letter prefix of a 24-letter key.
			var s = CleanLicenseString(m_license_string, true);
			return s.Length == 24 ? s.Substring(4) : s;
		}

		private string GetKeyString()
		{
			return null;
		}

		/// <summary>
		/// Decodes in order: clean, drop an optional 4-letter prefix, require 20 letters, pack them
		/// into 100 bits, call Scramble, then read the fields; any failure throws BadKeyException.
		/// </summary>
		private void ParseLicenseString(string licenseString)
		{
			if (string.IsNullOrWhiteSpace(licenseString))
				throw new BadKeyException();

			var binaryKey = new BinaryKey(0);
			// Hyphens and spaces are stripped only here; the stored KeyString keeps them.
			licenseString = CleanLicenseString(licenseString, true);

			// drop the product prefix
			if (licenseString.Length == 24)
				licenseString = licenseString.Substring(4);

			// Only 24 letters with a prefix or 20 without pass; after hyphens and spaces are
			// stripped, a 25- or 19-letter input fails here.
			if (licenseString.Length != 20)
				throw new BadKeyException();

			// A 20-letter body starting with any of these three sequences is rejected before
			// decoding.
			if (licenseString.StartsWith("AR4", StringComparison.Ordinal) || licenseString.StartsWith("BR2", StringComparison.Ordinal) || licenseString.StartsWith("PE2", StringComparison.Ordinal))
				throw new BadKeyException();

			for (var i = 0; i < licenseString.Length; i++)
			{
				var letterIndex = valid_letters.IndexOf(licenseString[i]);
				if (letterIndex < 0)
					throw new BadKeyException();

				// Letter i fills bits i*5 to i*5+4 with its alphabet index 0..31; a letter outside
				// the alphabet fails.
				binaryKey.Set(i*5, 5, letterIndex);
			}

			binaryKey.Scramble();

			// The decoded version must be at least 4 and is handed to the BinaryKey before any
			// other field is read.
			ImplementationVersion = binaryKey.Get(FieldName.ImplementationVersion);
			if (ImplementationVersion < 4)
				throw new BadKeyException();

			binaryKey.SetImplementationVersion(ImplementationVersion);

			// Each of these setters resyncs ImplementationVersion from the fields set so far, so
			// later steps, including the day-counter read, the license-count switch and IsValid,
			// see the derived value rather than the decoded one.
			Product = (Product) binaryKey.Get(FieldName.Product);
			// The field holds tenths, so 45 decodes as 4.5.
			Version = binaryKey.Get(FieldName.Version)/10.0;
			RequiresValidation = binaryKey.GetBool(FieldName.RequiresValidation);
			Locked = binaryKey.GetBool(FieldName.Locked);
			Upgrade = binaryKey.GetBool(FieldName.Upgrade);
			Edition = (Edition) binaryKey.Get(FieldName.Edition);
			Language = (Language) binaryKey.Get(FieldName.Language);
			ExpirationMethod = (ExpirationMethod) binaryKey.Get(FieldName.ExpirationMethod);
			ExpirationCounter = binaryKey.Get(FieldName.ExpirationCounter);
			if (ImplementationVersion >= 6)
				ExpirationCounterDays = binaryKey.Get(FieldName.ExpirationCounterDays);
			SequenceNumber = binaryKey.Get(FieldName.SequenceNumber);
			// When the synced version is below 5 this setter writes Reserved from the fingerprint;
			// the Reserved read below replaces that, so it must stay after this line.
			Fingerprint = binaryKey.Get(FieldName.Fingerprint);
			VendorId = binaryKey.Get(FieldName.VendorId);

			// Codes 0 to 5 map to 1, 5, 10, 25, 30 and 50, any other code gives 1, and the
			// implementation 3 branch knows only codes 0 to 3.
			var licenseCountCode = binaryKey.Get(FieldName.LicenseCount);
			switch (ImplementationVersion)
			{
				case 3:
					switch (licenseCountCode)
					{
						case 0:
							LicenseCount = 1;
							break;
						case 1:
							LicenseCount = 5;
							break;
						case 2:
							LicenseCount = 10;
							break;
						case 3:
							LicenseCount = 25;
							break;
						default:
							LicenseCount = 1;
							break;
					}
					break;
				case 4:
				case 5:
				case 6:
					switch (licenseCountCode)
					{
						case 0:
							LicenseCount = 1;
							break;
						case 1:
							LicenseCount = 5;
							break;
						case 2:
							LicenseCount = 10;
							break;
						case 3:
							LicenseCount = 25;
							break;
						case 4:
							LicenseCount = 30;
							break;
						case 5:
							LicenseCount = 50;
							break;
						default:
							LicenseCount = 1;
							break;
					}
					break;
			}

			// Read after Fingerprint so the decoded reserved bits replace any the Fingerprint
			// setter computed.
			Reserved = binaryKey.Get(FieldName.Reserved);
			Checksum = binaryKey.Get(FieldName.Checksum);

			// IsValid has already cleared the stored string when this throws.
			if (!IsValid())
				throw new BadKeyException();
		}

		/// <summary>
		/// Older keys of the two products tested here get longer edition codes, and all others get
		/// the three-letter codes below; unknown editions give "Undefined" instead of throwing.
		/// </summary>
		private string GetEditionAbbreviation()
		{
			var isRhino = Product == Product.Rhino || Product == Product.Rhino2;

			if ((isRhino && Version < 3) || (Product == Product.Flamingo && Version < 1.1))
			{
				switch (Edition)
				{
					case Edition.Commercial:
						return "";
					case Edition.CommercialIgnoreOS:
						return "ASULO";
					case Edition.NFR:
						return "NFR";
					case Edition.NFRLab:
						return isRhino ? "NFRLAB" : "NLB";
					case Edition.Educational:
						return "E";
					case Edition.Lab:
						return "LAB";
					case Edition.Preview:
						return "PRE";
					case Edition.Beta:
						return "BETA";
					case Edition.BetaLab:
						return "BETALAB";
					case Edition.Eval:
						return "EVALU";
					case Edition.Corporate:
						return isRhino ? "CORP" : "CRP";
					case Edition.CorporateNeverLocked:
						return "CORP2";
					case Edition.LabWithZoo:
						return "LABZOO";
					case Edition.RolandDGA:
						return "OE1";
					default:
						return "Undefined";
				}
			}

			switch (Edition)
			{
				case Edition.Commercial:
					return "";
				case Edition.CommercialIgnoreOS:
					return "ASU";
				case Edition.NFR:
					return "NFR";
				case Edition.NFRLab:
					return "NLB";
				case Edition.Educational:
					return "E";
				case Edition.Lab:
					return "LAB";
				case Edition.Preview:
					return "PRE";
				case Edition.Beta:
					return "BTA";
				case Edition.BetaLab:
					return "BLB";
				case Edition.Eval:
					return "EVA";
				case Edition.Corporate:
					return "CRP";
				case Edition.CorporateNeverLocked:
					return "CR2";
				case Edition.LabWithZoo:
					return "LBZ";
				case Edition.RolandDGA:
					return "OE1";
				default:
					return "Undefined";
			}
		}

		/// <summary>
		/// Older forms for Japanese and traditional Chinese apply only at implementation 1; a
		/// neutral language becomes empty for some product and version pairs and WW otherwise, and
		/// unlisted languages throw BadLicenseException.
		/// </summary>
		private string GetLanguageAbbreviation()
		{
			var isRhino = Product == Product.Rhino || Product == Product.Rhino2;

			switch (Language)
			{
				case Language.Spanish:
					return "ES";
				case Language.German:
					return "DE";
				case Language.Italian:
					return "IT";
				case Language.French:
					return "FR";
				case Language.English:
					return "EN";
				case Language.Japanese:
					if (ImplementationVersion < 2 && isRhino && Version < 3)
						return "JP";
					return "JA";
				case Language.ChineseTraditional:
					if (ImplementationVersion < 2 && isRhino)
						return "TC";
					return "TW";
				case Language.ChineseSimplified:
					return "CN";
				case Language.Korean:
					return "KO";
				case Language.Czech:
					return "CZ";
				case Language.European:
					return "EU";
				case Language.Asian:
					return "AS";
				case Language.Neutral:
					if ((Product == Product.Rhino && Version >= 4) || (Product == Product.AccuRender && Version >= 5) || Product == Product.MacRhino || (Product == Product.Bongo && Version >= 2))
						return "";
					return "WW";
				default:
					throw new BadLicenseException();
			}
		}

		/// <summary>
		/// Joins product initial, version digits, upgrade and fixed-date marks, the edition code
		/// with lock and validation marks, then a language code whose rule depends on the
		/// implementation version.
		/// </summary>
		private string GetPartNumber()
		{
			var sb = new StringBuilder();
			sb.Append(ProductInitial);

			var version = string.Format("{0}{1}", MajorVersion, MinorVersion);
			// A version of exactly 1.0 for this product prints as 11 instead of 10.
			if (Product == Product.Flamingo && Version == 1)
				version = "11";
			sb.Append(version);

			if (Upgrade)
			{
				if (Product == Product.MacRhino && Version == 5)
					sb.Append("P");
				else
					sb.Append("U");
			}

			if (ExpirationMethod == ExpirationMethod.FixedDate)
				sb.Append("X");

			sb.Append("-");
			sb.Append(GetEditionAbbreviation());

			// Lock and validation marks are each left out for one product-and-version case.
			if (Locked && !(Product == Product.Rhino && Version < 3 && Language == Language.Japanese))
				sb.Append("L");

			if (RequiresValidation && !(Product == Product.Rhino && Version >= 4))
				sb.Append("A");

			sb.Append("-");

			// From implementation 3 English adds no language code, implementation 2 writes WW for
			// it, and implementation 1 writes a code only for the listed products.
			if (ImplementationVersion >= 3 && Language != Language.English)
				sb.Append(GetLanguageAbbreviation());

			if (ImplementationVersion == 2)
			{
				if (Language == Language.English)
					sb.Append("WW");
				else
					sb.Append(GetLanguageAbbreviation());
			}

			if (ImplementationVersion == 1)
			{
				if (Product == Product.Bongo && Language == Language.English)
					sb.Append("WW");
				else if (Product == Product.Flamingo && Language == Language.English)
					sb.Append("EN");
				else if (Product == Product.Penguin && Language == Language.English)
					sb.Append("EN");
				else if (Product == Product.Rhino && Version >= 3 && Language == Language.English)
					sb.Append("EN");
			}

			// Empty groups leave double or trailing hyphens: major 4, minor 5, commercial edition,
			// no marks and English at implementation 4 leave the initial, 45 and two hyphens, and
			// the result is the initial and 45 alone.
			return sb.ToString().Replace("--", "-").TrimEnd('-');
		}

		/// <summary>
		/// Part numbers can only be read; assigning PartNumber throws EncodeDisallowedException.
		/// </summary>
		private void SetPartNumber(string value)
		{
			throw new EncodeDisallowedException();
		}
	}
}
