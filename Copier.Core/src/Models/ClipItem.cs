/*
 * Data model for one clipboard history entry: its timestamps, type, content hash, pin state and
 * type-specific text, image, link or file fields. FileEntry describes one path captured in a
 * file-list clip. Identity and content fields are init-only. The update and use timestamps, title,
 * pin flag and pin order can change after capture.
 */
namespace Copier.Core.Models;

public sealed class ClipItem
{
    public required string Uuid { get; init; }
    public long CreatedAtMs { get; init; }
    public long UpdatedAtMs { get; set; }
    public long LastUsedAtMs { get; set; }

    public ClipItemType ItemType { get; init; }

    /// <summary>
    /// Historical text capture: sha256 hex of <see cref="PlainText"/>.
    /// Image capture: sha256 hex of the PNG bytes.
    /// </summary>
    public required string ContentHash { get; init; }

    public string? SourceApp { get; init; }

    public string? PreviewText { get; init; }

    /// <summary>
    /// User-supplied label for this clip.
    /// </summary>
    public string? DisplayTitle { get; set; }

    public bool IsPinned { get; set; }

    /// <summary>
    /// Position of the item within the pinned set. Null when not pinned.
    /// Lower values sort first. Reordering rewrites all pinned items'
    /// PinOrder atomically.
    /// </summary>
    public int? PinOrder { get; set; }

    /// <summary>
    /// For types other than Image and Files, PastePipeline requires non-empty PlainText; otherwise
    /// the paste fails as empty content.
    /// </summary>
    public string? PlainText { get; init; }
    public string? Html { get; init; }
    public CaptureFlags CaptureFlags { get; init; }

    public string? ImageBlobId { get; init; }
    public string? ThumbBlobId { get; init; }
    public string? ThumbRelativePath { get; init; }
    public string? ImageRelativePath { get; init; }
    public int? ImageWidth { get; init; }
    public int? ImageHeight { get; init; }

    /// <summary>
    /// Checked by FilePasteValidator before a Files item is pasted.
    /// </summary>
    public IReadOnlyList<FileEntry>? FileEntries { get; init; }

    /// <summary>Set for <see cref="ClipItemType.Link"/> when detection succeeds.</summary>
    public string? LinkHost { get; init; }

    public string? LinkTitle { get; init; }
}

public sealed class FileEntry
{
    public required string Path { get; init; }
    public int Ordinal { get; init; }
    public bool ExistsAtCapture { get; init; }
    public long? SizeBytes { get; init; }
    public bool IsDirectory { get; init; }

    /// <summary>
    /// SHA-256 hex of the captured file bytes (regular files only).
    /// Null for directories, links, or when capture could not read the file.
    /// Used by <c>FilePasteValidator</c> to detect "same path, different content".
    /// </summary>
    public string? ContentSha256 { get; init; }
}
