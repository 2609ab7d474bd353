/*
 * Creates the clipboard island window, shows and hides it with the motion service's animations,
 * and runs the pastes it requests. A global hotkey is marshalled onto the UI thread, checks the
 * clipboard monitor and focus state, makes sure a live window exists, then calls Show or Hide
 * depending on whether the island looks open. Show reads the position mode from settings into the
 * view model and placement service, records the foreground window as the paste target, places the
 * window and plays the open animation. Hide plays the close animation and then uses
 * _showGeneration to stand down if a Show happened meanwhile. A paste sets _isPasting, which
 * blocks hides and focus capture until it ends, restores focus to the target through the pipeline,
 * and then either refreshes the list or reopens the island with an error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Copier.App.ViewModels;
using Copier.App.Windows;
using Copier.Core.Models;
using Copier.Core.Paste;
using Copier.Core.Storage;
using Copier.Interop;

namespace Copier.App.Services;

/// <summary>Owns island window lifecycle, placement, position mode (MVVM: UI state here, data in ViewModel).</summary>
public sealed class IslandShellController : IDisposable
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Read on every use, so a settings change takes effect on the next show, hide or paste without
    /// rebuilding this controller.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly IslandViewModel _viewModel;
    private readonly WindowPlacementService _placement;
    private readonly FocusKeeper _focusKeeper;
    private readonly PastePipeline _pastePipeline;
    private readonly IHistoryRepository _repo;
    private readonly BlobStore _blobs;
    /// <summary>
    /// A factory rather than an instance, and it may return null; every call site checks for null
    /// before using the monitor.
    /// </summary>
    private readonly Func<ClipboardMonitorService?> _monitor;
    private readonly Action<string, string>? _balloon;
    /// <summary>
    /// Shared by show, hide and paste; each of them cancels or replaces whatever animation is
    /// running.
    /// </summary>
    private readonly IslandMotionService _motion = new();

    private IslandWindow? _island;
    /// <summary>
    /// True only inside OnRequestPaste. While it is set, HideCoreAsync does nothing and ShowAsync
    /// leaves the recorded focus target alone.
    /// </summary>
    private bool _isPasting;
    /// <summary>Counts Show calls, so a hide whose close animation a reopen interrupted stands down.</summary>
    private int _showGeneration;

    public IslandShellController(
        System.Windows.Threading.Dispatcher dispatcher,
        Func<AppSettings> settings,
        IslandViewModel viewModel,
        WindowPlacementService placement,
        FocusKeeper focusKeeper,
        PastePipeline pastePipeline,
        IHistoryRepository repo,
        BlobStore blobs,
        Func<ClipboardMonitorService?> monitor,
        Action<string, string>? balloon = null)
    {
        _dispatcher = dispatcher;
        _settings = settings;
        _viewModel = viewModel;
        _placement = placement;
        _focusKeeper = focusKeeper;
        _pastePipeline = pastePipeline;
        _repo = repo;
        _blobs = blobs;
        _monitor = monitor;
        _balloon = balloon;
        // Builds the first window here, so Window is non-null as soon as construction finishes.
        RecreateWindow();
    }

    public IslandWindow? Window => _island;

    public void RecreateWindow()
    {
        // The running animation is cancelled before the old window is closed, so it stops driving
        // a window that is being replaced.
        _motion.Cancel();
        // Errors from closing the old window are swallowed, so a broken window never blocks the
        // creation of its replacement.
        try { _island?.ForceClose(); } catch { /* ignore */ }
        _island = new IslandWindow(_viewModel, _blobs, _settings);
        // A window handle exists only once the source is initialized, so the focus keeper learns
        // the island's handle here; SyncIslandHwnd covers windows that already have one.
        _island.SourceInitialized += (_, _) =>
        {
            try
            {
                var helper = new WindowInteropHelper(_island);
                if (helper.Handle != IntPtr.Zero)
                    _focusKeeper.SetIslandHwnd(helper.Handle);
            }
            catch { /* ignore */ }
        };
        _island.RequestHide += Hide;
        _island.RequestPaste += OnRequestPaste;
    }

    public void EnsureAlive()
    {
        // Covers the window having been nulled by Dispose as well as one that has been closed for
        // good.
        if (_island is null || _island.IsPermanentlyClosed)
        {
            AppDiag.Log("IslandShell: recreating window");
            RecreateWindow();
        }
    }

    public void ToggleFromHotkey()
    {
        // The hotkey may fire off the UI thread; queuing at Input priority runs the toggle on the
        // dispatcher.
        _dispatcher.BeginInvoke(() =>
        {
            AppDiag.Log("hotkey pressed (global summon)");
            try
            {
                EnsureSubsystemHealth();
                EnsureAlive();
                if (_island is null) return;
                // A press during any animation, opening or closing, goes to Show. Show bumps
                // _showGeneration, so a close already in progress will not hide the reopened
                // window.
                if (IsEffectivelyOpen(_island) && !_motion.IsBusy) Hide();
                else Show();
            }
            catch (Exception ex) { AppDiag.Log("hotkey EX: " + ex); }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Every failure here is only logged, so a misbehaving subsystem never stops the island from
    /// opening.
    /// </summary>
    private void EnsureSubsystemHealth()
    {
        try
        {
            var m = _monitor();
            if (m is not null && !m.EnsureHealthy())
                AppDiag.Log("clipboard monitor unhealthy after EnsureHealthy");

            _pastePipeline.SelfWrite.PurgeIfStale();
            _focusKeeper.InvalidateIfStale();
        }
        catch (Exception ex) { AppDiag.Log("EnsureSubsystemHealth: " + ex.Message); }
    }

    /// <summary>
    /// A visible window can still be in its closed pose. It counts as open unless it is moved up by
    /// more than 40 (Y = -50 means closed), or it is both faded below 0.35 and shrunk below 0.98
    /// (opacity 0.2 with ScaleX 0.9 means closed, while opacity 0.2 with ScaleX 1.0 means open).
    /// The scale is expected at child 0 and the translate at child 1.
    /// </summary>
    private static bool IsEffectivelyOpen(IslandWindow island)
    {
        if (!island.IsVisible || island.IsPermanentlyClosed)
            return false;
        if (island.RenderTransform is TransformGroup g && g.Children.Count > 1 && g.Children[1] is TranslateTransform tt && tt.Y < -40)
            return false;
        if (island.Opacity < 0.35 && island.RenderTransform is TransformGroup g2 && g2.Children.Count > 0 && g2.Children[0] is ScaleTransform s && s.ScaleX < 0.98)
            return false;
        return true;
    }

    /// <summary>
    /// Lays out and places a hidden window in its closed pose ahead of time, so a later Show finds
    /// a nonzero ActualWidth and ActualHeight and skips the extra render pass.
    /// </summary>
    public void PrewarmLayout()
    {
        try
        {
            EnsureAlive();
            if (_island is null || _island.IsVisible) return;
            var mode = ApplyLayoutChrome();
            _placement.Place(_island);
            _motion.JumpClosed(_island, mode == IslandPositionMode.TopCenter
                ? IslandMotionStyle.TopMorph
                : IslandMotionStyle.Follow);
            _island.UpdateLayout();
            AppDiag.Log("PrewarmLayout ok");
        }
        catch (Exception ex) { AppDiag.Log("PrewarmLayout: " + ex.Message); }
    }

    /// <summary>
    /// Fire-and-forget: ShowAsync catches its own exceptions, so nothing is lost by discarding the
    /// task.
    /// </summary>
    public void Show() => _ = ShowAsync();

    private async Task ShowAsync()
    {
        // Incremented before anything else, so any HideCoreAsync whose close animation is still
        // awaiting will see a newer generation and leave the window open.
        _showGeneration++;
        try
        {
            EnsureSubsystemHealth();
            EnsureAlive();
            if (_island is null) return;

            // While a paste is running, the foreground target recorded before it started is kept
            // rather than overwritten.
            if (!_isPasting)
                _focusKeeper.Capture();

            SyncIslandHwnd();
            _pastePipeline.SelfWrite.PurgeIfStale();
            _viewModel.OnIslandOpening();
            var mode = ApplyLayoutChrome();
            _placement.Place(_island);
            AppDiag.Log("ShowIsland");

            // Paired with ReleaseDismiss in the finally block, so the hold covers the whole open
            // sequence even if it throws.
            _island.HoldDismiss();
            // Showing with ShowActivated off keeps the window from taking activation before it is
            // positioned and animated. The saved value is restored afterwards and again in
            // finally.
            var prevShowActivated = _island.ShowActivated;
            try
            {
                if (mode == IslandPositionMode.TopCenter)
                {
                    _island.ShowActivated = false;
                    _placement.Place(_island);
                    _motion.JumpClosed(_island, IslandMotionStyle.TopMorph);
                    _island.Topmost = true;
                    _island.Show();
                    _island.UpdateLayout();
                    // Recomputed after UpdateLayout because the closed offset depends on the
                    // window's real size, which is only known once it is shown.
                    _motion.RefreshClosedOffset(_island);
                    // Each await runs an empty operation at Render priority, which lets pending
                    // layout and rendering finish before the animation starts.
                    await _dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await _dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    _island.BeginInteractiveSession();
                    await _motion.PlayOpenAsync(_island, IslandMotionStyle.TopMorph);
                    // After the animation the window is snapped to its exact open pose, and only
                    // then is it activated and the search box focused.
                    _motion.JumpOpen(_island);
                    _island.ShowActivated = prevShowActivated;
                    _island.Activate();
                    _island.FocusSearch();
                }
                else
                {
                    // A window that was shown or prewarmed before already has a size. A cold
                    // window waits one more render pass before its slide starts.
                    var warm = _island.ActualHeight > 1 && _island.ActualWidth > 1;
                    _island.ShowActivated = false;
                    _placement.Place(_island);
                    _motion.JumpClosed(_island, IslandMotionStyle.Follow);
                    _island.Topmost = true;
                    _island.Show();
                    _island.UpdateLayout();
                    await _dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    if (!warm)
                        await _dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    _island.BeginInteractiveSession();
                    // The slide starts without being awaited, so activation and focus happen while
                    // it plays; it is awaited at the end.
                    var slideTask = _motion.PlayOpenAsync(_island, IslandMotionStyle.Follow);
                    _island.ShowActivated = prevShowActivated;
                    RaiseIsland(_island);
                    _island.FocusSearch();
                    await slideTask;
                }

                AppDiag.Log($"ShowIsland ok L={_island.Left:F0} T={_island.Top:F0} topMorph={_viewModel.IsTopMorphLayout}");
            }
            finally
            {
                if (_island is not null)
                    _island.ShowActivated = prevShowActivated;
                _island?.ReleaseDismiss();
            }
        }
        catch (Exception ex)
        {
            // Recovery builds a fresh window and shows it directly in its open pose without
            // animation. If that also fails, a message box reports the original error.
            AppDiag.Log("ShowIsland EX: " + ex);
            try
            {
                RecreateWindow();
                // Rethrows the outer exception into the catch below, which ends in the message
                // box.
                if (_island is null) throw;
                _viewModel.OnIslandOpening();
                ApplyLayoutChrome();
                _placement.Place(_island);
                _island.Show();
                _motion.JumpOpen(_island);
                RaiseIsland(_island);
                _island.FocusSearch();
                AppDiag.Log("ShowIsland recovery ok");
            }
            catch (Exception ex2)
            {
                AppDiag.Log("ShowIsland recovery failed: " + ex2.Message);
                System.Windows.MessageBox.Show("打开剪贴岛失败：\n" + ex.Message, "Copier");
            }
        }
    }

    /// <summary>设置 + VM 一致的布局入口；须在 <see cref="WindowPlacementService.Place"/> 前调用。</summary>
    private IslandPositionMode ApplyLayoutChrome()
    {
        // The same mode drives the view model's layout flag, the placement mode and the width
        // limits, so all three agree before Place runs.
        var mode = _settings().GetIslandPositionMode();
        _viewModel.IsTopMorphLayout = mode == IslandPositionMode.TopCenter;
        _placement.Mode = mode;
        // If reading the width percent fails, the placement service keeps its previous value.
        try { _placement.TopMorphWidthPercent = _settings().GetTopMorphWidthPercent(); } catch { /* ignore */ }
        if (_island is null)
            return mode;

        if (mode == IslandPositionMode.TopCenter)
            WindowPlacementService.ApplyWidthConstraints(_island, 720, 2800);
        else
            WindowPlacementService.ApplyWidthConstraints(_island, 360, 420, 380);
        return mode;
    }

    public void Hide() => _ = HideCoreAsync(animate: true);

    private void HideImmediate()
    {
        _motion.Cancel();
        try { _island?.Hide(); } catch { /* ignore */ }
        _viewModel.OnIslandClosed();
    }

    /// <summary>Instantly hides the island without animation and without notifying the view model.</summary>
    private void HideForInject()
    {
        _motion.Cancel();
        try { _island?.Hide(); } catch { /* ignore */ }
    }

    private async Task HideCoreAsync(bool animate)
    {
        // Requests to hide are ignored during a paste; the paste flow hides the island itself
        // through HideForInject when needed.
        if (_isPasting || _island is null) return;
        // The generation is captured before the close animation, so a Show that runs while the
        // animation is awaited can be detected.
        var showGeneration = _showGeneration;
        _island.HoldDismiss();
        try
        {
            // A window that is already hidden skips the animation but still goes through
            // HideImmediate, so the view model is always told the island closed.
            if (animate && _island.IsVisible)
            {
                // The close style is taken from the current settings, not from the mode that was
                // in effect when the island opened.
                var style = _settings().GetIslandPositionMode() == IslandPositionMode.TopCenter
                    ? IslandMotionStyle.TopMorph
                    : IslandMotionStyle.Follow;
                try { await _motion.PlayCloseAsync(_island, style); }
                catch (OperationCanceledException) { /* 注入时打断，直接关 */ }
                // A Show during the close animation has reopened the window; it stays open.
                if (showGeneration != _showGeneration) return;
            }
            HideImmediate();
        }
        finally
        {
            _island?.ReleaseDismiss();
        }
    }

    /// <summary>
    /// Only hides a visible island; the next Show reads the mode from settings through
    /// ApplyLayoutChrome.
    /// </summary>
    public void ApplyPositionMode(IslandPositionMode mode)
    {
        if (_island is { IsVisible: true }) Hide();
    }

    /// <summary>
    /// Passes the handle of a window whose source already exists; an IntPtr.Zero handle is skipped.
    /// </summary>
    private void SyncIslandHwnd()
    {
        if (_island is null) return;
        try
        {
            var helper = new WindowInteropHelper(_island);
            if (helper.Handle != IntPtr.Zero)
                _focusKeeper.SetIslandHwnd(helper.Handle);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// After activation, Topmost is switched off and on again so that the topmost state is applied
    /// once more.
    /// </summary>
    private static void RaiseIsland(IslandWindow island)
    {
        island.Activate();
        island.Topmost = true;
        try
        {
            island.Topmost = false;
            island.Topmost = true;
        }
        catch { /* ignore */ }
    }

    private void OnRequestPaste(ClipRowViewModel row, bool plainTextOnly)
    {
        if (_island is null) return;
        // Set before any other step and cleared in finally, so hides and focus capture are blocked
        // for the whole paste, including its failure paths.
        _isPasting = true;
        _island.HoldDismiss();
        try
        {
            PrepareIslandForInject();
            bool stay = false;
            // A settings read that throws counts as single-paste mode, so focus stays with the
            // target and the island is hidden before the target gets the focus back.
            try { stay = _settings().ContinuousPaste; }
            catch { /* ignore */ }
            // In single-paste mode the island disappears before focus moves back to the target; in
            // continuous mode it stays visible.
            if (!stay) HideForInject();

            var paste = PasteItemFactory.ForPaste(row.Item, plainTextOnly);
            // A stale focus target is dropped first. With no target left, the current foreground
            // window is used instead.
            _focusKeeper.InvalidateIfStale();
            if (_focusKeeper.PreviousForeground == IntPtr.Zero)
                _focusKeeper.TryRefreshFromCurrentForeground();

            // The pipeline calls back to restore focus to the target, and the result of that
            // restore goes back to the pipeline.
            var result = _pastePipeline.Execute(paste, () =>
            {
                var focusResult = _focusKeeper.TryRestore();
                if (focusResult.Restored)
                    System.Threading.Thread.Sleep(20);
                AppDiag.Log($"paste focus restored={focusResult.Restored} elevated={focusResult.HighConfidenceElevated} " +
                            $"target=0x{_focusKeeper.PreviousForeground.ToInt64():X} fg=0x{NativeMethods.GetForegroundWindow().ToInt64():X}");
                return focusResult;
            });

            // When the pipeline's SelfWriteGuard is set, the monitor's guard is armed with the
            // pasted content's hash; otherwise it is cleared. Both steps are skipped when there is
            // no monitor.
            if (_pastePipeline.SelfWriteGuard)
                _monitor()?.ArmSelfWriteGuard(paste.ContentHash);
            else
                _monitor()?.ClearSelfWriteGuard();

            if (result.Success)
            {
                TouchLastUsed(row.Item);
                // A leftover status message is cleared after a successful paste, unless it is the
                // notice that history is not being persisted.
                if (!string.IsNullOrEmpty(_viewModel.StatusText) && !_viewModel.HistoryNotPersisted)
                    _viewModel.StatusText = string.Empty;
                ScheduleDeferredListRefresh();
                if (stay)
                {
                    AppDiag.Log("StayOpenAfterPaste continuous → Activate + FocusList (no Topmost thrash)");
                    ScheduleReclaimKeyboardFocusAfterPaste();
                }
                else
                    AppDiag.Log("StayOpenAfterPaste single → focus stays on target (no Topmost thrash)");
                return;
            }

            AppDiag.Log("paste failed: " + FormatPasteError(result));
            // Failed pastes reopen the island with the error text, whatever the paste mode was.
            ReopenWithError(FormatPasteError(result));
        }
        catch (Exception ex)
        {
            AppDiag.Log("paste EX: " + ex.Message);
            ReopenWithError(PasteFailureMessages.Get(PasteFailureKind.Unknown));
        }
        finally
        {
            _isPasting = false;
            _island?.ReleaseDismiss();
        }
    }

    private void PrepareIslandForInject()
    {
        // Cancels any open or close animation before the island is hidden or the paste runs.
        _motion.Cancel();
    }

    /// <summary>粘贴已写入剪贴板后异步刷新列表，避免阻塞。</summary>
    private void ScheduleDeferredListRefresh()
    {
        // If queuing on the dispatcher fails, the refresh runs at once on the current thread
        // instead.
        try
        {
            _dispatcher.BeginInvoke(() =>
            {
                try { _viewModel.Refresh(); }
                catch (Exception ex) { AppDiag.Log("deferred Refresh: " + ex.Message); }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch { try { _viewModel.Refresh(); } catch { /* ignore */ } }
    }

    /// <summary>
    /// 恒多次粘贴：注入后切回岛的可靠做法是 Activate() + 逐项焦点（与 Topmost 快闪互斥）。
    /// 勿依赖「仅 SetForegroundWindow(岛) 交还」——用户会看见 VS 的 caret 仍在打开而非岛后续 V。
    /// </summary>
    private void ScheduleReclaimKeyboardFocusAfterPaste()
    {
        if (_island is null) return;
        try
        {
            _dispatcher.BeginInvoke(() =>
            {
                // Checked again when the queued work runs, because the island may have been hidden
                // or replaced since the paste.
                if (_island is null || !_island.IsVisible) return;
                try
                {
                    _island.Activate();
                    _island.FocusList();
                }
                catch (Exception ex)
                {
                    AppDiag.Log("reclaim focus: " + ex.Message);
                    // If Activate throws, focus on the list is still attempted.
                    try { _island?.FocusList(); } catch { /* ignore */ }
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        catch
        {
            // If queuing fails, the island is activated and the list focused immediately.
            try { _island.Activate(); _island.FocusList(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// 「恒可多次粘贴」: after injection, keep the island topmost, open and visible, and give
    /// the list focus so the next Enter/V continues pasting.
    /// </summary>
    private void StayOpenAfterPaste()
    {
        if (_island is null) return;
        AppDiag.Log("StayOpenAfterPaste");
        try
        {
            if (!_island.Topmost) _island.Topmost = true;
            _motion.JumpOpen(_island);
            if (!_island.IsVisible) _island.Show();
        }
        catch { /* ignore */ }
        _island.FocusList();
    }

    private void ReopenWithError(string message)
    {
        if (_island is null) return;
        // The island is placed again, its list refreshed and the message shown; it is then snapped
        // open without animation and raised above other windows.
        _placement.Place(_island);
        _viewModel.Refresh();
        _viewModel.StatusText = message;
        if (!_island.IsVisible) _island.Show();
        _motion.JumpOpen(_island);
        RaiseIsland(_island);
        _island.FocusSearch();
        // The balloon text is cut down to 80 characters: a 100-character message becomes its first
        // 79 characters plus an ellipsis.
        _balloon?.Invoke("Copier", Truncate(message, 80));
    }

    private void TouchLastUsed(ClipItem item)
    {
        // Builds an updated item stamped with the current Unix time in milliseconds. The upsert's
        // result is discarded, so a storage failure does not affect the paste outcome.
        var upd = PasteItemFactory.TouchLastUsed(item, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _ = _repo.TryUpsert(upd, out _);
    }

    private static string FormatPasteError(PasteResult result)
    {
        // A None kind on a failed result is reported as Unknown. The result's own non-blank
        // ErrorMessage takes priority over the stock message for the kind, and a non-empty short
        // code is appended in full-width parentheses.
        var kind = result.FailureKind == PasteFailureKind.None ? PasteFailureKind.Unknown : result.FailureKind;
        var msg = !string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? result.ErrorMessage!
            : PasteFailureMessages.Get(kind);
        var code = PasteFailureMessages.ShortCode(kind);
        return string.IsNullOrEmpty(code) ? msg : $"{msg}（{code}）";
    }

    /// <summary>
    /// Strings of max characters or fewer come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..(max - 1)] + "…" : s;

    public void Dispose()
    {
        _motion.Cancel();
        try { _island?.ForceClose(); }
        catch { /* ignore */ }
        // Once the field is null, a later EnsureAlive builds a new window rather than touching the
        // closed one.
        _island = null;
    }
}
