namespace Copier.Interop.Clipboard;

/// <summary>
/// Each snapshot records one clipboard sequence number; its image fields are all null when no image
/// was read or the image was too large.
/// </summary>
public sealed class ClipboardSnapshot
{
    public uint SequenceNumber { get; init; }
    public string? PlainText { get; init; }
    public string? Html { get; init; }
    public IReadOnlyList<string>? FilePaths { get; init; }
    public string? SourceApp { get; init; }
    public long OccurredAtMs { get; init; }

    /// <summary>PNG file bytes when a clipboard image was read (PNG validated via signature, DIB converted to PNG).</summary>
    public byte[]? ImagePngBytes { get; init; }

    public int? ImageWidth { get; init; }
    public int? ImageHeight { get; init; }

    /// <summary>PNG / DIB when payload was read.</summary>
    public string? ImageSourceFormat { get; init; }

    /// <summary>
    /// True when an image existed but exceeded the byte or pixel limits; ImagePngBytes is then
    /// null.
    /// </summary>
    public bool ImageOversized { get; init; }
}
