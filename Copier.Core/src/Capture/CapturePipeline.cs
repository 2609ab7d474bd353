/*
 * Turns one CaptureEvent into a stored ClipItem. TryCapture first applies policy (pause, excluded
 * source), then emptiness and image size checks, then picks one item type in the order image,
 * files, HTML, color, text. It builds the hash, preview and plain text for that type. Images can
 * also be written to BlobStore with a thumbnail. Link detection then runs on the plain text of any
 * type. Each rejection returns false with a short reason; otherwise the repository's TryUpsert
 * decides the result and the reason.
 */
using Copier.Core.Models;
using Copier.Core.Policy;
using Copier.Core.Storage;

namespace Copier.Core.Capture;

public interface ICapturePipeline
{
    bool TryCapture(CaptureEvent captureEvent, out string? dropOrRejectReason);
}

/// <summary>规范化 → 去噪 → 哈希 →（可选）blob 落盘 → 仓储 Upsert。</summary>
public sealed class CapturePipeline : ICapturePipeline
{
    private readonly IPolicyGate _policy;
    private readonly IHistoryRepository _repo;
    /// <summary>
    /// Optional; without it, image items keep hash, dimensions and preview but get no blob ids or
    /// relative paths.
    /// </summary>
    private readonly BlobStore? _blobs;
    private readonly CaptureLimits _limits;
    /// <summary>
    /// Never null after construction, because the constructor falls back to NullThumbnailGenerator.
    /// </summary>
    private readonly IThumbnailGenerator _thumbs;

    public CapturePipeline(
        IPolicyGate policy,
        IHistoryRepository repo,
        BlobStore? blobs = null,
        CaptureLimits? limits = null,
        IThumbnailGenerator? thumbnailGenerator = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _blobs = blobs;
        _limits = limits ?? CaptureLimits.Default;
        _thumbs = thumbnailGenerator ?? NullThumbnailGenerator.Instance;
    }

    public bool TryCapture(CaptureEvent captureEvent, out string? dropOrRejectReason)
    {
        ArgumentNullException.ThrowIfNull(captureEvent);
        // Stays null unless a rejection below sets it or TryUpsert writes its own reason.
        dropOrRejectReason = null;

        // Policy checks run before any content is inspected, so a paused gate drops even empty
        // events as "paused".
        if (_policy.IsPaused)
        {
            dropOrRejectReason = "paused";
            return false;
        }

        if (_policy.IsSourceExcluded(captureEvent.SourceApp))
        {
            dropOrRejectReason = "source excluded";
            return false;
        }

        var hasImage = captureEvent.ImagePngBytes is { Length: > 0 };
        var hasFiles = captureEvent.FilePaths is { Count: > 0 };
        var html = captureEvent.Html;
        var plain = captureEvent.PlainText;

        // The platform flagged an oversized image and nothing else survived; this runs before the
        // empty check so the reason reads "oversized image" instead of "empty content".
        if (captureEvent.ImageOversized && !hasImage && string.IsNullOrWhiteSpace(plain) && string.IsNullOrWhiteSpace(html) && !hasFiles)
        {
            dropOrRejectReason = "oversized image";
            return false;
        }

        // Whitespace-only text and HTML count as missing, so a blank clipboard write is rejected.
        if (!hasImage && !hasFiles && string.IsNullOrWhiteSpace(html) && string.IsNullOrWhiteSpace(plain))
        {
            dropOrRejectReason = "empty content";
            return false;
        }

        // Compares the raw PNG length with MaxImageBytes (25 MiB by default).
        if (hasImage && captureEvent.ImagePngBytes!.Length > _limits.MaxImageBytes)
        {
            dropOrRejectReason = "oversized image";
            return false;
        }

        if (hasImage)
        {
            var w = captureEvent.ImageWidth;
            var h = captureEvent.ImageHeight;
            // Event dimensions win when both are set; otherwise the PNG header is tried, and if
            // neither gives a size the edge and area checks below are skipped.
            if (w is null || h is null)
            {
                if (ImagePng.TryGetDimensions(captureEvent.ImagePngBytes, out var iw, out var ih))
                {
                    w = iw;
                    h = ih;
                }
            }

            // Example: a 10000×8000 image passes the 16384 edge limit, but 80,000,000 pixels
            // exceed 67,108,864, so it is rejected.
            if ((w is > 0 && w.Value > _limits.MaxImageEdge) ||
                (h is > 0 && h.Value > _limits.MaxImageEdge) ||
                (w > 0 && h > 0 && (long)w.Value * h.Value > 8192L * 8192L))
            {
                dropOrRejectReason = "oversized image";
                return false;
            }
        }

        // 端侧分类：先 image > files > html（外部 HTML 优先于纯文本回退）
        // > color（整体匹配单色）> text。
        ColorMeta? meta;
        // Files outrank HTML, so a file copy that also carries text is stored as Files, and plain
        // text that passes LooksLikeHtmlMarkup becomes HTML even with no HTML flavor.
        ClipItemType type;
        if (hasImage)
            type = ClipItemType.Image;
        else if (hasFiles)
            type = ClipItemType.Files;
        else if (!string.IsNullOrWhiteSpace(html) || LooksLikeHtmlMarkup(plain))
            type = ClipItemType.Html;
        else if (ColorClassifier.TryClassify(plain, out meta))
            type = ClipItemType.Color;
        else
            type = ClipItemType.Text;

        // Collects truncation and kind markers from whichever branch runs, plus IsLink after the
        // switch.
        var flags = CaptureFlags.None;
        // The event time becomes the created, updated and last-used times of the item.
        var now = captureEvent.OccurredAtMs;
        string? plainText = null;
        string? contentPreview;
        string? resolvedHtml = null;
        string? imageBlobId = null;
        string? thumbBlobId = null;
        string? thumbRel = null;
        string? imageRel = null;
        int? imageW = captureEvent.ImageWidth;
        int? imageH = captureEvent.ImageHeight;
        List<FileEntry>? fileEntries = null;
        string? linkHost = null;
        string? linkTitle = null;
        // Every branch that does not return assigns this, which is what the hash! in the
        // initializer relies on.
        string? hash;

        switch (type)
        {
            case ClipItemType.Image:
            {
                var png = captureEvent.ImagePngBytes!;
                // Resolved again here because the validation step only filled its own local
                // copies.
                if (imageW is null || imageH is null)
                {
                    if (ImagePng.TryGetDimensions(png, out var pw, out var ph))
                    {
                        imageW = pw;
                        imageH = ph;
                    }
                }

                // Identity is the PNG bytes alone; any plain text that came with the image is kept
                // but not hashed.
                hash = ContentHasher.HashBytes(png);
                // Example: 800 by 600 gives "🖼 800×600"; an unknown or zero size falls back to
                // "图片".
                var label = imageW is > 0 && imageH is > 0 ? $"🖼 {imageW}×{imageH}" : "图片";
                contentPreview = label;
                if (_blobs is not null)
                {
                    var imageBlob = _blobs.Put(png, "image", ".png");
                    imageBlobId = imageBlob.Id;
                    imageRel = imageBlob.RelativePath;
                    // Thumbnails are only made when blob storage exists; a null or empty result
                    // leaves both thumb fields null.
                    var thumbBytes = _thumbs.CreateThumb(png, _limits.ThumbMaxEdge);
                    if (thumbBytes is { Length: > 0 })
                    {
                        var thumbBlob = _blobs.Put(thumbBytes, "thumb", ".png");
                        thumbBlobId = thumbBlob.Id;
                        thumbRel = thumbBlob.RelativePath;
                    }
                }

                if (!string.IsNullOrWhiteSpace(plain))
                {
                    plainText = ApplyPlainLimit(plain, ref flags);
                }

                break;
            }
            case ClipItemType.Files:
            {
                // Trimmed non-blank paths are counted against MaxFilePaths; the list is rewritten
                // only when over the limit, so otherwise the event's paths pass on unchanged.
                var nonBlankCount = captureEvent.FilePaths!
                    .Select(p => (p ?? "").Trim())
                    .Where(p => p.Length > 0)
                    .Count();
                var rawPaths = captureEvent.FilePaths!;
                if (nonBlankCount > _limits.MaxFilePaths)
                {
                    // Example: 600 non-blank paths with the default 500 keep the first 500 in
                    // order and set TruncatedFiles.
                    rawPaths = rawPaths
                        .Select(p => (p ?? "").Trim())
                        .Where(p => p.Length > 0)
                        .Take(_limits.MaxFilePaths)
                        .ToList();
                    flags |= CaptureFlags.TruncatedFiles;
                }

                // If probing yields no entries, the capture is rejected as empty content.
                var probes = ContentHasher.ProbeFileIdentities(rawPaths, _limits.MaxFileContentHashBytes);
                if (probes.Count == 0)
                {
                    dropOrRejectReason = "empty content";
                    return false;
                }

                fileEntries = new List<FileEntry>(probes.Count);
                // Ordinal records each entry's position in probe order.
                for (var i = 0; i < probes.Count; i++)
                {
                    var probe = probes[i];
                    fileEntries.Add(new FileEntry
                    {
                        Path = probe.Path,
                        Ordinal = i,
                        ExistsAtCapture = probe.Exists,
                        SizeBytes = probe.SizeBytes,
                        IsDirectory = probe.IsDirectory,
                        ContentSha256 = probe.ContentSha256
                    });
                }

                // Each entry contributes its path, size and content hash; MaxFileContentHashBytes
                // decides which files had their content hashed during probing.
                hash = ContentHasher.HashFileIdentities(
                    fileEntries.Select(fe => (fe.Path, fe.SizeBytes, fe.ContentSha256)));
                var primaryPath = fileEntries[0].Path;
                // Example: a folder path ending in a separator, such as "C:\Docs\", yields "Docs";
                // a path that trims to nothing falls back to the full path.
                var trimmed = primaryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var name = Path.GetFileName(trimmed);
                if (string.IsNullOrEmpty(name))
                    name = primaryPath;
                // Example: three entries whose first file is a.txt give "a.txt 等 3 项", followed by
                // the truncation suffix when paths were cut.
                var filePreview = fileEntries.Count == 1 ? name : $"{name} 等 {fileEntries.Count} 项";
                if (flags.HasFlag(CaptureFlags.TruncatedFiles))
                    filePreview += "（已截断）";
                filePreview = PreviewText.Truncate(filePreview, _limits.PreviewMaxChars);
                contentPreview = filePreview;
                // The newline-joined paths become plain text, so link detection below also runs on
                // file lists.
                plainText = string.Join(Environment.NewLine, fileEntries.Select(fe => fe.Path));
                break;
            }
            case ClipItemType.Html:
            {
                var rawHtml = html;
                // Used when only markup-like plain text exists; that text then serves as both the
                // HTML and the plain text.
                if (string.IsNullOrWhiteSpace(rawHtml) && LooksLikeHtmlMarkup(plain))
                    rawHtml = plain;
                // Oversized HTML is cut to at most half the byte limit, measured in chars, and
                // further to the chars whose UTF-8 fits the byte limit. With 2 MiB, ASCII keeps
                // the first 1,048,576 chars.
                if (rawHtml is { } h && System.Text.Encoding.UTF8.GetByteCount(h) > _limits.MaxHtmlBytes)
                {
                    var max = Math.Max(1, _limits.MaxHtmlBytes / 2);
                    // With isFinalBlock false, a trailing high surrogate is not counted in fits,
                    // so the cut never splits a surrogate pair.
                    System.Text.Unicode.Utf8.FromUtf16(h.AsSpan(0, Math.Min(h.Length, max)),
                        new byte[_limits.MaxHtmlBytes], out var fits, out _, isFinalBlock: false);
                    rawHtml = h[..fits];
                    flags |= CaptureFlags.TruncatedHtml;
                }

                // The hash is taken over plain text, not markup, so the same text carried in
                // different HTML gets the same ContentHash.
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    plainText = ApplyPlainLimit(plain, ref flags);
                    hash = ContentHasher.HashText(plainText);
                }
                else
                {
                    // If stripping tags leaves only whitespace, the raw HTML itself is used as the
                    // plain text.
                    var stripped = PreviewText.StripTags(rawHtml);
                    plainText = ApplyPlainLimit(string.IsNullOrWhiteSpace(stripped) ? rawHtml ?? "" : stripped, ref flags);
                    hash = ContentHasher.HashText(plainText);
                }

                contentPreview = PreviewText.Truncate(plainText, _limits.PreviewMaxChars);
                resolvedHtml = rawHtml;
                break;
            }
            case ClipItemType.Color:
            {
                // Surrounding whitespace is removed before storing and hashing, unlike the Text
                // branch.
                plainText = ApplyPlainLimit((plain ?? "").Trim(), ref flags);
                if (string.IsNullOrWhiteSpace(plainText))
                {
                    dropOrRejectReason = "empty content";
                    return false;
                }

                hash = ContentHasher.HashText(plainText);
                contentPreview = PreviewText.Truncate(plainText, _limits.PreviewMaxChars);
                flags |= CaptureFlags.IsColor;
                break;
            }
            default:
            {
                // Kept untrimmed; only the MaxPlainChars cut applies.
                plainText = ApplyPlainLimit(plain ?? "", ref flags);
                if (string.IsNullOrWhiteSpace(plainText))
                {
                    dropOrRejectReason = "empty content";
                    return false;
                }

                hash = ContentHasher.HashText(plainText);

                // Color is checked again on the cut text, and a match switches the type to Color
                // after the hash has been taken.
                if (ColorClassifier.TryClassify(plainText, out meta))
                {
                    type = ClipItemType.Color;
                    flags |= CaptureFlags.IsColor;
                }

                contentPreview = PreviewText.Truncate(plainText, _limits.PreviewMaxChars);
                break;
            }
        }

        // Runs for every type that has plain text, including files and image text, but the preview
        // is replaced only for Text and Html, so color, file and image previews stay.
        if (!string.IsNullOrWhiteSpace(plainText) && LinkClassifier.TryClassify(plainText, out var linkMeta))
        {
            flags |= CaptureFlags.IsLink;
            linkHost = linkMeta.Host;
            linkTitle = linkMeta.Title;
            if (type is ClipItemType.Text or ClipItemType.Html)
                contentPreview = PreviewText.Truncate(linkMeta.Preview, _limits.PreviewMaxChars);
        }

        // Uuid is a fresh GUID in "N" format: 32 hex digits without hyphens.
        var item = new ClipItem
        {
            Uuid = Guid.NewGuid().ToString("N"),
            CreatedAtMs = now,
            UpdatedAtMs = now,
            LastUsedAtMs = now,
            ItemType = type,
            ContentHash = hash!,
            SourceApp = captureEvent.SourceApp,
            PreviewText = contentPreview,
            PlainText = plainText,
            Html = resolvedHtml,
            CaptureFlags = flags,
            ImageBlobId = imageBlobId,
            ThumbBlobId = thumbBlobId,
            ThumbRelativePath = thumbRel,
            ImageRelativePath = imageRel,
            ImageWidth = imageW,
            ImageHeight = imageH,
            FileEntries = fileEntries,
            LinkHost = linkHost,
            LinkTitle = linkTitle
        };

        // From here the repository decides success and supplies the reason.
        return _repo.TryUpsert(item, out dropOrRejectReason);
    }

    /// <summary>
    /// Example: 500,001 chars with the default limit keep the first 500,000 and set TruncatedText.
    /// </summary>
    private string ApplyPlainLimit(string plain, ref CaptureFlags flags)
    {
        if (plain.Length <= _limits.MaxPlainChars)
            return plain;
        flags |= CaptureFlags.TruncatedText;
        return plain[.._limits.MaxPlainChars];
    }

    /// <summary>
    /// 端侧启发式判断剪贴板文本是否为外部 HTML 标记。
    /// 用于剪贴板只有纯文本而无 CF_HTML 时，将其作为 HTML 处理。
    /// </summary>
    public static bool LooksLikeHtmlMarkup(string? plain)
    {
        // Needs at least three chars after leading whitespace, starting with '<'. "<p" only counts
        // when followed by '>', a space or a newline, so "<pre" must pass the fallback instead.
        // The fallback needs both "</" and '>': "<x>a</x>" returns true, "<3 you" returns false.
        if (string.IsNullOrWhiteSpace(plain))
            return false;
        var trimmed = plain.TrimStart();
        if (trimmed.Length < 3 || trimmed[0] != '<')
            return false;
        // 常见 HTML 开始标签（或注释）
        if (trimmed.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<body", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<div", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<span", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<p", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 2 && (trimmed[2] is '>' or ' ' or '\n' or '\r')) return true;
        if (trimmed.StartsWith("<table", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<ul", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<ol", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<li", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<a ", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<a>", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("<!--", StringComparison.Ordinal)) return true;
        // 粗检：包含闭合标签或完整 <x ...> 结构
        return trimmed.Contains("</", StringComparison.Ordinal) && trimmed.Contains('>');
    }
}
