using System.Runtime.InteropServices;

namespace Copier.Interop.Focus;

/// <summary>
/// Restores foreground focus to a previously captured window handle.
/// </summary>
public static class FocusRestorer
{
    /// <summary>
    /// Two retries after the first attempt, so the loop makes at most three tries with 40 ms pauses
    /// between them (at most 80 ms of sleeping).
    /// </summary>
    private const int RetryCount = 2;
    private const int RetryDelayMs = 40;
    private const int SwRestore = 9;

    /// <summary>
    /// Returns whether a minimized window should be restored before focusing it.
    /// Always returns true for iconic windows.
    /// </summary>
    public static bool ShouldUnminimizeWithRestore(bool isIconic) => isIconic;

    /// <summary>
    /// Restore focus to the target window using conservative foreground techniques only.
    /// </summary>
    public static bool TryRestore(nint hwnd, out string error)
    {
        error = null;
        if (hwnd == nint.Zero)
        {
            error = "No previous foreground window was recorded.";
            return false;
        }

        if (!NativeMethods.IsWindow(hwnd))
        {
            error = "Previous target window is no longer valid.";
            return false;
        }

        // Must run before the target==foreground early-out below.
        if (ShouldUnminimizeWithRestore(NativeMethods.IsIconic(hwnd)))
        {
            // Restoring first means a minimized window that is already foreground still comes back
            // on screen before the early return.
            NativeMethods.ShowWindow(hwnd, SwRestore);
        }

        if (NativeMethods.GetForegroundWindow() == hwnd)
            return true;

        // Best-effort: permit SetForegroundWindow from a non-foreground helper process.
        try
        {
            // The return value is the thread id and is discarded; only the process id is used
            // here.
            _ = NativeMethods.GetWindowThreadProcessId(hwnd, out var targetPid);
            if (targetPid != 0)
            {
                NativeMethods.AllowSetForegroundWindow(targetPid);
            }

            // uint.MaxValue grants the foreground right to any process, covering a target whose
            // window belongs to a different process than the one just granted.
            NativeMethods.AllowSetForegroundWindow(uint.MaxValue);
        }
        catch
        {
            // Ignore; foreground APIs remain the primary restore method.
        }

        // The inclusive bound gives RetryCount + 1 attempts.
        for (var attempt = 0; attempt <= RetryCount; attempt++)
        {
            try
            {
                // A successful TryRestoreOnce is checked again here, because focus can move after
                // the thread inputs are detached.
                if (TryRestoreOnce(hwnd) && IsForegroundAcceptable(hwnd))
                    return true;
            }
            catch (EntryPointNotFoundException ex)
            {
                // A missing entry point will fail the same way on every retry, so the loop stops
                // at once.
                error = "Focus restore P/Invoke missing: " + ex.Message;
                return false;
            }

            if (attempt < RetryCount)
                Thread.Sleep(RetryDelayMs);
        }

        error = "Could not restore focus to the previous window.";
        return false;
    }

    private static bool TryRestoreOnce(nint hwnd)
    {
        var currentForeground = NativeMethods.GetForegroundWindow();
        if (currentForeground == hwnd)
            return true;

        // Zero here means the handle could not be resolved, and the attach step below is then
        // skipped.
        var targetThreadId = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
        var currentThreadId = NativeMethods.GetCurrentThreadId();
        var foregroundThreadId = currentForeground != nint.Zero
            ? NativeMethods.GetWindowThreadProcessId(currentForeground, out _)
            : 0;

        // Attach to the current foreground thread first (best-effort), then the target.
        var attachedForeground = false;
        var attachedTarget = false;
        try
        {
            // Attaching a thread to itself is not allowed, so the calling thread's own id is
            // excluded.
            if (foregroundThreadId != 0 && foregroundThreadId != currentThreadId)
                attachedForeground = NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, true);

            if (targetThreadId != 0 && targetThreadId != currentThreadId)
                attachedTarget = NativeMethods.AttachThreadInput(currentThreadId, targetThreadId, true);

            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);

            try
            {
                // Focus calls are best-effort; the result depends only on the foreground check
                // below.
                NativeMethods.SetActiveWindow(hwnd);
                NativeMethods.SetFocus(hwnd);
            }
            catch
            {
            }

            return IsForegroundAcceptable(hwnd);
        }
        finally
        {
            // Detach only what was attached, in reverse order, so a failed attach is never undone.
            if (attachedTarget)
                NativeMethods.AttachThreadInput(currentThreadId, targetThreadId, false);
            if (attachedForeground && foregroundThreadId != 0)
                NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, false);
        }
    }

    private static bool IsForegroundAcceptable(nint target)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == nint.Zero)
            return false;
        if (foreground == target)
            return true;

        // Some windows change root after activation; treat same process as success.
        _ = NativeMethods.GetWindowThreadProcessId(target, out var targetPid);
        _ = NativeMethods.GetWindowThreadProcessId(foreground, out var foregroundPid);
        return targetPid != 0 && targetPid == foregroundPid;
    }
}
