/*
 * Runs one paste of a ClipItem. It first checks the item has something to paste, then writes it
 * through the clipboard write port. Next it optionally asks the host to restore focus and finally
 * triggers the paste through the inject port. Before the write it arms SelfWrite with the item's
 * content hash, so the clipboard monitor can ignore the change the write causes. Every outcome is
 * returned as a PasteResult naming the stage and failure kind.
 */
using Copier.Core.Models;

namespace Copier.Core.Paste;

/// <summary>
/// Thin orchestration: clipboard write → focus restore (host callback) → inject (host callback).
/// UI / native actions are injected so tests stay pure.
/// </summary>
public sealed class PastePipeline
{
    private readonly IClipboardWritePort _writePort;
    private readonly IPasteInjectPort _injectPort;

    public PastePipeline(IClipboardWritePort writePort, IPasteInjectPort injectPort)
    {
        _writePort = writePort ?? throw new ArgumentNullException(nameof(writePort));
        _injectPort = injectPort ?? throw new ArgumentNullException(nameof(injectPort));
        // Each pipeline owns one SelfWriteState, which the host's clipboard hook consults on every
        // update.
        SelfWrite = new SelfWriteState();
    }

    /// <summary>Self-write guard state. On Windows, hook callbacks must keep this until monitoring resumes.</summary>
    public SelfWriteState SelfWrite { get; }

    /// <summary>True while our own clipboard write may still be reported by the monitor port.</summary>
    public bool SelfWriteGuard => SelfWrite.Armed;

    /// <summary>Clear guard after hooks are removed / console exit.</summary>
    public void ClearSelfWriteGuard() => SelfWrite.Clear();

    /// <param name="restoreFocus">Host hook: bring the intended target window to front. Null skips focus restore.</param>
    public PasteResult Execute(ClipItem item, Func<FocusRestoreResult>? restoreFocus = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (!HasPasteablePayload(item, out var payloadFailure))
            return PasteResult.Failed(PasteStage.Preparing, payloadFailure);

        // Armed before the write so the monitor's callback for this write is already covered; no
        // sequence number is known yet, so only the hash can match.
        SelfWrite.Arm(expectedSequence: null, expectedContentHash: item.ContentHash);

        if (!_writePort.TryWrite(item, out var writeError))
        {
            // A failed write produces no clipboard change to ignore, so the guard is dropped at
            // once.
            SelfWrite.Clear();
            return PasteResult.Failed(
                PasteStage.WritingClipboard,
                PasteFailureKind.ClipboardWriteFailed);
        }

        var focus = restoreFocus is null ? FocusRestoreResult.Ok() : restoreFocus();
        // For a confidently elevated target, injection is skipped entirely; the guard stays armed
        // and the content remains on the clipboard.
        if (focus.HighConfidenceElevated)
            return PasteResult.Failed(PasteStage.Inject, PasteFailureKind.ElevatedTarget);

        // Injection runs whenever the target is not elevated, even if focus restore reported
        // problems; the no-input-focus verdict is applied only after the attempt.
        var injected = _injectPort.TryInject(out var injectError);

        // This check turns even a successful inject into a failure.
        if (focus.HighConfidenceNoInputFocus)
            return PasteResult.Failed(PasteStage.Inject, PasteFailureKind.NoInputFocus);

        if (!injected)
        {
            // Passes a known focus problem through as the failure kind; any other hint becomes
            // InjectFailed.
            var kind = PasteFailureMessages.ResolveInjectFailure(focus);
            return PasteResult.Failed(PasteStage.Inject, kind);
        }

        return PasteResult.Succeeded();
    }

    internal static bool HasPasteablePayload(ClipItem item, out PasteFailureKind kind)
    {
        // Image items always count as pasteable, and Files items use the failure kind from
        // FilePasteValidator. Every other type needs non-empty PlainText.
        kind = PasteFailureKind.EmptyContent;
        switch (item.ItemType)
        {
            case ClipItemType.Image:
                kind = PasteFailureKind.None;
                return true;
            case ClipItemType.Files:
                if (!FilePasteValidator.TryValidate(item, out kind))
                    return false;
                kind = PasteFailureKind.None;
                return true;
            default:
                if (string.IsNullOrEmpty(item.PlainText))
                {
                    kind = PasteFailureKind.EmptyContent;
                    return false;
                }
                kind = PasteFailureKind.None;
                return true;
        }
    }
}
