/*
 * Checks signed license codes against this machine, and builds the request code a user sends in to
 * get a license. Hardware values come from SMBIOS firmware, wmic, vol and PowerShell output, and
 * environment names. They are normalized, sorted and SHA-256 hashed into a "MID2." machine id.
 * ValidateLicense splits a dotted "AC2." code and verifies an RSA PKCS#1 SHA-256 signature over
 * the encoded payload. It then checks schema and product, machine binding, issue date, a sealed
 * last-seen-date clock record and expiry, stopping at the first failure. Keys are stored under
 * roaming AppData; a key found only in the application folder is copied there once it validates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text;

namespace CalneDex
{
    public static partial class LicenseUtils
    {
        /// <summary>
        /// Both files sit in one folder under the user's AppData; GetLicenseClockPath derives the
        /// clock file's folder from the key file's path.
        /// </summary>
        private const string LicenseKeyFileName = "license.key";
        private const string LicenseClockFileName = "license.clock";
        private const string AppDataDirectoryName = "ArtemisCam";
        private const string SignedLicensePrefix = "AC2.";
        private const string LicenseRequestPrefix = "ACR2.";
        private const string ExpectedProduct = "ArtemisCam";
        private const string MachineV2Prefix = "MID2.";
        private const string MachineV2BindSchema = "machine-v2";
        private const string MachineV2HashPurpose = "ArtemisCamMachineIdV2";
        private const string LicenseRequestSealPurpose = "ArtemisCamLicenseRequestV2";
        private const string LicenseRequestSealKey = "<LICENSE_REQUEST_SEAL_KEY>";
        /// <summary>
        /// Day zero for the 3-byte day count packed into request codes.
        /// </summary>
        private static readonly DateTime LicenseRequestEpoch = new DateTime(2000, 1, 1);
        private const string LicenseClockSealPurpose = "ArtemisCamLicenseClockV1";
        private const string LicenseClockSealKey = "<LICENSE_CLOCK_SEAL_KEY>";
        /// <summary>
        /// Base64url-encoded RSA public key parts; CreateProductionLicenseVerifier decodes them
        /// into RSAParameters.
        /// </summary>
        private const string LicensePublicKeyModulus = "vHVSw-ZG8iTwIIQ-yAs1h_zQ69Qw2fU4HJI80CV4AbkS6QTMFRV9tTCloR0UVBP85ItB87npAEZPcHvIc2PpdVjo5gauB2zLBG0IPwf9-RjTKVLBnXK2kbkz5XvWTuwTHYTFN_g6dlTN89Ybudlxn0wXIJupnOAKJQk2htfrttsAggvGzqFlGHiJSjzewxGS6PHJ1eI11Hm9zBI8FVdH94MkroOEpMHj9UEJXMgi40jUDrGZjuk7cI8Nt-h6q3e2yxk2AQXkPl4t1gefPFlmhYiZ8oDa24LSPPFOlrfAwFtQ-fQ4KaqvSU4dmZMTZVkg1QcuVeUuRVTQ8ZSkOeha9L";
        private const string LicensePublicKeyExponent = "AQAB";

        /// <summary>
        /// Shape of the JSON carried, base64url-encoded, in the middle segment of an "AC2." code.
        /// Each property is mapped to an exact JSON key by JsonPropertyName.
        /// </summary>
        private sealed class SignedLicensePayload
        {
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; }

            [JsonPropertyName("product")]
            public string Product { get; set; }

            [JsonPropertyName("licenseId")]
            public string LicenseId { get; set; }

            [JsonPropertyName("orderId")]
            public string OrderId { get; set; }

            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }

            [JsonPropertyName("planId")]
            public string PlanId { get; set; }

            [JsonPropertyName("licenseType")]
            public string LicenseType { get; set; }

            [JsonPropertyName("bindSchema")]
            public string BindSchema { get; set; }

            /// <summary>
            /// IssuedAt is parsed leniently as a DateTimeOffset, while ExpiresAt must be exactly
            /// yyyy-MM-dd or the license is rejected.
            /// </summary>
            [JsonPropertyName("issuedAt")]
            public string IssuedAt { get; set; }

            [JsonPropertyName("expiresAt")]
            public string ExpiresAt { get; set; }
        }

        /// <summary>
        /// Throws InvalidOperationException when no AppData folder is available.
        /// LoadSavedLicenseKey catches that through IsLicenseFileException, but SaveLicenseKey lets
        /// it escape.
        /// </summary>
        public static string GetLicenseKeyPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                throw new InvalidOperationException("无法获取用户 AppData 目录。");

            return Path.Combine(appData, AppDataDirectoryName, LicenseKeyFileName);
        }

        /// <summary>
        /// Fallback location in the application's base folder, only read by LoadSavedLicenseKey.
        /// </summary>
        public static string GetLegacyLicenseKeyPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseKeyFileName);
        }

        private static string GetLicenseClockPath()
        {
            string dir = Path.GetDirectoryName(GetLicenseKeyPath());
            if (string.IsNullOrWhiteSpace(dir))
                throw new InvalidOperationException("无法获取授权时间记录目录。");

            return Path.Combine(dir, LicenseClockFileName);
        }

        /// <summary>
        /// The AppData copy wins whenever it holds non-blank text. Otherwise the legacy file is
        /// read, and it is copied into AppData only if it validates. The legacy key is returned
        /// even when invalid, so callers must still validate it. Validation here can also write the
        /// clock record.
        /// </summary>
        public static string LoadSavedLicenseKey()
        {
            string userKeyPath;
            try
            {
                userKeyPath = GetLicenseKeyPath();
            }
            catch (Exception ex) when (IsLicenseFileException(ex))
            {
                userKeyPath = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(userKeyPath) && TryReadLicenseKey(userKeyPath, out string key))
                return key;

            if (!TryReadLicenseKey(GetLegacyLicenseKeyPath(), out key))
                return null;

            if (ValidateLicense(key).Valid)
                TrySaveLicenseKey(key, out _);

            return key;
        }

        /// <summary>
        /// Trims before writing, so stray whitespace or newlines in a pasted key are dropped. IO
        /// failures propagate; TrySaveLicenseKey is the non-throwing wrapper.
        /// </summary>
        public static string SaveLicenseKey(string licenseKey)
        {
            string path = GetLicenseKeyPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, licenseKey.Trim());
            return path;
        }

        public static string GetMachineId()
        {
            return GetMachineIdV2();
        }

        /// <summary>
        /// The request carries today's UTC date, or the expiry of a currently valid saved license,
        /// so the issuer can see how long the existing license runs. An expired or invalid saved
        /// key falls back to today.
        /// </summary>
        public static string GetLicenseRequestCode()
        {
            DateTime currentExpireDate = DateTime.UtcNow.Date;
            string savedKey = LoadSavedLicenseKey();
            if (!string.IsNullOrWhiteSpace(savedKey))
            {
                var savedResult = ValidateLicense(savedKey);
                if (savedResult.Valid)
                    currentExpireDate = savedResult.ExpireDate.Date;
            }

            return BuildLicenseRequestCode(GetMachineIdV2(), currentExpireDate);
        }

        /// <summary>
        /// The V2 id comes first, followed by legacy ids, and ValidateLicenseCore accepts a match
        /// on any of them unless the license demands machine-v2.
        /// </summary>
        private static List<string> GetMachineIdCandidates()
        {
            var candidates = new List<string>();
            candidates.Add(GetMachineIdV2());
            candidates.AddRange(GetLegacyMachineIdCandidates());
            return candidates;
        }

        /// <summary>
        /// Legacy ids are raw, unhashed strings: the UUID, the whole vol output prefixed "DISK-",
        /// and machine name plus user name. Sanitize later strips their spaces, hyphens and line
        /// breaks before comparison.
        /// </summary>
        private static List<string> GetLegacyMachineIdCandidates()
        {
            var candidates = new List<string>();
            string uuid = TryGetUuid();
            if (!string.IsNullOrWhiteSpace(uuid))
                candidates.Add(uuid);

            string raw = RunCmd("vol c:");
            if (!string.IsNullOrWhiteSpace(raw))
                candidates.Add("DISK-" + raw);

            candidates.Add(Environment.MachineName + "-" + Environment.UserName);
            return candidates;
        }

        private static string GetMachineIdV2()
        {
            return BuildMachineIdV2(GetMachineV2Features());
        }

        /// <summary>
        /// Each feature is "NAME=VALUE". Values that are empty or known placeholders are skipped by
        /// AddMachineFeature, so the feature set, and with it the id, changes when one of these
        /// sources appears or disappears.
        /// </summary>
        private static List<string> GetMachineV2Features()
        {
            var features = new List<string>();
            string uuid = TryGetUuid();
            if (IsUsableUuid(uuid))
                AddMachineFeature(features, "UUID", uuid);

            AddMachineFeature(features, "BOARD", ReadCommandValue("wmic baseboard get serialnumber", "SerialNumber"));
            AddMachineFeature(features, "BIOS", ReadCommandValue("wmic bios get serialnumber", "SerialNumber"));
            AddMachineFeature(features, "CPU", ReadCommandValue("wmic cpu get processorid", "ProcessorId"));

            string volumeSerial = TryParseVolumeSerial(RunCmd("vol c:"));
            AddMachineFeature(features, "VOLC", volumeSerial);

            AddMachineFeature(features, "HOST", Environment.MachineName);
            return features;
        }

        /// <summary>
        /// Test hooks that reach the private builders and parser unchanged.
        /// </summary>
        internal static string BuildMachineIdV2ForTests(IEnumerable<string> features)
        {
            return BuildMachineIdV2(features);
        }

        internal static string BuildLicenseRequestCodeForTests(string machineId, DateTime currentExpireDate)
        {
            return BuildLicenseRequestCode(machineId, currentExpireDate);
        }

        internal static bool TryReadLicenseRequestCodeForTests(string requestCode, out string machineId, out DateTime currentExpireDate)
        {
            return TryReadLicenseRequestCode(requestCode, out machineId, out currentExpireDate);
        }

        /// <summary>
        /// Features are normalized and blanks dropped. Case-insensitive duplicates are removed and
        /// the rest sorted, so collection order does not affect the id. For example, "HOST=pc-1"
        /// and "CPU=ab12" become "CPU=AB12|HOST=PC1" after the purpose prefix. That string is
        /// hashed and shown as 64 uppercase hex digits after "MID2.".
        /// </summary>
        private static string BuildMachineIdV2(IEnumerable<string> features)
        {
            var normalized = features
                    .Select(NormalizeMachineIdComponent)
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // With no usable feature at all, the hash still gets a host entry so the id is never
            // built from the purpose string alone.
            if (normalized.Count == 0)
                normalized.Add("HOST=" + NormalizeMachineFeature(Environment.MachineName));

            string material = MachineV2HashPurpose + "|" + string.Join("|", normalized);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
            return MachineV2Prefix + Convert.ToHexString(hash);
        }

        /// <summary>
        /// Production path: reads the stored clock record and may advance it, but rejects a clock
        /// record that fails its check.
        /// </summary>
        public static (bool Valid, DateTime ExpireDate, string StatusText) ValidateLicense(string licenseCode)
        {
            return ValidateLicenseCore(
                licenseCode,
                CreateProductionLicenseVerifier,
                DateTime.UtcNow,
                GetMachineIdCandidates(),
                TryReadLicenseClock,
                TryWriteLicenseClock);
        }

        /// <summary>
        /// Used when a key is being activated: a clock record that fails its check is overwritten
        /// with today instead of blocking validation.
        /// </summary>
        internal static (bool Valid, DateTime ExpireDate, string StatusText) ValidateLicenseForActivation(string licenseCode)
        {
            return ValidateLicenseCore(
                licenseCode,
                CreateProductionLicenseVerifier,
                DateTime.UtcNow,
                GetMachineIdCandidates(),
                TryReadLicenseClock,
                TryWriteLicenseClock,
                repairInvalidClockRecord: true);
        }

        /// <summary>
        /// Passes no clock reader or writer, so the clock checks see a missing record and nothing
        /// is written.
        /// </summary>
        internal static (bool Valid, DateTime ExpireDate, string StatusText) ValidateLicenseForTests(
            string licenseCode,
            RSAParameters publicKey,
            DateTime utcNow,
            IEnumerable<string> machineIdCandidates)
        {
            return ValidateLicenseCore(
                licenseCode,
                () => CreateVerifier(publicKey),
                utcNow,
                machineIdCandidates.ToList());
        }

        /// <summary>
        /// Simulates the clock file: the flags pick which snapshot the reader returns, and the
        /// writer only records the date it was handed.
        /// </summary>
        internal static (bool Valid, DateTime ExpireDate, string StatusText, DateTime? WrittenClockDate) ValidateLicenseForTestsWithClock(
            string licenseCode,
            RSAParameters publicKey,
            DateTime utcNow,
            IEnumerable<string> machineIdCandidates,
            DateTime? storedClockDate,
            bool clockRecordInvalid = false,
            bool repairInvalidClockRecord = false)
        {
            DateTime? writtenClockDate = null;
            var result = ValidateLicenseCore(
                licenseCode,
                () => CreateVerifier(publicKey),
                utcNow,
                machineIdCandidates.ToList(),
                _ => clockRecordInvalid
                    ? LicenseClockSnapshot.Invalid
                    : storedClockDate.HasValue
                        ? LicenseClockSnapshot.Valid(storedClockDate.Value)
                        : LicenseClockSnapshot.Missing,
                (_, date) =>
                {
                    writtenClockDate = date.Date;
                    return true;
                },
                repairInvalidClockRecord);
            return (result.Valid, result.ExpireDate, result.StatusText, writtenClockDate);
        }

        /// <summary>
        /// Each check returns at the first failure, in a fixed order. Prefix and shape come first,
        /// then signature, product and license id, expiry format, machine binding and issue date.
        /// The clock record and expiry follow. The clock is advanced before the expiry test, so an
        /// expired but otherwise genuine key still updates it.
        /// </summary>
        private static (bool Valid, DateTime ExpireDate, string StatusText) ValidateLicenseCore(
            string licenseCode,
            Func<RSA> verifierFactory,
            DateTime utcNow,
            IReadOnlyList<string> machineIdCandidates,
            Func<string, LicenseClockSnapshot> readClock = null,
            Func<string, DateTime, bool> writeClock = null,
            bool repairInvalidClockRecord = false)
        {
            if (string.IsNullOrWhiteSpace(licenseCode))
                return (false, DateTime.MinValue, "注册码为空");

            string code = licenseCode.Trim();
            // Keys without the signed prefix are rejected before any parsing.
            if (!code.StartsWith(SignedLicensePrefix, StringComparison.Ordinal))
                return (false, DateTime.MinValue, "旧版授权格式已停用，请重新在线激活或使用新版授权码");

            try
            {
                string[] parts = code.Split('.');
                // Exactly three dot-separated segments are required; base64url text never contains
                // '.', so the payload and signature cannot add segments.
                if (parts.Length != 3 || parts[0] != "AC2" || string.IsNullOrWhiteSpace(parts[1]) || string.IsNullOrWhiteSpace(parts[2]))
                    return (false, DateTime.MinValue, "注册码格式错误");

                // The signature covers the ASCII text of the encoded payload segment, not the
                // decoded JSON, so the segment must be checked exactly as received.
                byte[] signature = Base64UrlDecode(parts[2]);
                byte[] payloadBytes = Encoding.ASCII.GetBytes(parts[1]);

                using RSA verifier = verifierFactory();
                if (!verifier.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return (false, DateTime.MinValue, "授权签名无效");

                // JSON is only deserialized after the signature has been verified.
                var payload = JsonSerializer.Deserialize<SignedLicensePayload>(Base64UrlDecode(parts[1]));
                if (payload == null)
                    return (false, DateTime.MinValue, "授权内容无效");

                if (payload.SchemaVersion != 2 || !string.Equals(payload.Product, ExpectedProduct, StringComparison.Ordinal))
                    return (false, DateTime.MinValue, "授权产品不匹配");
                if (string.IsNullOrWhiteSpace(payload.LicenseId))
                    return (false, DateTime.MinValue, "授权编号缺失");

                // The bound id goes through the same Sanitize as each candidate, so hyphens,
                // spaces and case differences do not affect the match. The same key also
                // identifies the clock record.
                string bindKey = Sanitize(payload.MachineId ?? string.Empty);
                if (!TryParseLicenseDate(payload.ExpiresAt, out DateTime expireDate))
                    return (false, DateTime.MinValue, "日期格式无效");

                // For machine-v2 licenses, only candidates shaped like "MID2." plus 64 hex digits
                // can match. Other licenses may match a legacy id as well.
                bool isMachineV2 = string.Equals(payload.BindSchema, MachineV2BindSchema, StringComparison.OrdinalIgnoreCase);
                bool machineMatch = machineIdCandidates.Any(id =>
                    !string.IsNullOrWhiteSpace(id) &&
                    (!isMachineV2 || IsMachineIdV2(id)) &&
                    Sanitize(id).Equals(bindKey, StringComparison.OrdinalIgnoreCase));
                if (!machineMatch)
                    return (false, DateTime.MinValue, "此授权码不属于这台机器");

                DateTime utcDate = utcNow.Date;

                // An issue date is optional. When it parses, the current UTC date may be one day
                // before it but not more. Issued on day D, today D-1 passes and D-2 fails.
                if (TryParseIssuedAt(payload.IssuedAt, out DateTimeOffset issuedAt))
                {
                    DateTime issuedDate = issuedAt.UtcDateTime.Date;
                    if (utcDate < issuedDate.AddDays(-1))
                        return (false, DateTime.MinValue, "系统时间异常，请校准后重试");
                }

                DateTime utcDateForClock = utcDate;
                // Without a reader the record counts as missing, which never blocks and leads to a
                // write if a writer exists.
                LicenseClockSnapshot clockSnapshot = readClock != null ? readClock(bindKey) : LicenseClockSnapshot.Missing;
                if (clockSnapshot.IsInvalid)
                {
                    // A failing record blocks validation unless repair is allowed and today's date
                    // was written; after repair it counts as last seen today.
                    if (!repairInvalidClockRecord || writeClock == null || !writeClock(bindKey, utcDateForClock))
                        return (false, DateTime.MinValue, "授权时间记录异常，请重新激活");

                    clockSnapshot = LicenseClockSnapshot.Valid(utcDateForClock);
                }

                // A current date earlier than the last recorded date means the clock went
                // backwards, and validation fails even though the license is otherwise valid.
                if (clockSnapshot.LastSeenUtcDate.HasValue && utcDateForClock < clockSnapshot.LastSeenUtcDate.Value.Date)
                    return (false, DateTime.MinValue, "系统时间异常，请校准后重试");

                // A write happens at most once per new day: only when no date is recorded or today
                // is later. A failed write fails validation.
                if (!clockSnapshot.LastSeenUtcDate.HasValue || utcDateForClock > clockSnapshot.LastSeenUtcDate.Value.Date)
                {
                    if (writeClock != null && !writeClock(bindKey, utcDateForClock))
                        return (false, DateTime.MinValue, "授权时间记录写入失败，请检查用户目录权限");
                }

                // Expiry is inclusive: the license is valid through its expiry date and fails the
                // day after. The expiry date is still returned so the status can show it.
                if (utcNow.Date > expireDate.Date)
                    return (false, expireDate, $"授权已过期 (有效期至 {expireDate:yyyy-MM-dd})");

                return (true, expireDate, "授权有效");
            }
            catch
            {
                return (false, DateTime.MinValue, "注册码无效");
            }
        }

        /// <summary>
        /// A missing file and a file containing only whitespace both count as no key. File errors
        /// listed in IsLicenseFileException return false instead of throwing.
        /// </summary>
        private static bool TryReadLicenseKey(string path, out string key)
        {
            key = string.Empty;
            try
            {
                if (!File.Exists(path))
                    return false;

                key = File.ReadAllText(path).Trim();
                return !string.IsNullOrWhiteSpace(key);
            }
            catch (Exception ex) when (IsLicenseFileException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Non-throwing wrapper around SaveLicenseKey; path stays empty when saving fails.
        /// </summary>
        private static bool TrySaveLicenseKey(string licenseKey, out string path)
        {
            path = string.Empty;
            try
            {
                path = SaveLicenseKey(licenseKey);
                return true;
            }
            catch (Exception ex) when (IsLicenseFileException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Recomputes the seal for the bound id and date, then compares lengths and bytes in
        /// constant time. A blank seal never verifies.
        /// </summary>
        private static bool VerifyLicenseClockSeal(string bindKey, DateTime lastSeenUtcDate, string seal)
        {
            if (string.IsNullOrWhiteSpace(seal))
                return false;

            byte[] actual = Encoding.ASCII.GetBytes(seal);
            byte[] expected = Encoding.ASCII.GetBytes(BuildLicenseClockSeal(bindKey, lastSeenUtcDate.Date));
            return actual.Length == expected.Length &&
                   CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>
        /// The pipe-joined material binds purpose, product, machine key and the day, formatted
        /// invariantly, to the seal key. Changing any part stops existing clock records from
        /// verifying. The 32-byte hash encodes to 43 base64url characters.
        /// </summary>
        private static string BuildLicenseClockSeal(string bindKey, DateTime lastSeenUtcDate)
        {
            string material = string.Join("|",
                LicenseClockSealPurpose,
                ExpectedProduct,
                bindKey,
                lastSeenUtcDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                LicenseClockSealKey);

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
            return Base64UrlEncode(hash);
        }

        /// <summary>
        /// Exceptions treated as ordinary file-access failures. InvalidOperationException is
        /// included so the AppData lookup failure is caught. Any other exception type propagates.
        /// </summary>
        private static bool IsLicenseFileException(Exception ex)
        {
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException
                || ex is NotSupportedException
                || ex is System.Security.SecurityException
                || ex is InvalidOperationException;
        }

        /// <summary>
        /// Tries firmware first, then two wmic queries, then PowerShell, and returns the first
        /// non-empty result. It returns "" when every source fails.
        /// </summary>
        private static string TryGetUuid()
        {
            string uuid = TryGetUuidFromSmbios();
            if (!string.IsNullOrWhiteSpace(uuid))
                return uuid;

            uuid = TryParseUuid(RunCmd("wmic path Win32_ComputerSystemProduct get UUID"));
            if (!string.IsNullOrWhiteSpace(uuid))
                return uuid;

            uuid = TryParseUuid(RunCmd("wmic csproduct get uuid"));
            if (!string.IsNullOrWhiteSpace(uuid))
                return uuid;

            return TryParseUuid(RunCmd("powershell -NoProfile -Command \"(Get-CimInstance -ClassName Win32_ComputerSystemProduct).UUID\""));
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, IntPtr buffer, uint size);

        /// <summary>
        /// Calls GetSystemFirmwareTable twice: first with no buffer to learn the size, then to fill
        /// the buffer. The raw SMBIOS data begins with an 8-byte header whose 32-bit table length
        /// sits at offset 4, followed by the structures.
        /// </summary>
        private static string TryGetUuidFromSmbios()
        {
            const uint rsmbProvider = 0x52534D42; // 'RSMB'
            uint needed = GetSystemFirmwareTable(rsmbProvider, 0, IntPtr.Zero, 0);
            if (needed == 0)
                return "";

            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                uint got = GetSystemFirmwareTable(rsmbProvider, 0, buffer, needed);
                if (got < 8)
                    return "";

                byte[] data = new byte[got];
                Marshal.Copy(buffer, data, 0, (int)got);

                int tableLength = BitConverter.ToInt32(data, 4);
                if (tableLength <= 0)
                    return "";

                // The table end is clamped to the bytes actually returned, so a larger stated
                // length cannot push reads past the array.
                int tableEnd = 8 + Math.Min(tableLength, data.Length - 8);
                int i = 8;
                while (i + 4 <= tableEnd)
                {
                    byte type = data[i];
                    byte len = data[i + 1];
                    // Type 127 marks the end of the SMBIOS table. A length under 4 cannot hold a
                    // structure header, so the walk stops there.
                    if (type == 127 || len < 4)
                        break;

                    // A type 1 (System Information) structure holds its 16-byte UUID at offset 8,
                    // so the structure must reach offset 0x18. Guid(byte[]) reads the first three
                    // fields little-endian, which matches the byte order SMBIOS uses for this
                    // UUID.
                    if (type == 1 && i + 0x18 <= tableEnd)
                    {
                        byte[] guidBytes = new byte[16];
                        Buffer.BlockCopy(data, i + 8, guidBytes, 0, 16);
                        // All-zero or all-0xFF UUID bytes mean the firmware did not set one, so
                        // the walk moves on.
                        if (!IsAllZeroOrFF(guidBytes))
                        {
                            string uuid = new Guid(guidBytes).ToString().ToUpperInvariant();
                            return uuid;
                        }
                    }

                    // After the formatted area comes a string set that ends with two zero bytes;
                    // scanning for that pair finds the next structure. If no pair is found, the
                    // scan leaves next within one byte of the end and the outer loop stops.
                    int next = i + len;
                    while (next + 1 < tableEnd)
                    {
                        if (data[next] == 0 && data[next + 1] == 0)
                        {
                            next += 2;
                            break;
                        }
                        next++;
                    }

                    i = next;
                }
            }
            catch
            {
            }
            finally
            {
                // Runs on every path, including early returns, so the unmanaged buffer is always
                // released.
                Marshal.FreeHGlobal(buffer);
            }

            return "";
        }

        /// <summary>
        /// Returns as soon as a byte rules out both patterns. An empty array counts as all-zero and
        /// returns true.
        /// </summary>
        private static bool IsAllZeroOrFF(byte[] bytes)
        {
            bool allZero = true;
            bool allFF = true;
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                if (b != 0x00) allZero = false;
                if (b != 0xFF) allFF = false;
                if (!allZero && !allFF) return false;
            }
            return true;
        }

        internal static bool IsUsableUuidForTests(string uuid)
        {
            return IsUsableUuid(uuid);
        }

        /// <summary>
        /// Only parseable, non-blank UUIDs count, excluding all-zero or all-FF values and the
        /// specific values listed below. The comparison form is the 32 uppercase hex digits
        /// produced by Sanitize.
        /// </summary>
        private static bool IsUsableUuid(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid) || !Guid.TryParse(uuid.Trim(), out Guid parsed))
                return false;

            if (IsAllZeroOrFF(parsed.ToByteArray()))
                return false;

            string normalized = Sanitize(parsed.ToString());

            if (normalized == "03000200040005000006000700080009")
                return false;
            if (normalized == "00000000000000000000000000000001")
                return false;
            if (normalized == "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")
                return false;

            string raw = uuid.Trim();
            return !raw.Equals("System Serial Number", StringComparison.OrdinalIgnoreCase)
                && !raw.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first line that parses as a GUID, skipping a "UUID" header line, in
        /// uppercase; "" if none parses.
        /// </summary>
        private static string TryParseUuid(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.Equals("UUID", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Guid.TryParse(trimmed, out _))
                    return trimmed.ToUpperInvariant();
            }

            return "";
        }

        /// <summary>
        /// Returns the first non-blank line of the command output that is not the column header.
        /// For example, "SerialNumber\r\nABC123" yields "ABC123".
        /// </summary>
        private static string ReadCommandValue(string command, string header)
        {
            string raw = RunCmd(command);
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                    continue;

                if (trimmed.Equals(header, StringComparison.OrdinalIgnoreCase))
                    continue;

                return trimmed;
            }

            return "";
        }

        /// <summary>
        /// Picks the first four-hex-hyphen-four-hex group from vol output and uppercases it, so a
        /// volume serial reads like "1A2B-3C4D".
        /// </summary>
        private static string TryParseVolumeSerial(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var match = Regex.Match(raw, @"[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}");
            if (!match.Success)
                return "";

            return match.Value.ToUpperInvariant();
        }

        /// <summary>
        /// The placeholders are compared after normalization, so "To Be Filled By O.E.M." arrives
        /// as "TOBEFILLEDBYOEM" and is skipped.
        /// </summary>
        private static void AddMachineFeature(List<string> features, string name, string value)
        {
            string normalized = NormalizeMachineFeature(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            if (normalized == "TOBEFILLEDBYOEM"
                || normalized == "SYSTEMSERIALNUMBER"
                || normalized == "DEFAULTSTRING"
                || normalized == "NONE"
                || normalized == "UNKNOWN")
            {
                return;
            }

            features.Add(name + "=" + normalized);
        }

        /// <summary>
        /// Splits at the first '=' and normalizes both sides. If either side ends up empty, the
        /// whole component becomes "" and BuildMachineIdV2 drops it. Input with no '=', or starting
        /// with one, is normalized whole, which removes the '='.
        /// </summary>
        private static string NormalizeMachineIdComponent(string input)
        {
            string raw = (input ?? string.Empty).Trim();
            int separator = raw.IndexOf('=');
            if (separator <= 0)
                return NormalizeMachineFeature(raw);

            string name = NormalizeMachineFeature(raw.Substring(0, separator));
            string value = NormalizeMachineFeature(raw.Substring(separator + 1));
            return string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)
                ? ""
                : name + "=" + value;
        }

        /// <summary>
        /// Keeps only letters and digits after uppercasing with the invariant culture. For example,
        /// " ab-12 cd " becomes "AB12CD". char.IsLetterOrDigit also keeps non-ASCII letters and
        /// digits.
        /// </summary>
        private static string NormalizeMachineFeature(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            var sb = new StringBuilder(input.Length);
            string upper = input.Trim().ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The prefix is matched case-insensitively, and the rest must be exactly 64 hex digits
        /// after trimming.
        /// </summary>
        private static bool IsMachineIdV2(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || !input.StartsWith(MachineV2Prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string hex = input.Substring(MachineV2Prefix.Length).Trim();
            return hex.Length == 64 && hex.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Layout: 32-byte machine hash, a 3-byte big-endian day count since the epoch, then an
        /// 8-byte seal, for 43 bytes and 58 base64url characters. Days are clamped to 0..0xFFFFFF,
        /// so earlier dates encode as 0. For example, 8000 days becomes bytes 00 1F 40.
        /// </summary>
        private static string BuildLicenseRequestCode(string machineId, DateTime currentExpireDate)
        {
            if (!IsMachineIdV2(machineId))
                throw new InvalidOperationException("机器码格式无效。");

            byte[] machineHash = Convert.FromHexString(machineId.Substring(MachineV2Prefix.Length).Trim());
            int daysSinceEpoch = (int)Math.Clamp((currentExpireDate.Date - LicenseRequestEpoch).TotalDays, 0, 0xFFFFFF);
            byte[] payload = new byte[machineHash.Length + 3];
            Buffer.BlockCopy(machineHash, 0, payload, 0, machineHash.Length);
            payload[payload.Length - 3] = (byte)((daysSinceEpoch >> 16) & 0xFF);
            payload[payload.Length - 2] = (byte)((daysSinceEpoch >> 8) & 0xFF);
            payload[payload.Length - 1] = (byte)(daysSinceEpoch & 0xFF);

            byte[] seal = BuildLicenseRequestSeal(payload);
            byte[] request = new byte[payload.Length + seal.Length];
            Buffer.BlockCopy(payload, 0, request, 0, payload.Length);
            Buffer.BlockCopy(seal, 0, request, payload.Length, seal.Length);
            return LicenseRequestPrefix + Base64UrlEncode(request);
        }

        /// <summary>
        /// Reverses BuildLicenseRequestCode: the prefix is matched case-insensitively and the
        /// decoded size must be exactly 43 bytes. The seal is compared in constant time before any
        /// field is trusted, and out values stay empty and MinValue on failure.
        /// </summary>
        private static bool TryReadLicenseRequestCode(string requestCode, out string machineId, out DateTime currentExpireDate)
        {
            machineId = string.Empty;
            currentExpireDate = DateTime.MinValue;

            string code = requestCode.Trim();
            if (!code.StartsWith(LicenseRequestPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            byte[] request;
            try
            {
                request = Base64UrlDecode(code.Substring(LicenseRequestPrefix.Length));
            }
            catch (FormatException)
            {
                return false;
            }

            const int hashLength = 32;
            const int datePayloadLength = hashLength + 3;
            const int macLength = 8;
            if (request.Length != datePayloadLength + macLength)
                return false;

            byte[] payload = request[..datePayloadLength];
            byte[] actualMac = request[datePayloadLength..];
            byte[] expectedMac = BuildLicenseRequestSeal(payload);
            if (!CryptographicOperations.FixedTimeEquals(actualMac, expectedMac))
                return false;

            byte[] machineHash = payload[..hashLength];
            // Reassembles the big-endian 24-bit day count written by BuildLicenseRequestCode; 00
            // 1F 40 gives 8000.
            int daysSinceEpoch = (payload[hashLength] << 16) | (payload[hashLength + 1] << 8) | payload[hashLength + 2];
            machineId = MachineV2Prefix + Convert.ToHexString(machineHash);
            currentExpireDate = LicenseRequestEpoch.AddDays(daysSinceEpoch);
            return true;
        }

        /// <summary>
        /// Hashes purpose bytes, payload and key bytes joined without separators, and keeps the
        /// first 8 bytes of the SHA-256 as the seal.
        /// </summary>
        private static byte[] BuildLicenseRequestSeal(byte[] payload)
        {
            byte[] purpose = Encoding.ASCII.GetBytes(LicenseRequestSealPurpose);
            byte[] key = Encoding.ASCII.GetBytes(LicenseRequestSealKey);
            byte[] material = new byte[purpose.Length + payload.Length + key.Length];
            Buffer.BlockCopy(purpose, 0, material, 0, purpose.Length);
            Buffer.BlockCopy(payload, 0, material, purpose.Length, payload.Length);
            Buffer.BlockCopy(key, 0, material, purpose.Length + payload.Length, key.Length);
            byte[] hash = SHA256.HashData(material);
            return hash[..8];
        }

        /// <summary>
        /// JSON shape of the clock file: a product and machine key with the last day seen, plus a
        /// seal made by BuildLicenseClockSeal over those values.
        /// </summary>
        private sealed class LicenseClockRecord
        {
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; }

            [JsonPropertyName("product")]
            public string Product { get; set; }

            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }

            [JsonPropertyName("lastSeenUtcDate")]
            public string LastSeenUtcDate { get; set; }

            [JsonPropertyName("seal")]
            public string Seal { get; set; }
        }

        private readonly partial struct LicenseClockSnapshot
        {
            /// <summary>
            /// Three states: Missing (no date, not invalid), Invalid (record failed its check) and
            /// Valid with a date. ValidateLicenseCore treats each differently.
            /// </summary>
            public bool IsInvalid { get; }
            public DateTime? LastSeenUtcDate { get; }

            public static LicenseClockSnapshot Missing => new LicenseClockSnapshot(false, null);
            public static LicenseClockSnapshot Invalid => new LicenseClockSnapshot(true, null);

            public static LicenseClockSnapshot Valid(DateTime lastSeenUtcDate)
            {
                return new LicenseClockSnapshot(false, lastSeenUtcDate);
            }
        }

        /// <summary>
        /// Removes the literal uppercase "UUID", spaces, CR, LF and hyphens, then uppercases with
        /// the current culture. For example, "4C4C-4544 0031" becomes "4C4C45440031"; the dot in
        /// "MID2." is kept.
        /// </summary>
        private static string Sanitize(string input)
        {
            return input.Replace("UUID", "").Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("-", "").Trim().ToUpper();
        }

        /// <summary>
        /// Runs the text through "cmd /c" and reads all of standard output before waiting for exit,
        /// returning it trimmed. Standard error is not captured, and any failure to start or read
        /// gives "".
        /// </summary>
        private static string RunCmd(string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd", "/c " + args)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using Process process = Process.Start(psi);
                if (process == null)
                    return "";

                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the verifier from the embedded base64url modulus and exponent;
        /// ValidateLicenseCore disposes it through its using declaration.
        /// </summary>
        private static RSA CreateProductionLicenseVerifier()
        {
            var key = new RSAParameters
            {
                Modulus = Base64UrlDecode(LicensePublicKeyModulus),
                Exponent = Base64UrlDecode(LicensePublicKeyExponent)
            };

            return CreateVerifier(key);
        }

        /// <summary>
        /// Returns an RSA holding only the public key; the caller owns and disposes it.
        /// </summary>
        private static RSA CreateVerifier(RSAParameters publicKey)
        {
            var verifier = RSA.Create();
            verifier.ImportParameters(publicKey);
            return verifier;
        }

        /// <summary>
        /// Restores the standard alphabet and padding: a length of 2 mod 4 gets "==", 3 gets "=". A
        /// length of 1 mod 4 cannot come from real base64 and throws FormatException. For example,
        /// a 43-character signature gains one '='.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            string normalized = value.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2: normalized += "=="; break;
                case 3: normalized += "="; break;
                case 0: break;
                default: throw new FormatException("Base64URL 长度无效。");
            }

            return Convert.FromBase64String(normalized);
        }

        /// <summary>
        /// Standard base64 with the padding trimmed and '+' and '/' swapped for '-' and '_'; 32
        /// bytes give 43 characters.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form in the invariant culture; null or any other form
        /// returns false.
        /// </summary>
        private static bool TryParseLicenseDate(string raw, out DateTime date)
        {
            return DateTime.TryParseExact(
                raw,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }

        /// <summary>
        /// Lenient parse: text without an offset is taken as UTC, and any given offset is converted
        /// to UTC.
        /// </summary>
        private static bool TryParseIssuedAt(string raw, out DateTimeOffset issuedAt)
        {
            return DateTimeOffset.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out issuedAt);
        }
    }
}
