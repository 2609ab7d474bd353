namespace Copier.Core.Paste;

/// <summary>
/// User-facing strings for <see cref="PasteFailureKind"/> values.
/// </summary>
public static class PasteFailureMessages
{
    /// <summary>Short, actionable message for the notifier.</summary>
    public static string Get(PasteFailureKind kind) =>
        kind switch
        {
            PasteFailureKind.ElevatedTarget =>
                "无法自动粘贴到管理员窗口。内容已复制到剪贴板，请在该窗口按 Ctrl+V。",
            PasteFailureKind.FocusRestoreFailed =>
                "未能回到刚才的窗口。内容已在剪贴板，请点一下目标窗口后按 Ctrl+V。",
            PasteFailureKind.NoTargetWindow =>
                "没有可粘贴的目标窗口。内容已在剪贴板（若写入成功）。",
            PasteFailureKind.NoInputFocus =>
                "当前界面没有输入位置。内容已在剪贴板，请点到输入框后按 Ctrl+V。",
            PasteFailureKind.InjectFailed =>
                "自动粘贴未成功。内容已在剪贴板，请按 Ctrl+V。",
            PasteFailureKind.ClipboardWriteFailed =>
                "未能写入剪贴板。请重试；若持续失败可重启 Copier。",
            PasteFailureKind.EmptyContent =>
                "无内容可粘贴。",
            PasteFailureKind.FileMissing =>
                "文件已移动、重命名或不存在，无法粘贴。请重新复制该文件。",
            PasteFailureKind.FileChanged =>
                "路径下的文件已变更（可能不是当初复制的那个）。请重新复制后再粘贴。",
            PasteFailureKind.RdpOrRemote =>
                "远程桌面下粘贴可能异常。若内容已在剪贴板，请按 Ctrl+V。",
            PasteFailureKind.None => string.Empty,
            _ => "粘贴未完成。若已复制，请在目标处按 Ctrl+V。",
        };

    /// <summary>Stable short id for logs / support (e.g. PF-ELEV).</summary>
    public static string ShortCode(PasteFailureKind kind) =>
        kind switch
        {
            PasteFailureKind.ElevatedTarget => "PF-ELEV",
            PasteFailureKind.FocusRestoreFailed => "PF-FOCUS",
            PasteFailureKind.NoTargetWindow => "PF-NOTGT",
            PasteFailureKind.NoInputFocus => "PF-NOIN",
            PasteFailureKind.InjectFailed => "PF-INJ",
            PasteFailureKind.ClipboardWriteFailed => "PF-CLIP",
            PasteFailureKind.RdpOrRemote => "PF-RDP",
            PasteFailureKind.EmptyContent => "PF-EMPTY",
            PasteFailureKind.FileMissing => "PF-FMISS",
            PasteFailureKind.FileChanged => "PF-FCHG",
            PasteFailureKind.None => string.Empty,
            _ => "PF-UNK",
        };

    /// <summary>
    /// Map inject-stage focus hints to a failure kind (best effort).
    /// </summary>
    public static PasteFailureKind ResolveInjectFailure(FocusRestoreResult focus) =>
        focus.KindHint switch
        {
            PasteFailureKind.ElevatedTarget
                or PasteFailureKind.NoInputFocus
                or PasteFailureKind.FocusRestoreFailed
                or PasteFailureKind.NoTargetWindow
                or PasteFailureKind.RdpOrRemote =>
                focus.KindHint,
            _ => PasteFailureKind.InjectFailed,
        };
}
