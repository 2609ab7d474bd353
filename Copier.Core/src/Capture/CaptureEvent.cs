/*
 * Carries one clipboard capture from the platform listener into CapturePipeline: text, HTML, PNG
 * bytes, file paths, source app, sequence number and event time. Image width and height may be
 * left null, and the pipeline then tries to read them from the PNG bytes.
 */
namespace Copier.Core.Capture;

/// <summary>
/// 由平台剪贴板监听层投递；核心不直接依赖操作系统类型（mac/win 共用入口）。
/// </summary>
public sealed class CaptureEvent
{
    public string? PlainText { get; init; }
    public string? Html { get; init; }
    public string? SourceApp { get; init; }
    public long OccurredAtMs { get; init; }

    /// <summary>PNG 原图字节（仅 PNG）。</summary>
    public byte[]? ImagePngBytes { get; init; }

    public int? ImageWidth { get; init; }
    public int? ImageHeight { get; init; }

    public string? ImageSourceFormat { get; init; }

    /// <summary>原图是否已超出上限、仅保留文本预览或完全丢弃。</summary>
    public bool ImageOversized { get; init; }

    /// <summary>复制的文件/文件夹路径列表；非空即走 Files 分类。</summary>
    public IReadOnlyList<string>? FilePaths { get; init; }

    /// <summary>
    /// 系统剪贴板一次写入的 SequenceNumber（由平台监听层填充）。
    /// </summary>
    public uint? SequenceNumber { get; init; }
}
