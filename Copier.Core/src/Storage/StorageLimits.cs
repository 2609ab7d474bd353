/*
 * Keeps preview text to at most 512 chars plus an ellipsis; a null preview stays null.
 */
using Copier.Core.Capture;

namespace Copier.Core.Storage;

public static class StorageLimits
{
    /// <summary>Longest preview text a repository keeps.</summary>
    public const int MaxPreviewChars = 512;

    public static string? TruncatePreview(string? preview) =>
        preview is null ? null : PreviewText.Truncate(preview, MaxPreviewChars);
}
