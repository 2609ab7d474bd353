/*
 * Keeps a single primary process per logon session by means of a named mutex, and lets later
 * launches wake it through a named auto-reset event. At startup a process calls TryAcquirePrimary.
 * The primary then calls StartShowWatcher, whose background loop waits on the event and runs the
 * show callback on the UI dispatcher, rate-limited. A process that fails to become primary can
 * call TrySignalPrimaryShow instead. Dispose stops the loop, closes the event, and releases the
 * mutex only when this instance owns it.
 */
using System.Threading;
using System.Windows.Threading;

namespace Copier.App.Services;

/// <summary>
/// Single copy per user session. Second launch signals the primary to show the clipboard island
/// instead of only flashing the tray balloon (avoids "click desktop C, nothing opens" UX).
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes both kernel object names to the current logon session, so each
    /// signed-in user gets a separate primary.
    /// </summary>
    public const string MutexName = @"Local\Copier.App.SingleInstance";
    public const string ShowEventName = @"Local\Copier.App.ShowIsland";

    /// <summary>Minimum interval between handling show-signals (abuse/debounce guard).</summary>
    public static readonly TimeSpan ShowSignalMinInterval = TimeSpan.FromSeconds(2);

    private Mutex? _mutex;
    private EventWaitHandle? _showSignal;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards ReleaseMutex in Dispose, because releasing a mutex the thread does not own throws.
    /// </summary>
    private bool _ownsMutex;

    /// <summary>
    /// Opens or creates the mutex. Sets <see cref="_ownsMutex"/> when the mutex was newly created
    /// or when an existing/abandoned mutex can be acquired (primary session). Second instances
    /// get <c>false</c>.
    /// </summary>
    public bool TryAcquirePrimary()
    {
        try
        {
            // initiallyOwned is true: when created is true, this thread already holds the mutex.
            // When the mutex already existed, ownership is not granted by the constructor and has
            // to be taken with WaitOne.
            _mutex = new Mutex(initiallyOwned: true, MutexName, out bool created);
            if (created)
            {
                _ownsMutex = true;
                return true;
            }

            try
            {
                // A zero timeout means no blocking. It succeeds only if no other process currently
                // holds the mutex, for example when the previous holder has released it or exited.
                if (_mutex.WaitOne(0))
                {
                    _ownsMutex = true;
                    AppDiag.Log("single-instance: acquired existing/abandoned mutex");
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The waiting thread does acquire an abandoned mutex when this exception is
                // thrown, so ownership is recorded and this process becomes primary.
                _ownsMutex = true;
                AppDiag.Log("single-instance: recovered abandoned mutex");
                return true;
            }

            _ownsMutex = false;
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure means this process does not become primary. It returns false,
            // exactly as a second instance would.
            AppDiag.Log("single-instance acquire failed — start refused (fail closed): " + ex.Message);
            try { _mutex?.Dispose(); } catch { }
            _mutex = null;
            _ownsMutex = false;
            return false;
        }
    }

    /// <summary>Call from the second process to ask the primary to show the island.</summary>
    public static bool TrySignalPrimaryShow()
    {
        try
        {
            // Throws, and so returns false, when no primary has created the event yet, for example
            // before StartShowWatcher has run.
            using var signal = EventWaitHandle.OpenExisting(ShowEventName);
            signal.Set();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void StartShowWatcher(Dispatcher dispatcher, Action onShowRequested)
    {
        // Auto-reset: each Set releases one wait and then resets automatically, so a single signal
        // produces at most one wake-up.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var signal = _showSignal;
        var lastHandledUtc = DateTime.MinValue;

        Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The 500 ms timeout lets the loop re-check cancellation regularly, even when
                    // no signal ever arrives.
                    var wake = signal.WaitOne(millisecondsTimeout: 500);
                    if (!wake)
                        continue;

                    var now = DateTime.UtcNow;
                    // Signals arriving within 2 s of the last handled one are dropped, not queued.
                    // For example, with launches at 0 s, 1.5 s and 2.1 s, the first and third show
                    // the island and the second is skipped.
                    if (now - lastHandledUtc < ShowSignalMinInterval)
                    {
                        AppDiag.Log($"show-signal: rate-limited (min {ShowSignalMinInterval.TotalSeconds}s)");
                        continue;
                    }

                    lastHandledUtc = now;
                    // BeginInvoke queues the callback on the UI thread without blocking this loop.
                    // Exceptions thrown by the callback are logged there.
                    _ = dispatcher.BeginInvoke(() =>
                    {
                        try { onShowRequested(); }
                        catch (Exception ex) { AppDiag.Log("show-signal handler: " + ex.Message); }
                    });
                }
                catch (ObjectDisposedException)
                {
                    // Once Dispose has closed the event handle, the wait throws this exception,
                    // which ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    AppDiag.Log("show-signal: " + ex.Message);
                }
            }
        }, token);
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        try { _showSignal?.Dispose(); } catch { }
        _cts = null;
        _showSignal = null;
        // Cancellation and handle disposal come first so the watcher stops. The mutex is then
        // released only if this instance acquired it.
        if (_ownsMutex && _mutex is not null)
        {
            try { _mutex.ReleaseMutex(); } catch { }
        }

        try { _mutex?.Dispose(); } catch { }
        _mutex = null;
        _ownsMutex = false;
    }
}
