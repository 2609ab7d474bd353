/*
 * Holds the size limits that CapturePipeline reads for each capture; the pipeline uses Default
 * when no instance is passed in.
 */
namespace Copier.Core.Capture;

/// <summary>
/// 捕获边界；文本、HTML 与文件列表超限时截断，图片超限时拒收。
/// </summary>
public sealed class CaptureLimits
{
    public int MaxImageBytes { get; init; } = 25 * 1024 * 1024;
    /// <summary>
    /// Checked per side in pixels; the pipeline also rejects any image whose area exceeds
    /// 8192×8192, a fixed cap that is not set here.
    /// </summary>
    public int MaxImageEdge { get; init; } = 16384;
    public int MaxHtmlBytes { get; init; } = 2 * 1024 * 1024;
    /// <summary>
    /// Counted in UTF-16 chars, not bytes, and applied to the plain text of every item type.
    /// </summary>
    public int MaxPlainChars { get; init; } = 500000;
    public int MaxFilePaths { get; init; } = 500;
    public int PreviewMaxChars { get; init; } = 200;
    public int ThumbMaxEdge { get; init; } = 128;

    /// <summary>
    /// 文件内容指纹（SHA256）单文件大小上限，默认 8 MB。超过该上限的单个文件不读取内容，
    /// 仅以路径与大小参与指纹（见 <see cref="ContentHasher.HashFileIdentities"/>）；
    /// 路径集合仍用于命中判定与展示。
    /// </summary>
    public long MaxFileContentHashBytes { get; init; } = 8L * 1024 * 1024;

    public static CaptureLimits Default { get; } = new();
}
