/*
 * Drives the licence gate through LicenseUtils' test entry points with a key pair and machine id
 * made per test instance. Sign builds the signed code and Validate checks it against a fixed day
 * and one machine id. The tests then vary one input at a time: machine, signature, expiry, issue
 * time and the recorded clock.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneDex.Tests;

/// <summary>
/// The start's licence gate, through LicenseUtils' own test entry points, with a key made here.
/// </summary>
public class LicenseGateTests
{
    /// <summary>
    /// A fixed day stands in for the clock, so expiry and clock cases give the same result whenever
    /// the tests run.
    /// </summary>
    private static readonly DateTime Today = new DateTime(2030, 5, 10);
    /// <summary>
    /// Signs every code; Validate passes only its public parameters to the gate.
    /// </summary>
    private readonly RSA _signer = RSA.Create(2048);
    private readonly string _machineId = LicenseUtils.BuildMachineIdV2ForTests(new[] { "UUID=1234", "HOST=BENCH" });

    /// <summary>
    /// Read by reflection from a private constant, so the payload always names the product the gate
    /// checks for.
    /// </summary>
    private static string Product =>
        (string)typeof(LicenseUtils).GetField("ExpectedProduct", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The payload is the base64url of the JSON claims without '=' padding. The signature is
    /// SHA-256 with PKCS#1 v1.5 over the ASCII bytes of that payload text, and the code is "AC2.",
    /// the payload, "." and the signature.
    /// </summary>
    private string Sign(string machineId, string expiresAt, string issuedAt = "2030-01-01T00:00:00Z")
    {
        string json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schemaVersion"] = 2,
            ["product"] = Product,
            ["licenseId"] = "L-1",
            ["machineId"] = machineId,
            ["bindSchema"] = "machine-v2",
            ["issuedAt"] = issuedAt,
            ["expiresAt"] = expiresAt,
        });
        string payload = Base64Url(Encoding.UTF8.GetBytes(json));
        byte[] signature = _signer.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return "AC2." + payload + "." + Base64Url(signature);
    }

    private (bool Valid, DateTime ExpireDate, string StatusText) Validate(string code) =>
        LicenseUtils.ValidateLicenseForTests(code, _signer.ExportParameters(false), Today, new[] { _machineId });

    [Fact]
    public void CodeSignedForThisMachinePasses()
    {
        var result = Validate(Sign(_machineId, "2030-12-31"));

        Assert.True(result.Valid, result.StatusText);
        Assert.Equal(new DateTime(2030, 12, 31), result.ExpireDate);
    }

    [Fact]
    public void EmptyForeignTamperedAndExpiredCodesAreRefused()
    {
        string otherMachine = LicenseUtils.BuildMachineIdV2ForTests(new[] { "HOST=OTHER" });
        string good = Sign(_machineId, "2030-12-31");
        // A character well inside the signature: the last one may carry only padding bits.
        int at = good.Length - 10;
        // Swaps one character of the signature, so the signature check fails while the payload is
        // unchanged.
        string tampered = good[..at] + (good[at] == 'A' ? 'B' : 'A') + good[(at + 1)..];

        Assert.False(Validate("").Valid);
        Assert.False(Validate(Sign(otherMachine, "2030-12-31")).Valid);
        Assert.False(Validate(tampered).Valid);
        // An expiry one day before the fixed day is refused, yet its expiry date is still
        // reported.
        var expired = Validate(Sign(_machineId, "2030-05-09"));
        Assert.False(expired.Valid);
        Assert.Equal(new DateTime(2030, 5, 9), expired.ExpireDate);
        // An expiry on the fixed day itself passes, so the expiry day counts as valid.
        Assert.True(Validate(Sign(_machineId, "2030-05-10")).Valid);
    }

    [Fact]
    public void ClockSetBackOrTamperedIsRefusedAndALaterDayIsRecorded()
    {
        string code = Sign(_machineId, "2030-12-31");
        RSAParameters key = _signer.ExportParameters(false);

        // A recorded date one day after the fixed day means the clock went back. The code is
        // refused and no date is written.
        var setBack = LicenseUtils.ValidateLicenseForTestsWithClock(code, key, Today, new[] { _machineId }, Today.AddDays(1));
        Assert.False(setBack.Valid);
        Assert.Null(setBack.WrittenClockDate);

        // A recorded date three days earlier is accepted, and the fixed day is written as the new
        // record.
        var later = LicenseUtils.ValidateLicenseForTestsWithClock(code, key, Today, new[] { _machineId }, Today.AddDays(-3));
        Assert.True(later.Valid);
        Assert.Equal(Today, later.WrittenClockDate);

        // An unreadable clock record refuses even a good code, unless repair is asked for. Repair
        // then writes the fixed day.
        Assert.False(LicenseUtils.ValidateLicenseForTestsWithClock(code, key, Today, new[] { _machineId }, null, clockRecordInvalid: true).Valid);
        var repaired = LicenseUtils.ValidateLicenseForTestsWithClock(code, key, Today, new[] { _machineId }, null,
            clockRecordInvalid: true, repairInvalidClockRecord: true);
        Assert.True(repaired.Valid);
        Assert.Equal(Today, repaired.WrittenClockDate);

        // An issue time later than the fixed day is refused.
        var issuedLater = LicenseUtils.ValidateLicenseForTests(Sign(_machineId, "2030-12-31", "2030-06-01T00:00:00Z"), key, Today, new[] { _machineId });
        Assert.False(issuedLater.Valid);
    }
}
