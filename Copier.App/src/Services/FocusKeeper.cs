/*
 * Remembers the last foreground window that is not the registered island window, so a later paste
 * can hand focus back to it. Capture and TryRefreshFromCurrentForeground update the stored handle
 * from the current foreground, while InvalidateIfStale and Clear reset it. TryRestore classifies
 * the stored handle and asks FocusRestorer to bring it forward, returning a FocusRestoreResult
 * whose kind hint explains why a paste may not land. SetIslandHwnd must be called first for the
 * island to be skipped; until then every nonzero foreground is accepted.
 */
using Copier.Core.Paste;
using Copier.Interop;
using Copier.Interop.Focus;

namespace Copier.App.Services
{
    /// <summary>Tracks the last real app foreground (Island overlay must not steal paste target).</summary>
    public sealed class FocusKeeper
    {
        private nint _previousForeground = nint.Zero;
        private nint _islandHwnd = nint.Zero;

        public void SetIslandHwnd(nint hwnd) => _islandHwnd = hwnd;

        /// <summary>
        /// Both handles must be nonzero, so before SetIslandHwnd no window counts as the island.
        /// </summary>
        public bool IsIsland(nint hwnd) => hwnd != nint.Zero && _islandHwnd != nint.Zero && hwnd == _islandHwnd;

        public void Capture()
        {
            var h = NativeMethods.GetForegroundWindow();
            if (h == nint.Zero)
            {
                return;
            }

            // Skipping the island keeps the earlier target when the overlay itself is in front.
            if (IsIsland(h))
            {
                return;
            }

            _previousForeground = h;
        }

        /// <summary>
        /// Best-effort: after hotkey, pick up the real target if it changed without going through the island.
        /// </summary>
        public bool TryRefreshFromCurrentForeground()
        {
            var h = NativeMethods.GetForegroundWindow();
            if (h == nint.Zero || IsIsland(h))
            {
                return false;
            }

            if (!NativeMethods.IsWindow(h))
            {
                return false;
            }

            // A destroyed stored window is replaced by the current one and reported as a change.
            if (_previousForeground != nint.Zero && !NativeMethods.IsWindow(_previousForeground))
            {
                _previousForeground = h;
                return true;
            }

            // Returns true only when the handle actually changed; the same window still in front
            // gives false.
            if (h != _previousForeground)
            {
                _previousForeground = h;
                return true;
            }

            return false;
        }

        public void InvalidateIfStale()
        {
            if (_previousForeground == nint.Zero)
            {
                return;
            }

            if (!NativeMethods.IsWindow(_previousForeground))
            {
                _previousForeground = nint.Zero;
            }
        }

        public void Clear() => _previousForeground = nint.Zero;

        public nint PreviousForeground => _previousForeground;

        /// <summary>
        /// Checks run in order: no recorded handle, destroyed window, higher-integrity target, then
        /// the restore itself. Only the first failing check is reported.
        /// </summary>
        public FocusRestoreResult TryRestore()
        {
            var target = _previousForeground;
            if (target == nint.Zero)
            {
                return FocusRestoreResult.Failed(
                    PasteFailureKind.NoTargetWindow,
                    "No previous foreground window was recorded.");
            }

            if (!NativeMethods.IsWindow(target))
            {
                return FocusRestoreResult.Failed(
                    PasteFailureKind.NoTargetWindow,
                    "Previous target window is no longer valid.");
            }

            // A higher-integrity target is rejected before any restore attempt, with ctrlVSkipped
            // set. If the integrity query itself fails, this check is passed over.
            if (ProcessIntegrity.TryIsTargetElevatedAboveSelf(target, out var elevated) && elevated)
            {
                return FocusRestoreResult.Failed(
                    PasteFailureKind.ElevatedTarget,
                    "Target integrity level higher than Copier (UIPI).",
                    ctrlVSkipped: true,
                    targetHadNoInputFocus: false);
            }

            var highConfidenceShell = InputFocusProbe.IsHighConfidenceShellSurface(target);
            // A shell surface always counts as having no input, whatever the weaker heuristic
            // says.
            var probablyNoInput = highConfidenceShell || InputFocusProbe.LooksLikeNoInputFocus(target);

            if (!FocusRestorer.TryRestore(target, out var detail))
            {
                // Equivalent to probablyNoInput; either way a failed restore to a window without
                // input focus is reported as NoInputFocus, and only the shell case sets
                // targetHadNoInputFocus.
                if (highConfidenceShell || (probablyNoInput && !highConfidenceShell))
                {
                    return FocusRestoreResult.Failed(
                        PasteFailureKind.NoInputFocus,
                        detail,
                        ctrlVSkipped: false,
                        targetHadNoInputFocus: highConfidenceShell);
                }

                return FocusRestoreResult.Failed(
                    PasteFailureKind.FocusRestoreFailed,
                    detail);
            }

            if (highConfidenceShell)
            {
                return FocusRestoreResult.RestoredWithNoInputFocus(detail);
            }

            // Restored is true here, but the NoInputFocus hint is set with
            // HighConfidenceNoInputFocus false, unlike the shell case above.
            if (probablyNoInput)
            {
                // Weak signal: still allow send.
                return new FocusRestoreResult
                {
                    Restored = true,
                    KindHint = PasteFailureKind.NoInputFocus,
                    HighConfidenceNoInputFocus = false,
                    Detail = detail,
                };
            }

            return FocusRestoreResult.Ok();
        }

        /// <summary>
        /// This overload drops the kind hint, so a restore that carries a NoInputFocus hint still
        /// returns true.
        /// </summary>
        public bool TryRestore(out string error)
        {
            var r = TryRestore();
            error = r.Detail;
            return r.Restored;
        }
    }
}
