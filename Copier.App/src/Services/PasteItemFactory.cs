/*
 * Builds the ClipItem used for a paste and the updated record stored after a paste. In both cases
 * a new object is created rather than changing the item passed in. A plain-text paste gets a
 * reduced Text-only copy, while a normal paste uses the source item unchanged.
 */
using Copier.Core.Capture;
using Copier.Core.Models;

namespace Copier.App.Services;

/// <summary>Build paste payloads without touching the stored clip.</summary>
public static class PasteItemFactory
{
    /// <summary>Paste content for Enter / double-click from a history row.</summary>
    public static ClipItem ForPaste(ClipItem source, bool plainTextOnly)
    {
        // Without the plain-text option, the caller receives the same instance it passed in, not a
        // copy, so changing the result would change the stored clip.
        if (!plainTextOnly)
            return source;

        // Plain-text copy: the type is forced to Text, and the hash is recomputed from PlainText,
        // using an empty string when it is null, so the hash matches the text actually pasted.
        // Identity, timestamps, source and pin fields are carried over. Rich fields such as Html,
        // images, file entries and link data stay unset, so only the text remains to be pasted.
        return new ClipItem
        {
            Uuid = source.Uuid,
            CreatedAtMs = source.CreatedAtMs,
            UpdatedAtMs = source.UpdatedAtMs,
            LastUsedAtMs = source.LastUsedAtMs,
            ItemType = ClipItemType.Text,
            ContentHash = ContentHasher.HashText(source.PlainText ?? ""),
            SourceApp = source.SourceApp,
            PreviewText = source.PreviewText,
            PlainText = source.PlainText,
            IsPinned = source.IsPinned,
            PinOrder = source.PinOrder,
        };
    }

    /// <summary>Bump LastUsedAtMs after successful paste.</summary>
    public static ClipItem TouchLastUsed(ClipItem item, long nowMs) => new()
    {
        Uuid = item.Uuid,
        CreatedAtMs = item.CreatedAtMs,
        UpdatedAtMs = nowMs,
        LastUsedAtMs = nowMs,
        ItemType = item.ItemType,
        ContentHash = item.ContentHash,
        SourceApp = item.SourceApp,
        PreviewText = item.PreviewText,
        DisplayTitle = item.DisplayTitle,
        PlainText = item.PlainText,
        Html = item.Html,
        CaptureFlags = item.CaptureFlags,
        IsPinned = item.IsPinned,
        PinOrder = item.PinOrder,
        ImageBlobId = item.ImageBlobId,
        ThumbBlobId = item.ThumbBlobId,
        ImageRelativePath = item.ImageRelativePath,
        ThumbRelativePath = item.ThumbRelativePath,
        ImageWidth = item.ImageWidth,
        ImageHeight = item.ImageHeight,
        FileEntries = item.FileEntries,
        LinkHost = item.LinkHost,
        LinkTitle = item.LinkTitle,
    };
}
