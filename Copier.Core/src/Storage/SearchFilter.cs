using Copier.Core.Models;

namespace Copier.Core.Storage;

/// <summary>Optional dimension filters applied alongside text search and list queries.</summary>
public sealed class SearchFilter
{
    public ClipItemType? ItemType { init; get; }
    public string? SourceApp { init; get; }
    public bool? RequireLink { init; get; }

    /// <summary>
    /// RequireLink set to false counts as empty, the same as null, since only true narrows results.
    /// </summary>
    public bool IsEmpty =>
        ItemType is null &&
        string.IsNullOrWhiteSpace(SourceApp) &&
        RequireLink != true;

    public static SearchFilter? OrNull(SearchFilter? f) => f is null || f.IsEmpty ? null : f;

    public bool Matches(ClipItem item)
    {
        if (ItemType is { } t && item.ItemType != t)
            return false;
        // SourceApp must equal the item's value ignoring case, as a whole string. This differs
        // from Search, which matches substrings.
        if (!string.IsNullOrWhiteSpace(SourceApp) &&
            !string.Equals(item.SourceApp, SourceApp, StringComparison.OrdinalIgnoreCase))
            return false;
        // A link is recognised only by the IsLink capture flag.
        if (RequireLink == true && (item.CaptureFlags & CaptureFlags.IsLink) == 0)
            return false;
        return true;
    }
}
