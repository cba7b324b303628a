/*
 * Stand-in for the native licence library rmalicense_c.dll, which cannot be had here.
 *
 * A small working replacement of the entry points that the wrappers in src/Native/ declare, with
 * their names and arguments, built with `cc -shared -fPIC` into librmalicense_c.so
 * (rmalicense_c.targets) and loaded through the resolver in NativeStandIn.cs. Keys are decoded as
 * Key decodes them; licence strings and validation codes are this stand-in's own plain formats.
 * Strings are UTF-16, returned strings are malloc'ed and freed by the marshaller, dates are OLE
 * Automation dates.
 */
#define _DEFAULT_SOURCE
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t wchar16;

/* Product, Edition and ExpirationMethod numbers, as the enums in src/IValidationCode.cs. */
enum { RHINO = 1, FLAMINGO = 3, RHINO2 = 4, PENGUIN = 5, BONGO = 6, BRAZIL = 7, ACCURENDER = 2,
       ACCURENDER_NXT = 8, NXT_RENDER_FARM = 9, MAC_RHINO = 10, PRODUCT_COUNT = 11 };
enum { LAB = 4, BETA = 6, BETA_LAB = 7, NFR_LAB = 10, LAB_WITH_ZOO = 13, EDITION_COUNT = 15 };
enum { NEVER_EXPIRES = 1, FIXED_DATE = 2, MONTHS_FROM_ACTIVATION = 3, METHOD_COUNT = 4 };
enum { LANGUAGE_COUNT = 14 };

/* NativeKey.NativeField and NativeLicense.NativeField, numbered as there. */
enum { K_KEY_STRING, K_SHORT_KEY_STRING, K_SERIAL_NUMBER, K_IMPLEMENTATION, K_PART_NUMBER, K_PRODUCT,
       K_VERSION, K_MAJOR, K_MINOR, K_LANGUAGE, K_EDITION, K_LOCKED, K_UPGRADE,
       K_REQUIRES_VALIDATION, K_METHOD, K_COUNTER, K_EXPIRATION_DATE, K_SEQUENCE, K_FINGERPRINT,
       K_LICENSE_COUNT };
enum { L_IS_VALID, L_REQUIRES_VALIDATION, L_HAS_BEEN_VALIDATED, L_GRACE_EXPIRED, L_INSTALL_TO_STRING,
       L_LICENSE_STRING, L_VALIDATION_CODE, L_LICENSE_EXPIRATION, L_GRACE_END, L_INITIATED,
       L_NODE_TYPE };

/* ValidationStatus values. */
enum { SUCCESS = 200, KEY_NOT_INITIALIZED = 301, INVALID_HASH = 304, CODE_TOO_OLD = 305,
       CODE_TOO_NEW = 306, INVALID_LICENSE = 800, UNKNOWN_FAILURE = 900, INVALID_KEY = 901,
       INVALID_CODE = 903 };

static const char letters[] = "0123456789ABCDEFGHJKMLNPQRTUVWXY";
static const int seat_counts[] = { 1, 5, 10, 25, 30, 50 };
#define MASK40 ((1ULL << 40) - 1)

typedef struct {
  char key_string[256]; /* as stored after cleaning, hyphens kept */
  char body[21];        /* the 20 letters without prefix or hyphens */
  int impl, product, edition, language, method, counter, days, sequence, fingerprint, vendor,
      reserved, seats;
  double version, expiration;
  bool locked, upgrade, requires_validation;
} cdkey;

/* ---- strings and dates ---- */

static char *narrow(const wchar16 *s, char *out, size_t size)
{
  size_t i = 0;
  for (; s && s[i] && i + 1 < size; i++)
    out[i] = s[i] < 128 ? (char) s[i] : '?';
  out[i] = 0;
  return (s && s[i]) ? NULL : out; /* NULL where it did not fit */
}

static wchar16 *widen(const char *s)
{
  size_t n = strlen(s);
  wchar16 *w = malloc((n + 1) * sizeof *w);
  for (size_t i = 0; i <= n; i++)
    w[i] = (unsigned char) s[i];
  return w;
}

static long days_from_civil(long y, int m, int d)
{
  y -= m <= 2;
  long era = (y >= 0 ? y : y - 399) / 400, yoe = y - era * 400;
  long doy = (153 * (m > 2 ? m - 3 : m + 9) + 2) / 5 + d - 1;
  return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy;
}

static double oa_date(long y, int m, int d)
{
  return (double) (days_from_civil(y, m, d) - days_from_civil(1899, 12, 30));
}

/* DateTime.AddMonths on an OA date: the day is clamped to the month's length, the time kept. */
static double add_months(double oa, int months)
{
  double day = floor(oa);
  time_t t = (time_t) ((day - oa_date(1970, 1, 1)) * 86400);
  struct tm tm;
  gmtime_r(&t, &tm);
  long m = tm.tm_mon + months, y = tm.tm_year + 1900 + m / 12;
  m %= 12;
  int last = (int) (oa_date(y + (m == 11), (int) ((m + 1) % 12 + 1), 1) - oa_date(y, (int) m + 1, 1));
  return oa_date(y, (int) m + 1, tm.tm_mday < last ? tm.tm_mday : last) + (oa - day);
}

static long utc_offset_seconds(void)
{
  time_t now = time(NULL);
  struct tm tm;
  localtime_r(&now, &tm);
  return tm.tm_gmtoff;
}

static double now_oa(void)
{
  return (double) (time(NULL) + utc_offset_seconds()) / 86400.0 + oa_date(1970, 1, 1);
}

/* ---- keys, decoded as Key decodes them ---- */

/* Key.SyncImplementationVersion. */
static int sync_implementation(const cdkey *k)
{
  double v = k->version;
  bool beta = k->edition == BETA || k->edition == BETA_LAB;
  int impl = 6;
  if (k->product == 0 || v == 0.0 || v > 100)
    return 0;
  switch (k->product) {
  case RHINO: case RHINO2: impl = v <= 3 ? 1 : v <= 5 ? 4 : (v == 6 && beta) ? 4 : 6; break;
  case FLAMINGO: impl = v <= 1.1 ? 1 : v <= 3 ? 4 : 6; break;
  case BONGO: case PENGUIN: impl = v == 1 ? 1 : v == 2 ? 4 : 6; break;
  case BRAZIL: impl = v <= 2 ? 4 : 6; break;
  case ACCURENDER: impl = v == 4 ? 2 : 4; break;
  case ACCURENDER_NXT: impl = 4; break;
  case NXT_RENDER_FARM: impl = v == 1 ? 4 : 6; break;
  case MAC_RHINO: impl = (v == 5 && beta) ? 4 : 6; break;
  }
  return (k->method == FIXED_DATE && impl < 5) ? 5 : impl;
}

/* The Reserved that goes with a fingerprint: the low 12 bits of its square. */
static int fingerprint_reserved(int fingerprint)
{
  return (int) (((unsigned) fingerprint * (unsigned) fingerprint) & 0xFFF);
}

/* Key.IsValid's checks. */
static bool key_is_valid(const cdkey *k)
{
  if (k->impl < 4 || k->impl > 6 || k->language == 0 || k->language == LANGUAGE_COUNT ||
      k->product == 0 || k->product == PRODUCT_COUNT || k->version == 0.0 || k->version > 127 ||
      k->edition == 0 || k->edition == EDITION_COUNT || k->method == 0 || k->method >= 4)
    return false;
  if (k->method == FIXED_DATE || k->method == MONTHS_FROM_ACTIVATION) {
    if (k->counter == 0 || k->counter > 511)
      return false;
    if (k->impl >= 6 && (k->days == 0 || k->days > 31))
      return false;
  }
  if (k->sequence == 0 || k->sequence > 1048575 || k->fingerprint == 0 || k->fingerprint > 65534 ||
      k->vendor != 0)
    return false;
  return (k->reserved & 0xFFF) == fingerprint_reserved(k->fingerprint) ||
         (k->impl >= 5 && k->reserved == 0);
}

static int read_bits(const uint8_t *bits, int start, int length)
{
  int value = 0;
  for (int i = 0; i < length; i++)
    value = value << 1 | bits[start + i];
  return value;
}

/* Cleans and decodes a key string into *out; false where Key throws BadKeyException. */
static bool decode(const char *s, cdkey *out)
{
  cdkey k = { 0 };
  char body[256];
  size_t n = 0;
  if (!s || strlen(s) >= sizeof k.key_string)
    return false;
  strcpy(k.key_string, s);
  for (char *c = k.key_string; *c; c++) {
    *c = (*c >= 'a' && *c <= 'z') ? (char) (*c - 32) : *c;
    *c = *c == 'O' ? '0' : *c == 'I' ? '1' : *c == 'S' ? '5' : *c == 'Z' ? '2' : *c;
    if (*c != ' ' && *c != '-')
      body[n++] = *c;
  }
  body[n] = 0;
  char *b = n == 24 ? body + 4 : body;
  if (strlen(b) != 20 || !strncmp(b, "AR4", 3) || !strncmp(b, "BR2", 3) || !strncmp(b, "PE2", 3))
    return false;

  uint8_t bits[100];
  for (int i = 0; i < 20; i++) {
    const char *p = strchr(letters, b[i]);
    if (!p)
      return false;
    int v = (int) (p - letters) ^ ((i * 7 + 3) & 31); /* unscrambled */
    for (int j = 0; j < 5; j++)
      bits[i * 5 + j] = (uint8_t) ((v >> (4 - j)) & 1);
  }
  strcpy(k.body, b);

  int layout = read_bits(bits, 0, 3), count_code = 0;
  if (layout < 4)
    return false;
  if (layout <= 6) {
    k.product = read_bits(bits, 3, 4);
    k.version = read_bits(bits, 7, 7) / 10.0;
    k.requires_validation = read_bits(bits, 14, 1);
    k.locked = read_bits(bits, 15, 1);
    k.upgrade = read_bits(bits, 16, 1);
    k.edition = read_bits(bits, 17, 5);
    k.language = read_bits(bits, 22, 5);
    k.method = read_bits(bits, 27, 3);
    k.counter = read_bits(bits, 30, 9);
    k.sequence = read_bits(bits, 39, 20);
    k.fingerprint = read_bits(bits, 59, 16);
    k.vendor = read_bits(bits, 75, 4);
    count_code = read_bits(bits, 79, 3);
    k.days = layout == 6 ? read_bits(bits, 82, 5) : 0;
    k.reserved = layout == 6 ? read_bits(bits, 87, 7) : read_bits(bits, 82, 12);
  }
  /* Key reads the fields under the implementation its setters recompute. */
  k.impl = sync_implementation(&k);
  if (k.impl < 6)
    k.days = 0;
  k.seats = (k.impl >= 4 && k.impl <= 6 && count_code <= 5) ? seat_counts[count_code] : 1;
  k.expiration = oa_date(2006 + k.counter / 12, k.counter % 12 + 1, 1) + k.days;
  if (!key_is_valid(&k))
    return false;
  *out = k;
  return true;
}

static bool decode_wide(const wchar16 *s, cdkey *out)
{
  char key[256];
  return decode(narrow(s, key, sizeof key), out);
}

static int major_version(const cdkey *k) { return (int) k->version; }
static int minor_version(const cdkey *k) { return (int) fmod(k->version * 10.0, 10.0); }

static void serial_number(const cdkey *k, char *s, size_t size)
{
  int flags = k->locked << 2 | k->upgrade << 1 | k->requires_validation;
  int major = major_version(k), minor = minor_version(k);
  size_t n;
  if (k->impl <= 5) {
    n = (size_t) snprintf(s, size, "%d-%d%d%d%d-%02d%02d-%d%02d-%07d-%05d", k->impl, k->product,
                          major, minor, flags, k->language, k->edition, k->method, k->counter,
                          k->sequence, k->fingerprint);
  } else {
    char expiration[32];
    if (k->method == NEVER_EXPIRES)
      snprintf(expiration, sizeof expiration, "%d", k->method);
    else
      snprintf(expiration, sizeof expiration, "%d%03d%02d", k->method, k->counter, k->days);
    n = (size_t) snprintf(s, size, "%d-%d%d%d%d-%02d%02d-%s-%d-%d", k->impl, k->product, major,
                          minor, flags, k->language, k->edition, expiration, k->sequence,
                          k->fingerprint);
  }
  if (k->seats > 1 && k->edition != BETA_LAB && k->edition != NFR_LAB && k->edition != LAB &&
      k->edition != LAB_WITH_ZOO && n < size)
    snprintf(s + n, size - n, "-%d", k->seats);
}

/* The int fields and the values they take: less than *limit. */
static int *key_int(cdkey *k, int field, int *limit)
{
  switch (field) {
  case K_IMPLEMENTATION: *limit = 8; return &k->impl;
  case K_PRODUCT: *limit = PRODUCT_COUNT; return &k->product;
  case K_LANGUAGE: *limit = LANGUAGE_COUNT; return &k->language;
  case K_EDITION: *limit = EDITION_COUNT; return &k->edition;
  case K_METHOD: *limit = METHOD_COUNT; return &k->method;
  case K_COUNTER: *limit = 512; return &k->counter;
  case K_SEQUENCE: *limit = 1 << 20; return &k->sequence;
  case K_FINGERPRINT: *limit = 1 << 16; return &k->fingerprint;
  case K_LICENSE_COUNT: *limit = 51; return &k->seats;
  default: return NULL;
  }
}

static bool *key_bool(cdkey *k, int field)
{
  return field == K_LOCKED ? &k->locked : field == K_UPGRADE ? &k->upgrade
       : field == K_REQUIRES_VALIDATION ? &k->requires_validation : NULL;
}

void *CRmaCdKey3_New(void) { return calloc(1, sizeof(cdkey)); }
void CRmaCdKey3_Delete(cdkey *k) { free(k); }
void CRmaCdKey3_Reset(cdkey *k) { memset(k, 0, sizeof *k); }
bool CRmaCdKey3_IsValid(cdkey *k) { return key_is_valid(k); }

wchar16 *CRmaCdKey3_GetString(cdkey *k, int field)
{
  char s[300];
  switch (field) {
  case K_KEY_STRING: return widen(k->key_string);
  case K_SHORT_KEY_STRING: return widen(k->body);
  case K_SERIAL_NUMBER: serial_number(k, s, sizeof s); return widen(s);
  case K_PART_NUMBER:
    snprintf(s, sizeof s, "%d-%d-%d", k->product, (int) lround(k->version * 10), k->edition);
    return widen(s);
  case K_PRODUCT: /* only the version part, as the old library gave */
    snprintf(s, sizeof s, "%d.%d", major_version(k), minor_version(k));
    return widen(s);
  default: return NULL;
  }
}

bool CRmaCdKey3_SetString(cdkey *k, int field, const wchar16 *value)
{
  return field == K_KEY_STRING && decode_wide(value, k);
}

int CRmaCdKey3_GetInt(cdkey *k, int field)
{
  int limit, *p = key_int(k, field, &limit);
  if (field == K_MAJOR)
    return major_version(k);
  if (field == K_MINOR)
    return minor_version(k);
  return p ? *p : 0;
}

bool CRmaCdKey3_SetInt(cdkey *k, int field, int value)
{
  int limit, *p = key_int(k, field, &limit), code = 0;
  while (field == K_LICENSE_COUNT && code < 6 && seat_counts[code] != value)
    code++;
  if (!p || value < 0 || value >= limit || code == 6)
    return false;
  *p = value;
  /* As Key's setters: these recompute the implementation version, and Fingerprint below
     implementation 5 also sets Reserved. */
  if (field == K_PRODUCT || field == K_EDITION || field == K_METHOD || field == K_FINGERPRINT)
    k->impl = sync_implementation(k);
  if (field == K_FINGERPRINT && k->impl < 5)
    k->reserved = fingerprint_reserved(value);
  return true;
}

double CRmaCdKey3_GetDouble(cdkey *k, int field)
{
  return field == K_VERSION ? k->version : field == K_EXPIRATION_DATE ? k->expiration : 0;
}

bool CRmaCdKey3_SetDouble(cdkey *k, int field, double value)
{
  if (field == K_VERSION && value >= 0 && value * 10 <= 127) {
    k->version = value;
    k->impl = sync_implementation(k);
  } else if (field == K_EXPIRATION_DATE)
    k->expiration = value;
  else
    return false;
  return true;
}

bool CRmaCdKey3_GetBool(cdkey *k, int field)
{
  bool *p = key_bool(k, field);
  return p && *p;
}

bool CRmaCdKey3_SetBool(cdkey *k, int field, bool value)
{
  bool *p = key_bool(k, field);
  if (p)
    *p = value;
  return p != NULL;
}

/* ---- validation codes: 8 letters of whole seconds, then 8 letters of a hash ---- */

typedef struct {
  cdkey key;
  bool has_key;
  int tolerance;
  char code[17];
  double initiated, timestamp;
} vcode;

static int64_t seconds_of(double oa) { return llround(oa * 86400.0); }

/* FNV-1a over the key's 20 letters and the seconds, cut to 40 bits. */
static uint64_t code_hash(const char *body, uint64_t seconds)
{
  uint64_t h = 14695981039346656037ULL;
  for (const char *p = body; *p; p++)
    h = (h ^ (unsigned char) *p) * 1099511628211ULL;
  for (int i = 0; i < 5; i++)
    h = (h ^ ((seconds >> (8 * i)) & 0xFF)) * 1099511628211ULL;
  return h & MASK40;
}

/* Drops hyphens and spaces; false for anything but 16 letters, or nothing. */
static bool normalize_code(const char *s, char code[17])
{
  size_t n = 0;
  if (!s)
    return false;
  for (const char *c = s; *c; c++)
    if (*c != '-' && *c != ' ') {
      if (n == 16 || !strchr(letters, *c))
        return false;
      code[n++] = *c;
    }
  code[n] = 0;
  return n == 0 || n == 16;
}

static bool normalize_code_wide(const wchar16 *value, char code[17])
{
  char s[64];
  return normalize_code(narrow(value, s, sizeof s), code);
}

static uint64_t code_part(const char *code, int part)
{
  uint64_t value = 0;
  for (int i = part * 8; i < part * 8 + 8; i++)
    value = value << 5 | (uint64_t) (strchr(letters, code[i]) - letters);
  return value;
}

/* The date a code holds: its first part counts whole seconds; this gives it back in days, as an OA date. */
static double code_date(const char *code) { return (double) code_part(code, 0) / 86400.0; }

/* Checks a code against a key and an initiation date, the tolerance in seconds. */
static int check_code(const cdkey *key, const char *code, double initiated, int64_t tolerance)
{
  if (!key)
    return KEY_NOT_INITIALIZED;
  if (!*code)
    return INVALID_CODE;
  uint64_t seconds = code_part(code, 0);
  if (code_part(code, 1) != code_hash(key->body, seconds))
    return INVALID_HASH;
  int64_t late = (int64_t) seconds - seconds_of(initiated);
  return late < -tolerance ? CODE_TOO_OLD : late > tolerance ? CODE_TOO_NEW : SUCCESS;
}

/* NativeValidationCode.GetValidationToleranceUnit, in seconds. */
static int64_t tolerance_unit(const cdkey *k)
{
  if (k->product == RHINO && k->version == 5.0 && (k->edition == BETA || k->edition == BETA_LAB))
    return 1;
  if ((k->product == RHINO || k->product == RHINO2) && k->version == 4)
    return 60;
  return 3600;
}

void *CMirozoValidationCode_New(void) { return calloc(1, sizeof(vcode)); }
void CMirozoValidationCode_Delete(vcode *v) { free(v); }

int CMirozoValidationCode_IsValid(vcode *v)
{
  return check_code(v->has_key ? &v->key : NULL, v->code, v->initiated,
                    v->tolerance * tolerance_unit(&v->key));
}

int CMirozoValidationCode_GetTimezoneOffset(vcode *v)
{
  (void) v;
  return (int) (utc_offset_seconds() / 60);
}

wchar16 *CMirozoValidationCode_GetValidationCode(vcode *v) { return widen(v->code); }

bool CMirozoValidationCode_SetValidationCode(vcode *v, const wchar16 *value)
{
  char code[17];
  if (!normalize_code_wide(value, code))
    return false;
  strcpy(v->code, code);
  return true;
}

bool CMirozoValidationCode_SetCdKey(vcode *v, const wchar16 *key)
{
  return v->has_key = decode_wide(key, &v->key);
}

bool CMirozoValidationCode_SetValidationTolerance(vcode *v, int tolerance)
{
  if (tolerance < 0)
    return false;
  v->tolerance = tolerance;
  return true;
}

wchar16 *CMirozoValidationCode_ComputeValidationCode(vcode *v, double date)
{
  if (!v->has_key)
    return widen("");
  uint64_t parts[2] = { (uint64_t) seconds_of(date) & MASK40, 0 };
  parts[1] = code_hash(v->key.body, parts[0]);
  for (int i = 0; i < 16; i++)
    v->code[i] = letters[(parts[i / 8] >> (35 - 5 * (i % 8))) & 31];
  v->code[16] = 0;
  v->timestamp = date;
  return widen(v->code);
}

double CMirozoValidationCode_GetTimestamp(vcode *v) { return v->timestamp; }
bool CMirozoValidationCode_SetTimestamp(vcode *v, double date) { v->timestamp = date; return true; }
double CMirozoValidationCode_GetValidationInitiationDate(vcode *v) { return v->initiated; }

bool CMirozoValidationCode_SetValidationInitiationDate(vcode *v, double date)
{
  v->initiated = date;
  return true;
}

/* ---- licences: "key=…;node=…;installed=…;grace=…;code=…;initiated=…" ---- */

typedef struct {
  cdkey key;
  bool has_key, validated;
  int node_type, grace_days;
  double installed, initiated;
  char code[17];
} license;

static void license_string(const license *l, char *s, size_t size)
{
  snprintf(s, size, "key=%s;node=%d;installed=%.17g;grace=%d;code=%s;initiated=%.17g",
           l->key.key_string, l->node_type, l->installed, l->grace_days, l->code, l->initiated);
}

static void install(license *l, const cdkey *key, int node_type, int grace_days)
{
  memset(l, 0, sizeof *l);
  l->key = *key;
  l->has_key = true;
  l->node_type = node_type;
  l->grace_days = grace_days;
  l->installed = now_oa();
}

/* At most result_length - 1 characters of the licence string and a 0. */
static void write_license(const license *l, wchar16 *result, int result_length)
{
  char s[512];
  license_string(l, s, sizeof s);
  for (int i = 0; i < result_length; i++)
    if (!(result[i] = i + 1 < result_length ? (unsigned char) s[i] : 0))
      break;
}

/* Reads a licence string back: 800 where a part is missing or malformed, 901 for its key. */
static int read_license(license *l, const wchar16 *value)
{
  char s[512], *end, *part, *rest, *key = NULL;
  license read = { 0 };
  int found = 0;
  if (!narrow(value, s, sizeof s))
    return INVALID_LICENSE;
  for (part = strtok_r(s, ";", &rest); part; part = strtok_r(NULL, ";", &rest)) {
    char *v = strchr(part, '=');
    if (!v)
      return INVALID_LICENSE;
    *v++ = 0;
    if (!strcmp(part, "key")) {
      key = v;
      found |= 1;
    } else if (!strcmp(part, "node")) {
      read.node_type = (int) strtol(v, &end, 10);
      found |= *v && !*end ? 2 : 0;
    } else if (!strcmp(part, "installed")) {
      read.installed = strtod(v, &end);
      found |= *v && !*end ? 4 : 0;
    } else if (!strcmp(part, "grace")) {
      read.grace_days = (int) strtol(v, &end, 10);
      found |= *v && !*end ? 8 : 0;
    } else if (!strcmp(part, "code")) {
      found |= normalize_code(v, read.code) ? 16 : 0;
    } else if (!strcmp(part, "initiated")) {
      read.initiated = strtod(v, &end);
      found |= *v && !*end ? 32 : 0;
    }
  }
  if (found != 63)
    return INVALID_LICENSE;
  if (!decode(key, &read.key))
    return INVALID_KEY;
  read.has_key = true;
  read.validated = read.code[0] != 0;
  if (read.validated && check_code(&read.key, read.code, read.initiated, 0) != SUCCESS)
    return INVALID_LICENSE;
  *l = read;
  return SUCCESS;
}

void *CRmaLicense_New(void) { return calloc(1, sizeof(license)); }
void CRmaLicense_Delete(license *l) { free(l); }

int CRmaLicense_SetCdKey(license *l, const wchar16 *key)
{
  if (!decode_wide(key, &l->key))
    return INVALID_KEY;
  l->has_key = true;
  return SUCCESS;
}

int CRmaLicense_InstallToString(license *l, int node_type, const wchar16 *key, int grace_days,
                                wchar16 *result, int result_length)
{
  cdkey k;
  if (!decode_wide(key, &k))
    return INVALID_KEY;
  install(l, &k, node_type, grace_days);
  write_license(l, result, result_length);
  return SUCCESS;
}

bool CRmaLicense_InstallValidatedLicenseToString(license *l, int node_type, const wchar16 *key,
                                                 const wchar16 *validation_code, int grace_days,
                                                 wchar16 *result, int result_length)
{
  cdkey k;
  char code[17];
  if (!decode_wide(key, &k) || !normalize_code_wide(validation_code, code) || !code[0])
    return false;
  double initiated = code_date(code);
  if (check_code(&k, code, initiated, 0) != SUCCESS)
    return false;
  install(l, &k, node_type, grace_days);
  strcpy(l->code, code);
  l->initiated = initiated;
  l->validated = true;
  write_license(l, result, result_length);
  return true;
}

wchar16 *CRmaLicense_GetString(license *l, int field)
{
  char s[512];
  if (field == L_VALIDATION_CODE)
    return widen(l->code);
  if (field != L_LICENSE_STRING)
    return NULL;
  license_string(l, s, sizeof s);
  return widen(s);
}

int CRmaLicense_SetString(license *l, int field, const wchar16 *value)
{
  char code[17];
  int status;
  if (field == L_LICENSE_STRING)
    return read_license(l, value);
  if (field != L_VALIDATION_CODE)
    return UNKNOWN_FAILURE;
  if (!normalize_code_wide(value, code))
    return INVALID_CODE;
  status = check_code(l->has_key ? &l->key : NULL, code, l->initiated, 0);
  if (status == SUCCESS) {
    strcpy(l->code, code);
    l->validated = true;
  } else if (l->validated) /* a refused code leaves the accepted one its own date */
    l->initiated = code_date(l->code);
  return status;
}

int CRmaLicense_GetInt(license *l, int field)
{
  return field == L_NODE_TYPE ? l->node_type : 0;
}

bool CRmaLicense_GetBool(license *l, int field)
{
  bool requires = l->has_key && l->key.requires_validation;
  switch (field) {
  case L_REQUIRES_VALIDATION: return requires;
  case L_HAS_BEEN_VALIDATED: return l->validated;
  case L_GRACE_EXPIRED: return requires && !l->validated && now_oa() > l->installed + l->grace_days;
  default: return false;
  }
}

double CRmaLicense_GetDouble(license *l, int field)
{
  switch (field) {
  case L_GRACE_END: return l->installed + l->grace_days;
  case L_INITIATED: return l->initiated;
  case L_LICENSE_EXPIRATION:
    if (l->key.method == FIXED_DATE)
      return l->key.expiration;
    if (l->key.method == MONTHS_FROM_ACTIVATION)
      return add_months(l->installed, l->key.counter);
    return l->key.method == NEVER_EXPIRES ? oa_date(9999, 12, 31) : 0;
  default: return 0;
  }
}

int CRmaLicense_SetDouble(license *l, int field, double value)
{
  if (field != L_INITIATED)
    return 0;
  l->initiated = value;
  return 1;
}
