/*
 * Builds and checks COPIER2 license codes, which are a base64url JSON payload signed with
 * HMAC-SHA256 over the payload segment text. TryVerifyCopier2 recomputes the signature with
 * SignMid and compares it in fixed time. Only then does it parse the payload through
 * TryParseCopier2Payload, which requires version 2, the "lifetime" tier and a positive maxItems.
 * The signing secret is read from COPIER_LICENSE_SIGNING_SECRET when that variable is set.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Copier.Core.Licensing;

/// <summary>
/// Format <c>COPIER2.&lt;payloadSegment&gt;.&lt;signatureSegment&gt;</c> where each segment is base64url (no padding).
/// Same code works for every key; <c>MaxItems</c> comes from HMAC-signed JSON after verification.
/// </summary>
public static class LicenseCrypto
{
    public const string TestHmacSecret = "TEST_LICENSE_HMAC_SECRET_PLACEHOLDER";

    public const string DefaultHmacSecret = TestHmacSecret;

    public static string ResolveHmacSecret()
    {
        var env = Environment.GetEnvironmentVariable("COPIER_LICENSE_SIGNING_SECRET");
        return string.IsNullOrWhiteSpace(env) ? TestHmacSecret : env.Trim();
    }

    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length: a remainder of 2 needs "==", 3 needs "=", and 0 needs
        // none. A remainder of 1 is left unchanged, and Convert.FromBase64String then throws. For
        // example, "YQ" (length 2) becomes "YQ==" and decodes to one byte.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
            default: break;
        }

        return Convert.FromBase64String(t);
    }

    public static string SignMid(string mid, string secret)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var msg = Encoding.UTF8.GetBytes(mid);
        // The signature covers the base64url text of the payload segment, not the decoded JSON, so
        // re-encoding the payload differently breaks verification.
        return ToBase64Url(HMACSHA256.HashData(key, msg));
    }

    public static bool LooksLikeCopier2(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;
        // A shape check only; nothing is decoded or verified here.
        var parts = code.Trim().Split('.');
        return parts.Length == 3
               && string.Equals(parts[0], "COPIER2", StringComparison.Ordinal)
               && parts[1].Length > 0
               && parts[2].Length > 0;
    }

    public sealed class LifetimePayload
    {
        public int V { get; set; }
        public string Tier { get; set; } = "";
        public int MaxItems { get; set; }
        public string Jti { get; set; } = "";
        public string Uid { get; set; } = "";
        public long Iat { get; set; }
    }

    /// <summary>Parses base64url JSON after segment 2; used for dev/debug. Does not verify HMAC.</summary>
    public static bool TryParseCopier2Payload(string code, out LifetimePayload payload)
    {
        payload = null!;
        var parts = code.Trim().Split('.');
        if (parts.Length != 3)
            return false;
        if (!string.Equals(parts[0], "COPIER2", StringComparison.Ordinal))
            return false;

        string json;
        try
        {
            json = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
        }
        catch
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing field makes GetProperty throw, and a wrong JSON kind makes the typed
            // getter throw; both reach the catch and return false.
            var v = root.GetProperty("v").GetInt32();
            if (v != 2)
                return false;
            var tierStr = root.GetProperty("tier").GetString();
            if (!string.Equals(tierStr, "lifetime", StringComparison.Ordinal))
                return false;
            var max = root.GetProperty("maxItems").GetInt32();
            if (max <= 0)
                return false;
            payload = new LifetimePayload
            {
                V = v,
                Tier = tierStr!,
                MaxItems = max,
                Jti = root.GetProperty("jti").GetString() ?? "",
                Uid = root.GetProperty("uid").GetString() ?? "",
                Iat = root.GetProperty("iat").GetInt64(),
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Full validation: structure + HMAC + JSON payload fields as produced by site issuer.</summary>
    public static bool TryVerifyCopier2(string code, string secret, out LifetimePayload payload)
    {
        payload = null!;
        var parts = code.Trim().Split('.');
        if (parts.Length != 3)
            return false;
        if (!string.Equals(parts[0], "COPIER2", StringComparison.Ordinal))
            return false;

        var mid = parts[1];
        var sigSeg = parts[2];
        var expected = SignMid(mid, secret);
        // The expected and given base64url strings are compared as UTF-8 bytes; FixedTimeEquals
        // keeps the comparison time independent of where the bytes differ.
        var eb = Encoding.UTF8.GetBytes(expected);
        var gb = Encoding.UTF8.GetBytes(sigSeg);
        if (eb.Length != gb.Length || !CryptographicOperations.FixedTimeEquals(eb, gb))
            return false;

        // Parsing runs only after the signature matches, so a payload is returned only for
        // correctly signed codes.
        return TryParseCopier2Payload(code, out payload);
    }
}
