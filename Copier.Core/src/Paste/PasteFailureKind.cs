namespace Copier.Core.Paste;

/// <summary>Why a paste did not complete; <see cref="PasteFailureMessages"/> holds the texts and codes.</summary>
public enum PasteFailureKind
{
    None,
    Unknown,
    EmptyContent,
    ClipboardWriteFailed,
    FocusRestoreFailed,
    NoTargetWindow,
    ElevatedTarget,
    NoInputFocus,
    InjectFailed,
    RdpOrRemote,
    FileMissing,
    FileChanged,

    /// <summary>The focus keeper's name: no live target window was recorded.</summary>
    FocusNotVerified = NoTargetWindow,

    /// <summary>The focus keeper's name: the target runs above Copier's integrity level.</summary>
    TargetElevationMismatch = ElevatedTarget,

    /// <summary>The focus keeper's name: the target has no control that takes input.</summary>
    NoFocusedControl = NoInputFocus
}

public enum PasteStage
{
    Preparing,
    WritingClipboard,
    Inject
}
