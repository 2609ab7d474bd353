using Copier.Core.Capture;
using Copier.Core.Paste;
using Copier.Interop.Clipboard;

namespace Copier.App.Services;

/// <summary>
/// Clipboard changes from <see cref="ClipboardListener"/> go, in order and off the UI thread,
/// through the <see cref="CapturePipeline"/>. A change that is the app's own paste write, known by
/// the paste pipeline's self-write state, is skipped.
/// </summary>
public sealed class ClipboardMonitorService : IDisposable
{
    private readonly ICapturePipeline _capture;
    private readonly PastePipeline _paste;
    private readonly ClipboardListener _listener = new();
    private readonly object _queueLock = new();
    private Task _queue = Task.CompletedTask;

    public ClipboardMonitorService(ICapturePipeline capture, PastePipeline paste)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _paste = paste ?? throw new ArgumentNullException(nameof(paste));
        _listener.ClipboardChanged += OnClipboardChanged;
    }

    /// <summary>Raised on a worker thread after a capture was stored.</summary>
    public event Action? HistoryChanged;

    public void Start() => _listener.Start();

    /// <summary>Restarts the listener when its window was lost.</summary>
    public bool EnsureHealthy() => _listener.EnsureAlive();

    /// <summary>Mutes the next clipboard change that carries this content (the paste just written).</summary>
    public void ArmSelfWriteGuard(string contentHash) => _paste.SelfWrite.Arm(expectedSequence: null, expectedContentHash: contentHash);

    public void ClearSelfWriteGuard() => _paste.ClearSelfWriteGuard();

    private void OnClipboardChanged(ClipboardSnapshot snapshot)
    {
        lock (_queueLock)
            _queue = _queue.ContinueWith(_ => Process(snapshot), TaskScheduler.Default);
    }

    private void Process(ClipboardSnapshot snapshot)
    {
        try
        {
            var guard = _paste.SelfWrite;
            guard.PurgeIfStale();
            if (guard.Armed && guard.TrySuppress(snapshot.SequenceNumber, HashOf(snapshot)))
            {
                AppDiag.Log("clipboard change skipped: own paste write seq=" + snapshot.SequenceNumber);
                return;
            }

            var captureEvent = new CaptureEvent
            {
                PlainText = snapshot.PlainText,
                Html = snapshot.Html,
                SourceApp = snapshot.SourceApp,
                OccurredAtMs = snapshot.OccurredAtMs,
                ImagePngBytes = snapshot.ImagePngBytes,
                ImageWidth = snapshot.ImageWidth,
                ImageHeight = snapshot.ImageHeight,
                ImageSourceFormat = snapshot.ImageSourceFormat,
                ImageOversized = snapshot.ImageOversized,
                FilePaths = snapshot.FilePaths,
                SequenceNumber = snapshot.SequenceNumber,
            };
            if (_capture.TryCapture(captureEvent, out var reason))
                HistoryChanged?.Invoke();
            else
                AppDiag.Log("capture skipped: " + reason);
        }
        catch (Exception ex)
        {
            AppDiag.Log("capture EX: " + ex.Message);
        }
    }

    /// <summary>The content hash the capture pipeline would give this change.</summary>
    private static string? HashOf(ClipboardSnapshot snapshot)
    {
        if (snapshot.ImagePngBytes is { Length: > 0 } png)
            return ContentHasher.HashBytes(png);
        if (snapshot.FilePaths is { Count: > 0 } paths)
        {
            var probes = ContentHasher.ProbeFileIdentities(paths, CaptureLimits.Default.MaxFileContentHashBytes);
            return ContentHasher.HashFileIdentities(probes.Select(p => (p.Path, p.SizeBytes, p.ContentSha256)));
        }

        return snapshot.PlainText is { } text ? ContentHasher.HashText(text) : null;
    }

    public void Dispose()
    {
        _listener.ClipboardChanged -= OnClipboardChanged;
        _listener.Dispose();
    }
}
