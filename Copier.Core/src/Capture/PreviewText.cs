using System.Net;
using System.Text.RegularExpressions;

namespace Copier.Core.Capture;

public static partial class PreviewText
{
    /// <summary>Keeps the first <paramref name="maxChars"/> chars and marks the cut with "…".</summary>
    public static string Truncate(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        if (maxChars <= 0)
            return string.Empty;
        return text.Length <= maxChars ? text : text[..maxChars] + "…";
    }

    /// <summary>Plain text of an HTML fragment: scripts, styles and tags removed, entities decoded.</summary>
    public static string StripTags(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return string.Empty;
        var text = ScriptOrStyle().Replace(html, " ");
        text = Tag().Replace(text, " ");
        text = WebUtility.HtmlDecode(text);
        return Spaces().Replace(text, " ").Trim();
    }

    [GeneratedRegex(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptOrStyle();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[ \t\r\n\f]+")]
    private static partial Regex Spaces();
}
