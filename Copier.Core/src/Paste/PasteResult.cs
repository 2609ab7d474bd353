/*
 * Immutable outcome of a paste. Success hides the island, while failure keeps it open and records
 * the stage, failure kind and user message. Instances are created only through Succeeded and the
 * Failed factories.
 */
namespace Copier.Core.Paste;

public sealed class PasteResult
{
    public bool Success { get; private init; }
    public bool KeepIslandOpen { get; private init; }
    public bool ShouldHideIsland { get; private init; }
    public string? ErrorMessage { get; private init; }
    public PasteStage? FailedAt { get; private init; }

    /// <summary>Structured failure for UX + logs.</summary>
    public PasteFailureKind FailureKind { get; private init; }

    /// <summary>Support-facing short code, e.g. PF-FOCUS.</summary>
    public string? ErrorCode =>
        FailureKind == PasteFailureKind.None ? null : PasteFailureMessages.ShortCode(FailureKind);

    public static PasteResult Succeeded() =>
        new()
        {
            Success = true,
            KeepIslandOpen = false,
            ShouldHideIsland = true,
            ErrorMessage = null,
            FailedAt = null,
            FailureKind = PasteFailureKind.None,
        };

    public static PasteResult Failed(
        PasteStage stage,
        string errorMessage,
        PasteFailureKind kind = PasteFailureKind.Unknown) =>
        new()
        {
            Success = false,
            KeepIslandOpen = true,
            ShouldHideIsland = false,
            ErrorMessage = errorMessage ?? throw new ArgumentNullException(nameof(errorMessage)),
            FailedAt = stage,
            FailureKind = kind,
        };

    /// <summary>
    /// Uses the standard message for the kind, so callers supply only the stage; the string
    /// overload instead defaults the kind to Unknown.
    /// </summary>
    public static PasteResult Failed(PasteStage stage, PasteFailureKind kind) =>
        Failed(stage, PasteFailureMessages.Get(kind), kind);
}
