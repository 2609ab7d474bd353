/*
 * Turns text that is one web address into a LinkMeta: the host without a leading www, the path
 * without trailing slashes, a title taken from the last path segment, and a display string.
 */
namespace Copier.Core.Capture;

/// <summary>Recognises text that is, as a whole, one http or https link.</summary>
public static class LinkClassifier
{
    public static bool TryClassify(string text, out LinkMeta meta)
    {
        meta = default;
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t) || t.Any(char.IsWhiteSpace))
            return false;
        if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            t = "https://" + t;
        // Requiring a dot in the host rejects single-label hosts such as localhost.
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !uri.Host.Contains('.'))
            return false;

        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var path = uri.AbsolutePath.TrimEnd('/');
        var lastSegment = path.Length == 0 ? "" : Uri.UnescapeDataString(path[(path.LastIndexOf('/') + 1)..]);
        var title = lastSegment.Length == 0 ? host : lastSegment;
        meta = new LinkMeta(host, path, title, host + Uri.UnescapeDataString(path));
        return true;
    }
}
