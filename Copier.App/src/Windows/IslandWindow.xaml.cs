/*
 * Drives a clipboard-history panel that hides instead of closing and asks its owner to paste or
 * hide through the RequestPaste and RequestHide events. Keyboard input runs through
 * OnPreviewKeyDown into small Try* handlers in a fixed order, while the view model keeps
 * selection, filter, multi-select and preview state. The active ScrollViewer depends on the
 * layout: a vertical list, or a horizontal card rail in top-morph layout. Mouse, pen, touch and
 * manipulation input share one set of pan fields, and those fields also cancel the click that ends
 * a drag. A dispatcher timer polls a command file so scripts can move the rail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Copier.App.ViewModels;
using Copier.App.Services;
using Copier.Core.Models;
using Copier.Core.Storage;
using Copier.Interop;
using Copier.Interop.Dwm;

namespace Copier.App.Windows;

public partial class IslandWindow : Window
{
    /// <summary>Normal focus loss grace — do not auto-hide for a few seconds after the panel appears.</summary>
    private static readonly TimeSpan StickyDuration = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Polled every 250 ms by the timer started in the constructor. The file is deleted after each
    /// read, so each command written to it runs once.
    /// </summary>
    private static readonly string DiagCmdPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copier", "diag-cmd.txt");

    /// <summary>
    /// _stickyUntilUtc is set by BeginInteractiveSession, and OnDeactivated ignores focus loss
    /// until that instant. _hadFocusThisOpen is cleared on each show and set on Activated, so a
    /// panel that never got focus is not dismissed. _forceClose is the only thing that lets
    /// OnClosing allow a real close.
    /// </summary>
    private readonly IslandViewModel _vm;
    private readonly Func<AppSettings>? _settings;
    private DateTime _stickyUntilUtc;
    private bool _holdDismiss;
    private bool _hadFocusThisOpen;
    private bool _forceClose;
    private ClipRowViewModel? _previewRow;
    /// <summary>
    /// May be null. Image previews then fall back to placeholder text, because TryLoadPreviewImage
    /// needs it to resolve blob paths.
    /// </summary>
    private BlobStore? _blobs;
    private DispatcherTimer? _diagCmdTimer;

    // Top mode card dip (matches list/thumbnail pattern); bottom rail has vertical room for the same dip.
    private const double DipHoverY = 3.5;
    /// <summary>
    /// Downward offset in DIPs applied to a card's TranslateTransform. A selected card outranks a
    /// hovered one in both offset and z-order, so hovering a selected card never reduces its dip.
    /// </summary>
    private const double DipSelectedY = 6.0;
    private const int ZIndexRest = 0;
    private const int ZIndexHover = 40;
    private const int ZIndexSelected = 60;
    private static readonly Duration DipDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>
    /// Kept only so the message hook stays reachable; it is cleared in OnClosedCleanup.
    /// </summary>
    private HwndSource? _hwndSource;

    /// <summary>
    /// Window-relative point of the last row press. A release more than 10 px away on either axis
    /// is not treated as a click.
    /// </summary>
    private Point? _rowPressOrigin;
    /// <summary>
    /// Null means no pointer pan is pending, so move events are ignored. The pan is absolute: each
    /// move sets the offset to _railPanStartOffset minus the total delta, so dropped moves do not
    /// add up to drift.
    /// </summary>
    private Point? _railPanOrigin;
    private double _railPanStartOffset;
    private bool _railPanning;
    /// <summary>
    /// Set as soon as a pan starts and cleared on the next row press. It stops the mouse-up that
    /// ends a drag from pasting the card under the pointer.
    /// </summary>
    private bool _suppressCardClickAfterPan;
    /// <summary>
    /// Set on the first manipulation delta. From then on the pointer/stylus/touch pan code stands
    /// down until the manipulation completes.
    /// </summary>
    private bool _manipulationOwnsPan;
    /// <summary>
    /// Chosen once per gesture in top layout: when the first movement past the slop is more
    /// vertical than horizontal, vertical drag scrolls the rail for the rest of that gesture.
    /// </summary>
    private bool _railUseVerticalAsHorizontal;
    /// <summary>
    /// Dead zone in DIPs before a press becomes a pan. A move of (4, 5) stays a possible click; (7,
    /// 0) starts a pan.
    /// </summary>
    private const double RailPanSlop = 6.0;

    public event Action? RequestHide;
    /// <summary>
    /// The bool is plainTextOnly. It is true for Ctrl+Enter and false for clicks and Ctrl+digit
    /// quick paste.
    /// </summary>
    public event Action<ClipRowViewModel, bool>? RequestPaste;

    /// <summary>
    /// Set only by the Closed handler. Because OnClosing cancels every close except ForceClose,
    /// this turns true only after ForceClose.
    /// </summary>
    public bool IsPermanentlyClosed { get; private set; }

    public IslandWindow(IslandViewModel viewModel, BlobStore? blobs = null, Func<AppSettings>? settings = null)
    {
        _vm = viewModel;
        _blobs = blobs;
        _settings = settings;
        // The DataContext is assigned before InitializeComponent, so bindings created while the
        // XAML loads resolve against the view model straight away.
        DataContext = _vm;
        InitializeComponent();

        // Disable pen press-and-hold, flicks and tap/touch feedback on the window.
        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
        Stylus.SetIsTapFeedbackEnabled(this, false);
        Stylus.SetIsTouchFeedbackEnabled(this, false);

        SourceInitialized += OnSourceInitialized;
        Activated += (_, _) => _hadFocusThisOpen = true;
        Closing += OnClosing;
        Closed += OnClosedCleanup;
        // Each time the panel is shown, the focus flag is reset, the grace period restarts and any
        // stale pan is cancelled. Hiding closes the preview, so it never reappears on the next
        // show.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _hadFocusThisOpen = false;
                BeginInteractiveSession();
                LogMorphScrollMetrics("visible");
            }
            else
            {
                ClosePreview();
            }
        };

        // ThemeService is a static event, so the handler is removed again in OnClosedCleanup.
        // Without that, the window would stay referenced after it closes.
        ThemeService.ThemeChanged += OnThemeChromeChanged;
        // The chrome and the unclipping both need the template parts and a PresentationSource,
        // which exist by Loaded.
        Loaded += (_, _) =>
        {
            ApplyGlassShellChrome();
            DisableListClipForDip();
        };

        _vm.PropertyChanged += OnViewModelPropertyChanged;

        // 250 ms tick. Each tick costs only a File.Exists check when no command is waiting.
        _diagCmdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _diagCmdTimer.Tick += (_, _) => ProcessDiagCommands();
        _diagCmdTimer.Start();
    }

    /// <summary>
    /// The theme event is marshalled onto this window's dispatcher at DataBind priority, so chrome
    /// is rebuilt on the UI thread after pending work. Any exception from posting is swallowed.
    /// </summary>
    private void OnThemeChromeChanged()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(ApplyGlassShellChrome), System.Windows.Threading.DispatcherPriority.DataBind);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches the shell BitmapCache to the device DPI scale (M11 of TransformToDevice, 1.5 at 144
    /// DPI) so the cached glass is not blurred, then rebuilds the top specular gradient.
    /// </summary>
    private void ApplyGlassShellChrome()
    {
        if (ShellBitmapCache != null)
        {
            double dpiScale = 1.0;
            try
            {
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                    dpiScale = source.CompositionTarget.TransformToDevice.M11;
            }
            catch { }

            // A scale under 0.5 is treated as unreadable and replaced with 1.0. RenderAtScale is
            // only reassigned when it differs by more than 0.01, because each assignment forces
            // the cache to re-render.
            if (dpiScale < 0.5) dpiScale = 1.0;
            if (Math.Abs(ShellBitmapCache.RenderAtScale - dpiScale) > 0.01)
                ShellBitmapCache.RenderAtScale = dpiScale;
        }

        if (ShellSpecular != null)
        {
            // The default highlight is white at alpha 0x3D. An application resource named
            // GlassHighlight replaces it, but only when that resource is a Color.
            var hiColor = Color.FromArgb(0x3D, 0xFF, 0xFF, 0xFF);
            try
            {
                if (Application.Current?.Resources["GlassHighlight"] is Color layered)
                    hiColor = layered;
            }
            catch { }

            // Vertical gradient from the highlight at the top to transparent at 42% of the height.
            // It is frozen because it is never changed after being built.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            gradient.GradientStops.Add(new GradientStop(hiColor, 0.0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.42));
            gradient.Freeze();
            ShellSpecular.Background = gradient;
            ShellSpecular.Opacity = ThemeService.IsDark ? 0.42 : 0.62;
        }
    }

    /// <summary>
    /// Runs only after a close that OnClosing let through. It detaches the theme and view-model
    /// handlers and stops the timer, so neither keeps calling into a dead window.
    /// </summary>
    private void OnClosedCleanup(object? sender, EventArgs e)
    {
        IsPermanentlyClosed = true;
        ThemeService.ThemeChanged -= OnThemeChromeChanged;
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        try { _diagCmdTimer?.Stop(); } catch { }
        _diagCmdTimer = null;
        _hwndSource = null;
    }

    /// <summary>
    /// Only selection changes matter here. They are ignored while the window is hidden or below
    /// 0.95 opacity. The wave is posted at Loaded priority, so item containers already reflect the
    /// new selection when the cards are walked.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(IslandViewModel.SelectedIndex) or nameof(IslandViewModel.SelectedItem)))
            return;
        if (!IsVisible || Opacity < 0.95)
            return;
        Dispatcher.BeginInvoke(new Action(ApplySelectionDipWave), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A selected card keeps its full dip and selected z-order on hover. Only unselected cards take
    /// the hover values.
    /// </summary>
    private void ClipChrome_OnMouseEnter(object? sender, MouseEventArgs e)
    {
        if (sender is not Border card) return;
        var selected = IsClipSelected(card);
        AnimateClipDip(card, selected ? DipSelectedY : DipHoverY, selected ? ZIndexSelected : ZIndexHover);
    }

    /// <summary>
    /// On leave, an unselected card returns to offset 0 and rest z-order, while a selected card
    /// keeps its dip.
    /// </summary>
    private void ClipChrome_OnMouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is not Border card) return;
        var selected = IsClipSelected(card);
        AnimateClipDip(card, selected ? DipSelectedY : 0, selected ? ZIndexSelected : ZIndexRest);
    }

    /// <summary>Selection changed via ↑↓ / paste-target — wave all visible cards.</summary>
    private void ApplySelectionDipWave()
    {
        // A card counts as selected when its Tag or DataContext is the same object as
        // SelectedItem. Hover applies only to unselected cards. Example: the selected card goes to
        // 6.0/z60, the hovered neighbour to 3.5/z40, and all others to 0/z0.
        try
        {
            var scroll = _vm.IsTopMorphLayout ? MorphScroll : ListScroll;
            if (scroll == null || scroll.Visibility != Visibility.Visible) return;

            var selected = _vm.SelectedItem;
            foreach (var card in EnumerateClipChrome(scroll))
            {
                var isSelected = selected != null &&
                                 (ReferenceEquals(card.Tag, selected) || ReferenceEquals(card.DataContext, selected));
                var isHover = card.IsMouseOver && !isSelected;
                var targetY = isSelected ? DipSelectedY : (isHover ? DipHoverY : 0);
                var zIndex = isSelected ? ZIndexSelected : (isHover ? ZIndexHover : ZIndexRest);
                AnimateClipDip(card, targetY, zIndex);
            }
        }
        catch (Exception ex)
        {
            AppDiag.Log("ApplySelectionDipWave: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the row's IsHighlighted flag, checking DataContext first and then Tag, instead of
    /// comparing with the view model's SelectedItem the way the wave does.
    /// </summary>
    private static bool IsClipSelected(Border card)
    {
        if (card.DataContext is ClipRowViewModel row && row.IsHighlighted)
            return true;
        return card.Tag is ClipRowViewModel tagged && tagged.IsHighlighted;
    }

    /// <summary>Cubic ease-out dip on vertical card chrome (list/thumbnail/morph).</summary>
    private static void AnimateClipDip(Border card, double targetY, int zIndex)
    {
        try
        {
            // The z-order is set before animating, so the card overlaps its neighbours for the
            // whole dip instead of sliding under them.
            SetDipZIndex(card, zIndex);

            // When the system turns off client-area animation, the offset jumps straight to the
            // target.
            if (!SystemParameters.ClientAreaAnimation)
            {
                EnsureClipTransform(card).Y = targetY;
                return;
            }

            var transform = EnsureClipTransform(card);
            // HoldEnd keeps Y at the target after the animation ends. Each new BeginAnimation
            // starts from the current animated value, so fast hover in/out changes never jump.
            var yAnim = new DoubleAnimation(targetY, DipDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            transform.BeginAnimation(TranslateTransform.YProperty, yAnim);
        }
        catch (Exception ex)
        {
            AppDiag.Log("AnimateClipDip: " + ex.Message);
        }
    }

    /// <summary>Lift within shared ItemsPanel so the dip is not painted under siblings.</summary>
    private static void SetDipZIndex(Border card, int zIndex)
    {
        // Panel.ZIndex only orders siblings within one Panel. The code therefore also sets it on
        // the ancestor that is a direct child of the nearest Panel (usually the item container)
        // and stops there.
        Panel.SetZIndex(card, zIndex);
        DependencyObject? walk = card;
        while (walk != null)
        {
            var parent = VisualTreeHelper.GetParent(walk);
            if (parent is Panel panel)
            {
                if (walk is not UIElement element)
                    break;
                Panel.SetZIndex(element, zIndex);
                break;
            }
            walk = parent;
        }
    }

    /// <summary>
    /// Reuses an existing unfrozen TranslateTransform. A frozen one, or any other transform type,
    /// is replaced, because a frozen transform cannot be animated.
    /// </summary>
    private static TranslateTransform EnsureClipTransform(Border card)
    {
        var current = card.RenderTransform;
        if (current is TranslateTransform existing && !current.IsFrozen)
            return existing;

        var transform = new TranslateTransform(0, 0);
        card.RenderTransform = transform;
        return transform;
    }

    /// <summary>
    /// The dip pushes cards partly outside the viewport. Clipping is turned off on both the
    /// ScrollViewer and its ScrollContentPresenter so the shifted cards are not cut off.
    /// </summary>
    private void DisableListClipForDip()
    {
        foreach (var scroll in new[] { ListScroll, MorphScroll })
        {
            if (scroll == null) continue;
            try
            {
                scroll.ClipToBounds = false;
                // ApplyTemplate makes sure the presenter exists before the search. Errors are
                // swallowed per viewer, so one failure does not skip the other.
                scroll.ApplyTemplate();
                var presenter = FindVisualChild<ScrollContentPresenter>(scroll);
                if (presenter != null)
                {
                    presenter.ClipToBounds = false;
                    presenter.Clip = null;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first element of type T under root. It
    /// returns null when none is found and never tests root itself.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                return match;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Lazily yields every Border whose Tag is a ClipRowViewModel, depth-first. It keeps descending
    /// below a match, so nested tagged borders are returned too.
    /// </summary>
    private static IEnumerable<Border> EnumerateClipChrome(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Border b && b.Tag is ClipRowViewModel)
                yield return b;
            foreach (var nested in EnumerateClipChrome(child))
                yield return nested;
        }
    }

    // ---- Diag command channel -----------------------------------------------
    // Side channel so an automated pass can drive the horizontal list
    // (wheel / drag can't be scripted). A command written into diag-cmd.txt is
    // consumed by this dispatcher timer, which then re-logs scroll metrics.
    private void ProcessDiagCommands()
    {
        try
        {
            // The file is deleted before the command is parsed, so a malformed command is logged
            // once instead of on every tick.
            if (!File.Exists(DiagCmdPath)) return;
            var cmd = File.ReadAllText(DiagCmdPath).Trim();
            File.Delete(DiagCmdPath);
            if (string.IsNullOrEmpty(cmd)) return;

            // "pan-right-120" adds 120 to the rail offset, clamped to the scroll range. A negative
            // number such as "pan-right--50" moves the rail left instead.
            if (cmd.StartsWith("pan-right-", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(cmd.Substring("pan-right-".Length), out var px))
            {
                if (MorphScroll == null)
                {
                    AppDiag.Log($"[DEBUG-pan] cmd pan aborted: MorphScroll null");
                    return;
                }

                // UpdateLayout before reading makes the starting offset current. The second call
                // applies the deferred scroll, so "after" shows where the rail actually landed. ok
                // means it moved more than half a pixel.
                MorphScroll.UpdateLayout();
                var before = MorphScroll.HorizontalOffset;
                ApplyMorphHorizontalOffset(before + px);
                MorphScroll.UpdateLayout();
                var after = MorphScroll.HorizontalOffset;
                AppDiag.Log($"[DEBUG-pan] cmd pan offset={before:F0}->{after:F0} " +
                            $"ext={MorphScroll.ExtentWidth:F0}/{MorphScroll.ViewportWidth:F0} " +
                            $"ok={Math.Abs(after - before) > 0.5}");
            }
            else if (cmd.Equals("log-metrics", StringComparison.OrdinalIgnoreCase))
            {
                LogMorphScrollMetrics("cmd");
            }
            else
            {
                AppDiag.Log("[DEBUG-pan] unknown cmd: " + cmd);
            }
        }
        catch (Exception ex)
        {
            AppDiag.Log("[DEBUG-pan] cmd EX: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets the flag that OnClosing checks, so this is the one close path that is not turned into a
    /// hide.
    /// </summary>
    public void ForceClose()
    {
        _forceClose = true;
        try { Close(); } catch { }
    }

    /// <summary>X / external Close should hide to background, not exit the app.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Every other close request, including the caption button and external Close calls, is
        // cancelled and becomes a hide request to the owner.
        if (_forceClose) return;
        e.Cancel = true;
        RequestHide?.Invoke();
    }

    /// <summary>
    /// Also called from the visibility handler on each show. It restarts the 4-second grace period,
    /// resets the focus flag and cancels any half-finished pan with its mouse capture.
    /// </summary>
    public void BeginInteractiveSession()
    {
        _stickyUntilUtc = DateTime.UtcNow + StickyDuration;
        _hadFocusThisOpen = false;
        EndRailPan(releaseCapture: true);
    }

    public void HoldDismiss() => _holdDismiss = true;
    public void ReleaseDismiss() => _holdDismiss = false;
    /// <summary>True while this window must not auto-hide on focus loss.</summary>
    public bool SuppressDeactivateHide { get => _holdDismiss; set => _holdDismiss = value; }

    /// <summary>
    /// Allows the blob store to be supplied after construction. Only TryLoadPreviewImage reads it.
    /// </summary>
    public void SetBlobStore(BlobStore blobs) => _blobs = blobs;

    public void FocusSearch()
    {
        // Posted at Input priority, so the focus change happens after the key or click that caused
        // it has finished. SelectAll means typing replaces the previous query.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ClosePreview();
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            SearchBox.SelectAll();
            UpdatePlaceholder();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void FocusList()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ListHost.Focus();
            Keyboard.Focus(ListHost);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The HWND first exists here. The tool-window style is applied, and the hook is installed
    /// because WPF raises no routed event for horizontal wheel messages.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        NativeMethods.ApplyToolWindowStyle(hwnd);

        _hwndSource = HwndSource.FromHwnd(hwnd);
        _hwndSource?.AddHook(HorizontalWheelHook);
        TryProbeSystemBackdrop(hwnd);
    }

    private void TryProbeSystemBackdrop(nint hwnd)
    {
        try
        {
            // With AllowsTransparency set, the DWM calls are skipped and the mode is logged as
            // Solid. Rounded corners are requested only when acrylic was accepted.
            if (AllowsTransparency)
            {
                AppDiag.Log("BackdropMode=Solid reason=layered AllowsTransparency=true");
                return;
            }

            var accepted = DwmBackdrop.TrySetTransientAcrylic(hwnd);
            if (accepted)
                DwmBackdrop.TrySetRoundCorners(hwnd);

            AppDiag.Log(accepted ? "BackdropMode=Acrylic" : "BackdropMode=Solid reason=dwm_reject");
        }
        catch (Exception ex)
        {
            AppDiag.Log("BackdropMode=Solid reason=exception " + ex.Message);
        }
    }

    // Horizontal wheel messages scroll the top-mode card rail directly.
    private const int WM_MOUSEHWHEEL = 0x020E;

    private IntPtr HorizontalWheelHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_MOUSEHWHEEL)
            return IntPtr.Zero;
        if (!_vm.IsTopMorphLayout || MorphScroll == null || MorphScroll.Visibility != Visibility.Visible)
            return IntPtr.Zero;

        // The signed wheel delta is in the high word of wParam, and positive means tilt right.
        // Example: a high word of 0x0078 gives 120, which moves the rail 120 DIPs right.
        var delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
        if (delta == 0) return IntPtr.Zero;

        MorphScroll.ScrollToHorizontalOffset(MorphScroll.HorizontalOffset + delta);
        // handled = true keeps the message from default processing. It is set only when the rail
        // actually scrolled.
        handled = true;
        return IntPtr.Zero;
    }

    private void LogMorphScrollMetrics(string reason)
    {
        if (!_vm.IsTopMorphLayout || MorphScroll == null) return;

        // Posted at Loaded priority so the extent and viewport are measured after layout.
        // canScroll allows 1 px of rounding slack.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (MorphScroll == null) return;
            AppDiag.Log($"MorphScroll[{reason}] extW={MorphScroll.ExtentWidth:F0} viewW={MorphScroll.ViewportWidth:F0} " +
                        $"off={MorphScroll.HorizontalOffset:F0} canScroll={MorphScroll.ExtentWidth > MorphScroll.ViewportWidth + 1}");
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clamps the target to [0, extent − viewport]. With extent 1000 and viewport 400 the maximum
    /// is 600, so a target of 750 becomes 600 and −20 becomes 0.
    /// </summary>
    private void ApplyMorphHorizontalOffset(double target)
    {
        if (MorphScroll == null) return;
        if (target < 0) target = 0;
        var max = Math.Max(0, MorphScroll.ExtentWidth - MorphScroll.ViewportWidth);
        if (target > max) target = max;
        MorphScroll.ScrollToHorizontalOffset(target);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        UpdatePlaceholder();
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Focus loss does not hide the panel while it is already hidden, while dismissal is held,
        // or during the grace period after showing.
        if (!IsVisible || _holdDismiss) return;
        if (DateTime.UtcNow < _stickyUntilUtc) return;
        // Popup-style lifecycle: only dismiss after we actually owned focus this open.
        if (!_hadFocusThisOpen) return;
        ClosePreview();
        RequestHide?.Invoke();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Quick paste runs first, so Ctrl+digit pastes even while the search box has focus and the
        // digit is never typed into it.
        if (TryHandleQuickPaste(e)) return;

        // Esc: close multi-select first, then preview, then hide.
        if (e.Key == Key.Escape)
        {
            if (_vm.IsMultiSelecting)
            {
                _vm.ClearMultiSelect();
                e.Handled = true;
            }
            else if (_vm.IsPreviewOpen)
            {
                ClosePreview();
                e.Handled = true;
            }
            else
            {
                RequestHide?.Invoke();
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Space)
        {
            // In the search box, Space types a space. Elsewhere it toggles the preview only when a
            // row is selected, and with no selection it is left unhandled.
            if (IsSearchFocused())
                return;
            if (_vm.SelectedItem != null)
            {
                TogglePreview();
                e.Handled = true;
            }
            return;
        }

        // The order matters: slash-to-search, then delete, then filter cycling. The filter chords
        // are matched before the plain arrow handling below.
        if (TryFocusSearchViaSlash(e)) return;
        if (TryHandleDeleteSelected(e)) return;
        if (TryCycleTypeFilterWithShiftArrow(e)) return;

        var navKey = e.Key == Key.System ? e.SystemKey : e.Key;
        var navMods = Keyboard.Modifiers;
        // Shift+arrows that are not filter chords go back unhandled, so the search box can still
        // extend its text selection.
        if ((navMods & ModifierKeys.Shift) != 0 &&
            navKey is Key.Up or Key.Down or Key.Left or Key.Right)
            return;

        // Bottom-first list: Down goes to older cards (visual next / paste target down); Up toward newest.
        // Top mode uses a horizontal rail: Down moves right (next), Up moves left (older).
        if (e.Key == Key.Down || (_vm.IsTopMorphLayout && e.Key == Key.Right))
        {
            if (_vm.IsPreviewOpen)
                ClosePreview();
            // MoveSelection(1) moves toward older clips. Focus returns to the list so following
            // arrows are not taken by the search box, and the new row is scrolled into view.
            _vm.MoveSelection(1);
            FocusList();
            EnsureSelectionVisible();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up || (_vm.IsTopMorphLayout && e.Key == Key.Left))
        {
            if (_vm.IsPreviewOpen)
                ClosePreview();
            _vm.MoveSelection(-1);
            FocusList();
            EnsureSelectionVisible();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            var mods = Keyboard.Modifiers;

            // Shift+Enter: toggle pin unless the search box owns focus.
            if ((mods & ModifierKeys.Shift) != 0 &&
                (mods & ModifierKeys.Control) == 0 &&
                !IsSearchFocused())
            {
                if (_vm.IsPreviewOpen)
                    ClosePreview();

                if (_vm.TogglePinSelected())
                {
                    FocusList();
                    EnsureSelectionVisible();
                }
                e.Handled = true;
                return;
            }

            // Ctrl+Enter and Ctrl+Shift+Enter both paste as plain text. A null from
            // ConfirmSelection is ignored by TriggerPaste.
            var plainTextOnly = (mods & ModifierKeys.Control) == ModifierKeys.Control;
            TriggerPaste(_vm.ConfirmSelection(), plainTextOnly);
            e.Handled = true;
        }
    }

    private bool TryCycleTypeFilterWithShiftArrow(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // With text in the search box, Left and Right are left for caret movement and never cycle
        // the filter.
        if (IsSearchFocused() && key is Key.Left or Key.Right && !string.IsNullOrEmpty(SearchBox.Text))
            return false;

        // The user's chords are read from settings on each key press. The built-in defaults are
        // used when no settings delegate was given.
        var next = _settings?.Invoke().GetFilterNextHotkey() ?? HotkeyChord.DefaultFilterNext;
        var prev = _settings?.Invoke().GetFilterPrevHotkey() ?? HotkeyChord.DefaultFilterPrev;

        if (next.Matches(e, true))
        {
            if (_vm.IsPreviewOpen) ClosePreview();
            _vm.CycleTypeFilter(1);
            BringActiveFilterChipIntoView();
            e.Handled = true;
            return true;
        }

        if (prev.Matches(e, true))
        {
            if (_vm.IsPreviewOpen) ClosePreview();
            _vm.CycleTypeFilter(-1);
            BringActiveFilterChipIntoView();
            e.Handled = true;
            return true;
        }

        return false;
    }

    private void BringActiveFilterChipIntoView()
    {
        if (FilterChipScroll == null) return;
        // Any filter kind without its own chip, including All, maps to ChipAll.
        var chip = _vm.TypeFilter switch
        {
            TypeFilterKind.Text => ChipText,
            TypeFilterKind.Image => ChipImage,
            TypeFilterKind.Files => ChipFiles,
            TypeFilterKind.Html => ChipHtml,
            TypeFilterKind.Color => ChipColor,
            TypeFilterKind.Link => ChipLink,
            _ => ChipAll,
        };
        if (chip == null) return;
        chip.BringIntoView();
    }

    private bool TryFocusSearchViaSlash(KeyEventArgs e)
    {
        if (IsSearchFocused()) return false;

        var mods = Keyboard.Modifiers;
        // Ctrl, Alt or Win cancels the shortcut. Shift+Oem2 still counts, but Shift+numpad Divide
        // does not.
        if ((mods & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;

        // Slash: OemQuestion on US layouts; plain Divide numpad only.
        if (e.Key != Key.Oem2 && e.Key != Key.Divide) return false;
        if (e.Key == Key.Divide && (mods & ModifierKeys.Shift) != 0)
            return false;

        FocusSearch();
        e.Handled = true;
        return true;
    }

    /// <summary>Ctrl+1..9 — paste the Nth visible row.</summary>
    private bool TryHandleQuickPaste(KeyEventArgs e)
    {
        // Exactly Ctrl must be held. With Alt or Shift added, the key is left for other handlers.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return false;
        if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Shift)) != 0)
            return false;

        var slot = e.Key switch
        {
            Key.D1 or Key.NumPad1 => 1,
            Key.D2 or Key.NumPad2 => 2,
            Key.D3 or Key.NumPad3 => 3,
            Key.D4 or Key.NumPad4 => 4,
            Key.D5 or Key.NumPad5 => 5,
            Key.D6 or Key.NumPad6 => 6,
            Key.D7 or Key.NumPad7 => 7,
            Key.D8 or Key.NumPad8 => 8,
            Key.D9 or Key.NumPad9 => 9,
            _ => 0,
        };
        if (slot == 0) return false;

        // During multi-select the digit is swallowed and nothing is pasted.
        if (_vm.IsMultiSelecting)
        {
            e.Handled = true;
            return true;
        }

        // Slots are 1-based and the view-model index is 0-based. Ctrl+3 asks for visible index 2,
        // and a missing row only updates the status text.
        var row = _vm.ItemAtVisibleIndex(slot - 1);
        if (row == null)
        {
            _vm.StatusText = $"No item #{slot}";
            e.Handled = true;
            return true;
        }

        TriggerPaste(row, plainTextOnly: false);
        e.Handled = true;
        return true;
    }

    /// <summary>Delete or Shift+Backspace — delete the current selection (single or multi-select).</summary>
    private bool TryHandleDeleteSelected(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;

        // Accepts Delete with no modifiers, or Backspace with Shift only. Plain Backspace
        // therefore still edits the search box.
        var plainDelete = key == Key.Delete &&
                          (mods & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) == 0;
        var shiftBackDelete = key == Key.Back && (mods & ModifierKeys.Shift) != 0 &&
                              (mods & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) == 0;
        if (!plainDelete && !shiftBackDelete) return false;

        // With nothing selected the key goes back unhandled, so it reaches the focused control.
        if (!_vm.IsMultiSelecting && _vm.SelectedItem == null)
            return false;

        if (_vm.IsPreviewOpen)
            ClosePreview();

        if (_vm.DeleteSelectedItems())
        {
            FocusList();
            EnsureSelectionVisible();
        }

        e.Handled = true;
        return true;
    }

    private bool IsSearchFocused() => SearchBox.IsKeyboardFocusWithin;

    private void EnsureSelectionVisible()
    {
        // Posted at Loaded priority, so containers for a newly selected or newly filtered row
        // exist before the search. BringIntoView scrolls the enclosing ScrollViewer.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var row = _vm.SelectedItem;
            if (row == null) return;

            var scroll = _vm.IsTopMorphLayout ? MorphScroll : ListScroll;
            if (scroll == null || scroll.Visibility != Visibility.Visible) return;

            var container = FindRowElement(scroll, row);
            container?.BringIntoView();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search that returns the first element whose Tag or DataContext is the row.
    /// Because the parent is tested before its children, the outermost matching element on the
    /// first matching branch wins.
    /// </summary>
    private static FrameworkElement? FindRowElement(DependencyObject root, ClipRowViewModel row)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            if (VisualTreeHelper.GetChild(root, i) is not DependencyObject child)
                continue;

            if (child is FrameworkElement fe)
            {
                if (ReferenceEquals(fe.Tag, row) || ReferenceEquals(fe.DataContext, row))
                    return fe;
            }

            var nested = FindRowElement(child, row);
            if (nested != null)
                return nested;
        }

        return null;
    }

    private void Shell_OnMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Top mode: cards live in a horizontal rail; dragging the morph panel should not drag the window.
        if (_vm.IsTopMorphLayout)
            return;

        // DragMove throws unless the left button is down. The press also must not start on an
        // interactive control, so list clicks, text selection and scrollbars keep working.
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
            return;
        if (IsInteractiveDragSource(e.OriginalSource as DependencyObject))
            return;
        try { DragMove(); } catch { }
    }

    /// <summary>
    /// Walks up from the hit element to the root. Any text box, button, scrollbar part,
    /// ScrollViewer or named interactive region anywhere in the chain blocks the window drag.
    /// </summary>
    private static bool IsInteractiveDragSource(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is TextBox or ButtonBase or ScrollBar or Thumb or ScrollViewer)
                return true;
            if (source is FrameworkElement fe)
            {
                switch (fe.Name)
                {
                    case "ListHost":
                    case "ListScroll":
                    case "ListRailHost":
                    case "SearchChrome":
                    case "PreviewPanel":
                    case "MorphScroll":
                    case "MorphRailHost":
                    case "SearchBox":
                        return true;
                }
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private void TogglePreview()
    {
        if (_vm.IsPreviewOpen)
        {
            ClosePreview();
            return;
        }

        var row = _vm.SelectedItem;
        if (row == null) return;
        OpenPreview(row);
    }

    private void OpenPreview(ClipRowViewModel row)
    {
        _previewRow = row;
        // The Meta line gets an Esc hint. The body is hidden when empty, so the panel does not
        // show a blank area.
        PreviewTitle.Text = row.Preview;
        PreviewMeta.Text = row.Meta + "  ·  Esc closes preview";
        PreviewBody.Text = BuildPreviewBody(row.Item);
        PreviewBody.Visibility = string.IsNullOrEmpty(PreviewBody.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The previous image is cleared first, so a failed load never leaves the last row's
        // picture on screen.
        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        if (row.Item.ItemType == ClipItemType.Image)
        {
            var image = TryLoadPreviewImage(row.Item);
            if (image != null)
            {
                PreviewImage.Source = image;
                PreviewImage.Visibility = Visibility.Visible;
            }
            else
            {
                const string placeholder = "无法加载图片预览";
                var existing = PreviewBody.Text;
                // When the image fails to load, the placeholder replaces an empty or "(image)"
                // body. Otherwise it is appended in full-width parentheses, only once.
                if (string.IsNullOrWhiteSpace(existing) || existing == "(image)")
                    PreviewBody.Text = placeholder;
                else if (!existing.Contains(placeholder, StringComparison.Ordinal))
                    PreviewBody.Text = existing + Environment.NewLine + Environment.NewLine + "（" + placeholder + "）";
                PreviewBody.Visibility = Visibility.Visible;
            }
        }

        PreviewPanel.Visibility = Visibility.Visible;
        _vm.IsPreviewOpen = true;
        // The list takes focus so arrows, Space and Esc keep working while the preview is open.
        FocusList();
    }

    private void ClosePreview()
    {
        // Closing does nothing when both the flag and the panel show it is already closed.
        // Clearing the image source and body text releases the decoded bitmap and any long text.
        if (!_vm.IsPreviewOpen && PreviewPanel.Visibility != Visibility.Visible)
            return;

        PreviewPanel.Visibility = Visibility.Collapsed;
        PreviewImage.Source = null;
        PreviewBody.Text = string.Empty;
        _previewRow = null;
        _vm.IsPreviewOpen = false;
    }

    private void ClosePreview_OnClick(object sender, RoutedEventArgs e) => ClosePreview();

    private static string BuildPreviewBody(ClipItem item)
    {
        // Builds the body per clip type. An image gives its size, e.g. "1920×1080", or "(image)"
        // when a dimension is missing. Files give one path per line. HTML gives plain text when
        // present, otherwise the markup.
        string raw = item.ItemType switch
        {
            ClipItemType.Image => item.ImageWidth is > 0 && item.ImageHeight is > 0
                ? $"{item.ImageWidth}×{item.ImageHeight}"
                : "(image)",
            ClipItemType.Files => item.FileEntries is { Count: > 0 }
                ? string.Join(Environment.NewLine, item.FileEntries.Select(f => f.Path))
                : item.PlainText ?? item.PreviewText,
            ClipItemType.Html => !string.IsNullOrEmpty(item.PlainText)
                ? item.PlainText!
                : item.Html,
            _ => item.PlainText ?? item.PreviewText
        };

        // Falls back to PreviewText, then to the empty string, so the result is never null.
        if (string.IsNullOrEmpty(raw))
            raw = item.PreviewText ?? string.Empty;

        // Preview is a snippet — long text is clipped in the panel.
        if (raw.Length > 12_000)
            raw = raw[..11_999] + "…";

        return raw;
    }

    /// <summary>
    /// Load the image directly from disk, trying the original blob first and the thumbnail second.
    /// </summary>
    private BitmapImage? TryLoadPreviewImage(ClipItem item)
    {
        if (_blobs is null) return null;

        // The full image is tried first and the thumbnail second. A missing path, a missing file,
        // an empty file or a decode error moves on to the next candidate.
        foreach (var rel in new[] { item.ImageRelativePath, item.ThumbRelativePath })
        {
            if (string.IsNullOrEmpty(rel)) continue;
            try
            {
                var abs = _blobs.GetAbsolutePath(rel);
                if (!File.Exists(abs)) continue;

                // Partial/in-flight blob may exist with zero length until write completes.
                using var fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                if (fs.Length == 0) continue;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad; // release file handle right after decode
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.IgnoreColorProfile;
                // Only the width is set, so decoding scales the height in proportion and caps
                // memory for very large images. OnLoad decoding is why disposing the stream on
                // return is harmless.
                bmp.DecodePixelWidth = 480;
                bmp.StreamSource = fs;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                // try next candidate
            }
        }

        return null;
    }

    /// <summary>
    /// These switch with IsTopMorphLayout, so a layout change mid-gesture also changes the viewer
    /// and host that later events use.
    /// </summary>
    private ScrollViewer? ActiveListScroll
        => _vm.IsTopMorphLayout ? MorphScroll : ListScroll;

    private FrameworkElement? ActiveRailHost
        => _vm.IsTopMorphLayout ? MorphRailHost : ListRailHost;

    private bool IsHorizontalListPan => _vm.IsTopMorphLayout;

    private void MorphScroll_OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (MorphScroll == null) return;

        // Vertical wheel is mapped to horizontal rail movement: wheel down (−120) adds 120 to the
        // offset, moving right. The event is always marked handled.
        MorphScroll.ScrollToHorizontalOffset(MorphScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void FilterChipScroll_OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (FilterChipScroll == null) return;

        // Wheel on the strip always pans chip overflow (top mode uses rail for cards, not chips).
        if (FilterChipScroll.ScrollableWidth <= 0) return;

        var target = FilterChipScroll.HorizontalOffset - e.Delta;
        if (target < 0) target = 0;
        var max = FilterChipScroll.ScrollableWidth;
        if (target > max) target = max;

        FilterChipScroll.ScrollToHorizontalOffset(target);
        e.Handled = true;
    }

    private void Rail_OnPanPointerDown(object? sender, MouseButtonEventArgs e)
    {
        // Records the press point and starting offset, then captures the mouse on the active rail
        // host so moves outside it still arrive.
        BeginAbsoluteRailPan(e.GetPosition);
        ActiveRailHost?.CaptureMouse();
    }

    private void Rail_OnPanPointerMove(object? sender, MouseEventArgs e)
    {
        if (_railPanOrigin == null || _manipulationOwnsPan) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var scroll = ActiveListScroll;
        if (scroll == null) return;

        // Moves inside the slop return false and stay unhandled, so a short press can still act as
        // a click on the card.
        if (!TryAdvanceRailPan(scroll, e.GetPosition(scroll))) return;
        e.Handled = true;
    }

    private void Rail_OnPanPointerUp(object? sender, MouseButtonEventArgs e)
    {
        // The release is marked handled only when a pan really happened.
        if (_railPanning)
            e.Handled = true;
        EndRailPan(releaseCapture: true);
    }

    private void Rail_OnLostCapture(object? sender, MouseEventArgs e)
    {
        // Capture is already gone here, so only the pan state is reset.
        EndRailPan(releaseCapture: false);
    }

    // ---- Pen / stylus (horizontal drag + flick) ------------------------------
    private void Rail_OnStylusDown(object? sender, StylusDownEventArgs e)
    {
        BeginAbsoluteRailPan(e.GetPosition);
        var host = ActiveRailHost;
        try { e.StylusDevice.Capture(host); } catch { /* optional */ }
    }

    private void Rail_OnStylusMove(object? sender, StylusEventArgs e)
    {
        if (_railPanOrigin == null || _manipulationOwnsPan) return;

        var scroll = ActiveListScroll;
        if (scroll == null) return;

        if (!TryAdvanceRailPan(scroll, e.GetPosition(scroll))) return;
        e.Handled = true;
    }

    private void Rail_OnStylusUp(object? sender, StylusEventArgs e)
    {
        try { Stylus.Capture(null); } catch { /* optional */ }
        EndRailPan(releaseCapture: true);
    }

    // ---- Touch (one-finger drag) ----------------------------------------------
    private void Rail_OnTouchDown(object? sender, TouchEventArgs e)
    {
        var scroll = ActiveListScroll;
        if (scroll == null) return;

        // The touch position is taken in the scroll viewer's coordinates. The lambda ignores its
        // argument because the touch point is already relative to the viewer.
        BeginAbsoluteRailPan(_ => e.GetTouchPoint(scroll).Position);
        var host = ActiveRailHost;
        try { host?.CaptureTouch(e.TouchDevice); } catch { /* optional */ }
    }

    private void Rail_OnTouchMove(object? sender, TouchEventArgs e)
    {
        if (_railPanOrigin == null || _manipulationOwnsPan) return;

        var scroll = ActiveListScroll;
        if (scroll == null) return;

        var p = e.GetTouchPoint(scroll).Position;
        if (!TryAdvanceRailPan(scroll, p)) return;
        e.Handled = true;
    }

    private void Rail_OnTouchUp(object? sender, TouchEventArgs e)
    {
        var host = ActiveRailHost;
        if (host != null)
        {
            try { host.ReleaseTouchCapture(e.TouchDevice); } catch { /* optional */ }
        }

        if (_railPanning)
            e.Handled = true;
        // Touch capture is released on the host above. The mouse-capture release path is skipped
        // for touch.
        EndRailPan(releaseCapture: false);
    }

    // Manipulation pans the active list along its scroll axis only.
    private void Rail_OnManipulationStarting(object? sender, ManipulationStartingEventArgs e)
    {
        var scroll = ActiveListScroll;
        if (scroll == null) return;

        // Translations are reported in the viewer's coordinates and limited to its scroll axis.
        // Single-finger manipulation is allowed.
        e.ManipulationContainer = scroll;
        e.Mode = IsHorizontalListPan ? ManipulationModes.TranslateX : ManipulationModes.TranslateY;
        e.IsSingleTouchEnabled = true;
        e.Handled = true;
    }

    private void Rail_OnManipulationDelta(object? sender, ManipulationDeltaEventArgs e)
    {
        var scroll = ActiveListScroll;
        if (scroll == null) return;

        var d = e.DeltaManipulation.Translation;
        if (IsHorizontalListPan)
        {
            // In top layout the larger of the X and Y components drives the rail, so a vertical
            // swipe also scrolls it. Dragging left (negative) increases the offset.
            var step = Math.Abs(d.X) >= Math.Abs(d.Y) ? d.X : d.Y;
            if (Math.Abs(step) < 0.05) return;
            // Clearing _railPanOrigin hands the gesture to manipulation, so the pointer handlers
            // stop applying their absolute offsets at the same time.
            _manipulationOwnsPan = true;
            _railPanOrigin = null;
            ApplyListScrollOffset(scroll, scroll.HorizontalOffset - step, horizontal: true);
        }
        else
        {
            if (Math.Abs(d.Y) < 0.05) return;
            _manipulationOwnsPan = true;
            _railPanOrigin = null;
            ApplyListScrollOffset(scroll, scroll.VerticalOffset - d.Y, horizontal: false);
        }

        _railPanning = true;
        _suppressCardClickAfterPan = true;
        e.Handled = true;
    }

    private void Rail_OnManipulationInertiaStarting(object? sender, ManipulationInertiaStartingEventArgs e)
    {
        // Deceleration is in DIPs per millisecond squared. Inertial scrolling keeps feeding
        // ManipulationDelta until it stops.
        e.TranslationBehavior.DesiredDeceleration = 0.003;
        e.Handled = true;
    }

    private void Rail_OnManipulationCompleted(object? sender, ManipulationCompletedEventArgs e)
    {
        _manipulationOwnsPan = false;
        EndRailPan(releaseCapture: true);
        e.Handled = true;
    }

    private void BeginAbsoluteRailPan(Func<IInputElement, Point> getPos)
    {
        // While a manipulation owns the gesture, a new press does not start a pointer pan.
        if (_manipulationOwnsPan) return;
        var scroll = ActiveListScroll;
        if (scroll == null) return;
        _railPanOrigin = getPos(scroll);
        _railPanStartOffset = IsHorizontalListPan ? scroll.HorizontalOffset : scroll.VerticalOffset;
        _railPanning = false;
    }

    private bool TryAdvanceRailPan(ScrollViewer scroll, Point current)
    {
        if (_railPanOrigin is not { } origin)
            return false;

        // Example: origin (100, 50), current (92, 52). The X move of 8 passes the slop, so the pan
        // starts on X and the offset becomes start + 8. From (101, 60) instead, Y wins and drives
        // the rail for the rest of the gesture.
        if (IsHorizontalListPan)
        {
            var deltaX = current.X - origin.X;
            var deltaY = current.Y - origin.Y;

            if (!_railPanning)
            {
                if (Math.Abs(deltaX) < RailPanSlop && Math.Abs(deltaY) < RailPanSlop)
                    return false;
                _railPanning = true;
                _suppressCardClickAfterPan = true;
                _railUseVerticalAsHorizontal = Math.Abs(deltaX) < Math.Abs(deltaY);
            }

            var step = _railUseVerticalAsHorizontal ? deltaY : deltaX;
            ApplyListScrollOffset(scroll, _railPanStartOffset - step, horizontal: true);
        }
        else
        {
            var deltaY = current.Y - origin.Y;
            if (!_railPanning)
            {
                if (Math.Abs(deltaY) < RailPanSlop) return false;
                _railPanning = true;
                _suppressCardClickAfterPan = true;
            }
            ApplyListScrollOffset(scroll, _railPanStartOffset - deltaY, horizontal: false);
        }

        return true;
    }

    /// <summary>
    /// Clamps to [0, extent − viewport] on the chosen axis before scrolling. When the content fits,
    /// the maximum is 0.
    /// </summary>
    private static void ApplyListScrollOffset(ScrollViewer scroll, double target, bool horizontal)
    {
        if (target < 0) target = 0;
        if (horizontal)
        {
            var max = Math.Max(0, scroll.ExtentWidth - scroll.ViewportWidth);
            if (target > max) target = max;
            scroll.ScrollToHorizontalOffset(target);
        }
        else
        {
            var max = Math.Max(0, scroll.ExtentHeight - scroll.ViewportHeight);
            if (target > max) target = max;
            scroll.ScrollToVerticalOffset(target);
        }
    }

    private void EndRailPan(bool releaseCapture)
    {
        // All three hosts are checked, so capture is released even if the active layout changed
        // during the drag.
        if (releaseCapture)
        {
            var host = ActiveRailHost;
            if (host != null && host.IsMouseCaptured)
            {
                try { host.ReleaseMouseCapture(); } catch { /* optional */ }
            }

            if (ListRailHost != null && ListRailHost.IsMouseCaptured)
            {
                try { ListRailHost.ReleaseMouseCapture(); } catch { }
            }

            if (MorphRailHost != null && MorphRailHost.IsMouseCaptured)
            {
                try { MorphRailHost.ReleaseMouseCapture(); } catch { }
            }
        }

        _railPanOrigin = null;
        _manipulationOwnsPan = false;
        _railUseVerticalAsHorizontal = false;
        // _railPanning is cleared later at Input priority. Handlers for the current release can
        // still see that a pan happened and skip the click.
        Dispatcher.BeginInvoke(new Action(() => _railPanning = false),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Row_OnPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Each press clears the suppress flag, so a leftover flag from an earlier pan cannot
        // swallow a normal click.
        _rowPressOrigin = e.GetPosition(this);
        _suppressCardClickAfterPan = false;
    }

    private void Row_OnMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ClipRowViewModel row) return;

        // A real scroll pan ended over this card — do not treat release as a click.
        if (_railPanning || _suppressCardClickAfterPan)
        {
            _suppressCardClickAfterPan = false;
            _railPanning = false;
            _rowPressOrigin = null;
            return;
        }

        // A press that moved more than a few pixels is not a click.
        if (_rowPressOrigin is { } origin)
        {
            var now = e.GetPosition(this);
            if (Math.Abs(now.X - origin.X) > 10 || Math.Abs(now.Y - origin.Y) > 10)
            {
                _rowPressOrigin = null;
                return;
            }
        }

        _rowPressOrigin = null;

        if (_vm.IsPreviewOpen)
            ClosePreview();

        var mods = Keyboard.Modifiers;
        var ctrl = (mods & ModifierKeys.Control) != 0;
        var shift = (mods & ModifierKeys.Shift) != 0;

        // Ctrl toggles the row in multi-select and Shift extends a range, both without pasting.
        // Ctrl+Shift, like no modifier, falls through to a single-select paste.
        if (ctrl && !shift)
        {
            _vm.ToggleMultiSelect(row);
            FocusList();
            EnsureSelectionVisible();
            e.Handled = true;
            return;
        }

        if (shift && !ctrl)
        {
            _vm.RangeSelect(row);
            FocusList();
            EnsureSelectionVisible();
            e.Handled = true;
            return;
        }

        _vm.ClearMultiSelect();
        _vm.SelectByItem(row);
        TriggerPaste(row, plainTextOnly: false);
        e.Handled = true;
    }

    private void Row_OnClick(object? sender, RoutedEventArgs e)
    {
        // A plain click path with no modifier or pan checks: it always clears multi-select,
        // selects the row and pastes it.
        if (sender is not FrameworkElement fe || fe.Tag is not ClipRowViewModel row) return;
        if (_vm.IsPreviewOpen)
            ClosePreview();
        _vm.ClearMultiSelect();
        _vm.SelectByItem(row);
        TriggerPaste(row, plainTextOnly: false);
    }

    private void RowDeleteMenu_OnClick(object? sender, RoutedEventArgs e)
    {
        ClipRowViewModel? row = null;
        // The row comes from the context menu's PlacementTarget, using its Tag first and then its
        // DataContext.
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is FrameworkElement target)
            row = target.Tag as ClipRowViewModel ?? target.DataContext as ClipRowViewModel;
        if (row == null) return;

        if (_vm.IsPreviewOpen)
            ClosePreview();

        // Right-click row should delete that row when it is not already a multi-selection member.
        if (!_vm.IsMultiSelecting || !_vm.IsUuidMultiSelected(row.Item.Uuid))
        {
            _vm.ClearMultiSelect();
            _vm.SelectByItem(row);
        }

        // When the row is part of an active multi-selection, every selected item is deleted, not
        // just this one.
        if (_vm.DeleteSelectedItems())
        {
            FocusList();
            EnsureSelectionVisible();
        }
    }

    private void TriggerPaste(ClipRowViewModel? row, bool plainTextOnly)
    {
        // A null row, such as when ConfirmSelection has nothing, is ignored. Otherwise the preview
        // is closed before the owner is asked to paste.
        if (row == null) return;
        ClosePreview();
        RequestPaste?.Invoke(row, plainTextOnly);
    }

    private void FilterChip_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (_vm.IsPreviewOpen) ClosePreview();

        // Chip Tags must be these exact case-sensitive strings. Any other tag selects All.
        _vm.TypeFilter = tag switch
        {
            "Text" => TypeFilterKind.Text,
            "Image" => TypeFilterKind.Image,
            "Files" => TypeFilterKind.Files,
            "Html" => TypeFilterKind.Html,
            "Color" => TypeFilterKind.Color,
            "Link" => TypeFilterKind.Link,
            _ => TypeFilterKind.All
        };
    }

    private void ClearSearch_OnClick(object sender, RoutedEventArgs e)
    {
        // Clearing SearchText through the view model relies on the binding to empty the box.
        // FocusSearch then refreshes the placeholder.
        _vm.SearchText = string.Empty;
        FocusSearch();
    }

    private void SearchBox_OnGotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => UpdatePlaceholder();

    private void SearchBox_OnLostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
        => UpdatePlaceholder();

    private void UpdatePlaceholder()
    {
        if (SearchBox == null || SearchPlaceholder == null) return;
        // The placeholder depends only on whether the text is empty, not on focus. The null checks
        // cover calls made before the named elements exist.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // This handler keeps the placeholder in step with typing and with text changed through the
        // binding.
        SearchBox.TextChanged += (_, _) => UpdatePlaceholder();
        UpdatePlaceholder();
    }
}
