/*
 * Reads and writes a per-machine "last seen" date record as JSON beside the license data, and
 * seals it with BuildLicenseClockSeal. TryReadLicenseClock returns one of three results. It
 * returns Missing when the file is absent. It returns Invalid when the record does not match, does
 * not parse or fails the seal check. Otherwise it returns Valid with the stored date.
 * TryWriteLicenseClock stores only the date part and the seal built from that same date. It
 * reports file failures as false instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CalneDex
{
    public static partial class LicenseUtils
    {
        /// <summary>
        /// Every record is written with this value, and a record read back with any other value
        /// counts as Invalid.
        /// </summary>
        private const int LicenseClockSchemaVersion = 1;

        private static LicenseClockSnapshot TryReadLicenseClock(string bindKey)
        {
            try
            {
                string path = GetLicenseClockPath();
                // An absent file is the only case that returns Missing; every other failure on
                // this path returns Invalid.
                if (!File.Exists(path))
                    return LicenseClockSnapshot.Missing;

                // If the file holds the JSON literal null, Deserialize returns null, and the check
                // below then treats the record as Invalid.
                var record = JsonSerializer.Deserialize<LicenseClockRecord>(File.ReadAllText(path));
                // A record for another product or machine, with an unreadable date or a broken
                // seal, counts as tampered rather than missing, so it cannot reset the clock.
                if (record == null
                    || record.SchemaVersion != LicenseClockSchemaVersion
                    || !string.Equals(record.Product, ExpectedProduct, StringComparison.Ordinal)
                    || !string.Equals(record.MachineId, bindKey, StringComparison.OrdinalIgnoreCase)
                    || !TryParseLicenseDate(record.LastSeenUtcDate, out DateTime lastSeen)
                    || !VerifyLicenseClockSeal(bindKey, lastSeen, record.Seal))
                    return LicenseClockSnapshot.Invalid;

                return LicenseClockSnapshot.Valid(lastSeen);
            }
            catch (Exception ex) when (IsLicenseFileException(ex) || ex is JsonException)
            {
                return LicenseClockSnapshot.Invalid;
            }
        }

        private static bool TryWriteLicenseClock(string bindKey, DateTime lastSeenUtcDate)
        {
            try
            {
                string path = GetLicenseClockPath();
                // CreateDirectory does nothing if the folder already exists, so the first write
                // also works when the folder is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var record = new LicenseClockRecord
                {
                    SchemaVersion = LicenseClockSchemaVersion,
                    Product = ExpectedProduct,
                    MachineId = bindKey,
                    LastSeenUtcDate = lastSeenUtcDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Seal = BuildLicenseClockSeal(bindKey, lastSeenUtcDate.Date)
                };
                // WriteAllText replaces the whole file, so only the latest date is kept.
                File.WriteAllText(path, JsonSerializer.Serialize(record));
                return true;
            }
            catch (Exception ex) when (IsLicenseFileException(ex))
            {
                // A failed write returns false instead of throwing, so the caller decides what an
                // unsaved clock means.
                return false;
            }
        }

        private readonly partial struct LicenseClockSnapshot
        {
            /// <summary>
            /// The constructor is private, so only code inside this struct can create a snapshot
            /// with these two values.
            /// </summary>
            private LicenseClockSnapshot(bool isInvalid, DateTime? lastSeenUtcDate)
            {
                IsInvalid = isInvalid;
                LastSeenUtcDate = lastSeenUtcDate;
            }
        }
    }
}
