namespace Copier.Core.Paste;

/// <summary>What the host's focus restore found, read by <see cref="PastePipeline"/> before it injects.</summary>
public sealed class FocusRestoreResult
{
    public bool Restored { get; init; }

    /// <summary>The failure to report if the inject does not succeed.</summary>
    public PasteFailureKind KindHint { get; init; }

    /// <summary>The target is elevated: Ctrl+V would be blocked, so it is not sent.</summary>
    public bool HighConfidenceElevated { get; init; }

    /// <summary>The target surely has nowhere to paste.</summary>
    public bool HighConfidenceNoInputFocus { get; init; }

    public string? Detail { get; init; }

    public static FocusRestoreResult Ok() => new() { Restored = true, KindHint = PasteFailureKind.None };

    public static FocusRestoreResult Failed(
        PasteFailureKind kind,
        string? detail,
        bool ctrlVSkipped = false,
        bool targetHadNoInputFocus = false) =>
        new()
        {
            Restored = false,
            KindHint = kind,
            HighConfidenceElevated = ctrlVSkipped && kind == PasteFailureKind.ElevatedTarget,
            HighConfidenceNoInputFocus = targetHadNoInputFocus,
            Detail = detail,
        };

    public static FocusRestoreResult RestoredWithNoInputFocus(string? detail) =>
        new()
        {
            Restored = true,
            KindHint = PasteFailureKind.NoInputFocus,
            HighConfidenceNoInputFocus = true,
            Detail = detail,
        };
}
