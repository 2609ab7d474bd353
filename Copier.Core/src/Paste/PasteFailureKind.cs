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
    FileChanged
}

public enum PasteStage
{
    Preparing,
    WritingClipboard,
    Inject
}
