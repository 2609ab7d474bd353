/*
 * Sends a license code and device id to the license server's claim endpoint and turns the response
 * into an error message, or null on success. The endpoint base comes from the constructor argument
 * or the COPIER_API_BASE environment variable. It is used only if it passes the allowlist of HTTPS
 * production hosts; otherwise the built-in default applies. Claim blocks synchronously on one
 * HttpClient shared by all instances.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Copier.Core.Licensing;

/// <summary>Calls the license server <c>/api/license/claim</c> to verify the code and cap lifetime activations per key.</summary>
public sealed class HttpLicenseSeatClaimer : ILicenseSeatClaimer
{
    /// <summary>Product home + API origin. Override with <c>apiBaseUrl</c> or env <c>COPIER_API_BASE</c>.</summary>
    public const string DefaultApiBase = "https://licensing-portal.example";

    /// <summary>Legacy alias — prefer <see cref="DefaultApiBase"/> in new installs.</summary>
    public const string LegacyVercelApiBase = "https://legacy-licensing.example";

    /// <summary>
    /// One client for all instances with a 20-second timeout; a timeout surfaces as an exception
    /// that Claim catches.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    private readonly string _claimUrl;

    public HttpLicenseSeatClaimer(string? apiBaseUrl = null)
    {
        var baseUrl = ResolveApiBase(apiBaseUrl);
        // Resolved once at construction, so later changes to the environment variable do not
        // affect an existing instance.
        _claimUrl = $"{baseUrl}/api/license/claim";
    }

    public bool ServerVerifiesCode => true;

    public string ClaimUrl => _claimUrl;

    /// <summary>Base URL without path (no trailing slash), e.g. <c>https://licensing-portal.example</c>.</summary>
    public static string ResolveApiBase(string? apiBaseUrl = null)
    {
        // The explicit argument takes priority over the environment variable, and whitespace-only
        // values count as absent.
        var raw = FirstNonEmpty(apiBaseUrl, Environment.GetEnvironmentVariable("COPIER_API_BASE"));
        // The allowlist is checked twice, first on the raw value to choose a candidate and again
        // after normalization. Any input that fails either check ends in DefaultApiBase; for
        // example, an http scheme or a localhost base returns the default.
        var candidate = raw is not null && IsAllowlistedApiBase(raw) ? raw : DefaultApiBase;
        return TryNormalizeApiBase(candidate, out var normalized) && IsAllowlistedApiBase(normalized)
            ? normalized
            : DefaultApiBase;
    }

    /// <summary>Only product origins may receive license codes.</summary>
    public static bool IsAllowlistedApiBase(string? apiBase)
    {
        if (!TryNormalizeApiBase(apiBase, out var normalized))
            return false;
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            return false;

        var host = uri.Host;
        // Loopback hosts are refused before the scheme is even looked at.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(host, "::1", StringComparison.Ordinal))
        {
            return false;
        }

        // Plain HTTP survives normalization but is rejected here, so only HTTPS bases are
        // allowlisted.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        return IsProductionClaimHost(host);
    }

    public static bool IsProductionClaimHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        // Only exact, case-insensitive host matches are accepted; no other subdomains pass.
        return string.Equals(host, "licensing-portal.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "www.licensing-portal.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, LegacyVercelHost, StringComparison.OrdinalIgnoreCase);
    }

    private const string LegacyVercelHost = "legacy-licensing.example";

    private static bool TryNormalizeApiBase(string? raw, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        if (!Uri.TryCreate(raw.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        // GetLeftPart(Authority) drops the path, query and fragment and keeps the scheme, host and
        // any non-default port.
        normalized = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    public string? Claim(string code, string deviceId, string deviceLabel)
    {
        try
        {
            // A null deviceLabel is replaced by the machine name.
            var body = JsonSerializer.Serialize(new
            {
                code,
                deviceId,
                deviceLabel = deviceLabel ?? Environment.MachineName,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = SharedHttp.PostAsync(_claimUrl, content).GetAwaiter().GetResult();
            var respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Any 2xx status counts as a successful claim, and the response body is not inspected.
            if (resp.IsSuccessStatusCode)
                return null;

            try
            {
                using var doc = JsonDocument.Parse(respBody);
                // A non-empty string "error" property in the JSON body is shown to the user in
                // preference to the generic messages below.
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                {
                    var msg = err.GetString();
                    if (!string.IsNullOrWhiteSpace(msg))
                        return msg;
                }
            }
            catch
            {
                // ignore parse failure
            }

            // A 403 with no usable error text is reported as the seat cap being reached.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return "This Lifetime license is already active on 3 devices.";

            return $"Could not register this device (HTTP {(int)resp.StatusCode}). Check network and try again.";
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and any other exception become a message naming the
            // exception type, so Claim never throws.
            return $"Could not reach license server. Check network and try again. ({ex.GetType().Name})";
        }
    }
}
