/*
 * Keeps the local lifetime license in license.dat. TryActivate accepts the dev code or a COPIER1
 * stub token only when dev channels are allowed; otherwise it takes a COPIER2 code that must
 * verify and win a seat claim. Each success goes through PersistLifetime, which signs the record
 * before writing it. Load reads the record back and returns null for non-lifetime, unsigned or
 * altered records and for any read or parse error. CreateGate turns that result into a
 * LicenseGate, and one lock per instance serializes the file read and write.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Copier.Core.Models;

namespace Copier.Core.Licensing;

/// <summary>
/// 本地授权；<c>license.dat</c> 带自校验签名。买家激活码须经 <see cref="ILicenseSeatClaimer"/> 占席。
/// 开发通道 COPIER-DEV-LIFETIME / stub 仅在允许开发通道时有效。
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Matched case-insensitively after trimming, and only accepted when dev channels are allowed.
    /// </summary>
    public const string DevLifetimeCode = "COPIER-DEV-LIFETIME";
    /// <summary>
    /// Written into each new record and covered by its signature.
    /// </summary>
    public const int LifetimeMaxDevices = 3;

    /// <summary>仅用于本地 license.dat 防手改；与发码 HMAC 无关。</summary>
    public const string LicenseRecordIntegrityKey = "<license-record-integrity-key>";

    /// <summary>
    /// HMAC key for COPIER1 stub tokens only.
    /// </summary>
    private const string StubHmacSecret = "<stub-hmac-secret>";
    /// <summary>
    /// Writes camelCase names, and reads names in any case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _path;
    private readonly string _dataDirectory;
    private readonly bool _allowDevChannels;
    private readonly ILicenseSeatClaimer? _seatClaimer;
    private readonly object _lock = new();

    public LicenseStore(
        string dataDirectory,
        bool? allowDevChannels = null,
        ILicenseSeatClaimer? seatClaimer = null)
    {
        // The directory is created up front so the later license.dat write does not fail on a
        // missing folder.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        _dataDirectory = dataDirectory;
        _path = Path.Combine(dataDirectory, "license.dat");
        _allowDevChannels = allowDevChannels ?? ResolveAllowDevChannels();
        _seatClaimer = seatClaimer;
    }

    public string FilePath => _path;

    public bool AllowDevChannels => _allowDevChannels;

    /// <summary>开源版固定关闭开发码。</summary>
    public static bool ResolveAllowDevChannels() => false;

    /// <summary>
    /// Example: 0 or -5 become 1000, 5000 becomes 1000, and 250 stays 250, so results lie in
    /// 1..1000.
    /// </summary>
    public static int ClampLifetimeMaxItems(int maxItems)
    {
        if (maxItems <= 0)
            return 1000;
        return Math.Min(maxItems, 1000);
    }

    public LicenseRecord? Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_path))
                    return null;
                var json = File.ReadAllText(_path);
                var record = JsonSerializer.Deserialize<LicenseRecord>(json, JsonOptions);
                // Only lifetime records load, so a null result means the free tier.
                if (record == null || record.Tier != LicenseTier.Lifetime)
                    return null;
                if (string.IsNullOrWhiteSpace(record.Sig) || !VerifyRecordIntegrity(record))
                    return null;
                // The clamp comes after verification because the signature covers the stored
                // number.
                record.MaxItems = ClampLifetimeMaxItems(record.MaxItems);
                return record;
            }
            catch
            {
                // Any I/O or JSON failure also reads as no license.
                return null;
            }
        }
    }

    public LicenseGate CreateGate()
    {
        var record = Load();
        // A non-null record from Load is always lifetime, so this amounts to a null check.
        if (record?.Tier == LicenseTier.Lifetime)
            return new LicenseGate(LicenseTier.Lifetime, ClampLifetimeMaxItems(record.MaxItems));
        return new LicenseGate(LicenseTier.Free);
    }

    public bool TryActivate(string? code, out LicenseRecord? record, out string? error)
    {
        record = null;
        error = null;
        if (string.IsNullOrWhiteSpace(code))
        {
            error = "Enter an activation code.";
            return false;
        }

        var trimmed = code.Trim();

        // 开发通道：未允许时不可激活
        if (string.Equals(trimmed, DevLifetimeCode, StringComparison.OrdinalIgnoreCase))
        {
            // A disabled dev code gets the same generic message as an unknown code.
            if (!_allowDevChannels)
            {
                error = "Invalid activation code.";
                return false;
            }

            record = PersistLifetime("dev");
            return true;
        }

        // The stub token is verified first; even a valid one is refused when dev channels are off.
        if (TryVerifyStubToken(trimmed))
        {
            if (!_allowDevChannels)
            {
                error = "Invalid activation code.";
                return false;
            }

            record = PersistLifetime("stub");
            return true;
        }

        if (LicenseCrypto.LooksLikeCopier2(trimmed))
        {
            // The payload is parsed before verification so its MaxItems and Jti are available for
            // the stored record.
            if (!LicenseCrypto.TryParseCopier2Payload(trimmed, out var payloadPeek) || payloadPeek == null)
            {
                error = "Invalid activation code.";
                return false;
            }

            var verified = LicenseCrypto.TryVerifyCopier2(trimmed, LicenseCrypto.ResolveHmacSecret(), out _);
            if (_seatClaimer == null)
            {
                error = "License seat service is not configured.";
                return false;
            }

            // Accepts a code that verifies locally, or any parseable code when the claimer reports
            // that its server verifies codes; Claim then decides.
            if (!verified && !_seatClaimer.ServerVerifiesCode)
            {
                error = "Invalid activation code.";
                return false;
            }

            // The device id and machine name go to the claimer, and a non-null return is the
            // denial text shown as the error.
            var deviceId = DeviceId.GetOrCreate(_dataDirectory);
            var denial = _seatClaimer.Claim(trimmed, deviceId, Environment.MachineName);
            if (denial != null)
            {
                error = denial;
                return false;
            }

            // The payload's MaxItems is clamped to 1..1000 in PersistLifetime.
            record = PersistLifetime("copier2", payloadPeek.MaxItems, payloadPeek.Jti, deviceId);
            return true;
        }

        error = "Invalid activation code.";
        return false;
    }

    /// <summary>
    /// Builds "COPIER1.lifetime." plus the HMAC of "lifetime", which is exactly what
    /// TryVerifyStubToken accepts.
    /// </summary>
    public static string CreateStubLifetimeToken()
    {
        var sig = ComputeHmacBase64Url("lifetime", StubHmacSecret);
        return $"COPIER1.lifetime.{sig}";
    }

    /// <summary>对本地记录做 HMAC，防手改 license.dat。</summary>
    public static string BuildIntegrityCanonical(LicenseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Any tier other than Lifetime is written as "free".
        var tier = record.Tier == LicenseTier.Lifetime ? "lifetime" : "free";
        // Example for a dev record: "lifetime|1000|<ms>|dev|||3". Numbers use the invariant
        // culture, so the text does not change with the locale.
        return string.Join(
            '|',
            tier,
            record.MaxItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.ActivatedAtMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.Source ?? "",
            record.Jti ?? "",
            record.DeviceId ?? "",
            record.MaxDevices.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static string SignRecordIntegrity(LicenseRecord record) =>
        ComputeHmacBase64Url(BuildIntegrityCanonical(record), LicenseRecordIntegrityKey);

    public static bool VerifyRecordIntegrity(LicenseRecord record)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.Sig))
            return false;
        // Sig is not part of the canonical string, so recomputing over a loaded record reproduces
        // it; the stored value is trimmed and compared in constant time.
        var expected = SignRecordIntegrity(record);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var actualBytes = Encoding.UTF8.GetBytes(record.Sig.Trim());
        if (expectedBytes.Length != actualBytes.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    private LicenseRecord PersistLifetime(string source, int? maxItems = null, string? jti = null, string? deviceId = null)
    {
        var record = new LicenseRecord
        {
            Tier = LicenseTier.Lifetime,
            MaxItems = ClampLifetimeMaxItems(maxItems ?? 1000),
            ActivatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Source = source,
            Jti = jti ?? "",
            DeviceId = deviceId ?? "",
            MaxDevices = LifetimeMaxDevices
        };
        // Signed only after every field is set; a field changed after this line would fail
        // verification on the next Load.
        record.Sig = SignRecordIntegrity(record);
        lock (_lock)
        {
            var json = JsonSerializer.Serialize(record, JsonOptions);
            // Overwrites any earlier license.dat.
            File.WriteAllText(_path, json);
        }

        return record;
    }

    private static bool TryVerifyStubToken(string token)
    {
        // Requires exactly three dot-separated parts; the middle part is matched
        // case-insensitively and lowered before hashing, so "COPIER1.LIFETIME.<sig>" verifies too.
        var parts = token.Split('.');
        if (parts.Length != 3)
            return false;
        if (!string.Equals(parts[0], "COPIER1", StringComparison.Ordinal))
            return false;
        if (!string.Equals(parts[1], "lifetime", StringComparison.OrdinalIgnoreCase))
            return false;

        var expected = ComputeHmacBase64Url(parts[1].ToLowerInvariant(), StubHmacSecret);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var actualBytes = Encoding.UTF8.GetBytes(parts[2]);
        if (expectedBytes.Length != actualBytes.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    private static string ComputeHmacBase64Url(string payload, string secret)
    {
        var keyBytes = Encoding.UTF8.GetBytes(secret);
        var dataBytes = Encoding.UTF8.GetBytes(payload);
        var hash = HMACSHA256.HashData(keyBytes, dataBytes);
        // Base64url without padding: a 32-byte HMAC gives 44 base64 chars with one '=', so 43
        // chars remain.
        return Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
