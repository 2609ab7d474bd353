/*
 * Owns the Windows Forms notification-area icon and its context menu, turning menu and mouse
 * actions into open, settings, pause and exit events for the rest of the app. Show builds the menu
 * and icon once and subscribes to language changes. ApplyLanguage and RefreshToolTip relabel the
 * menu and tooltip from the current language, hotkey hint and pause state. IsPaused is kept in
 * step with the pause item's check mark, whether the change comes from a click or from SetPaused.
 * Dispose hides the icon and releases the menu, the owned icon and the language subscription.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Copier.App.Services;

public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Null until Show runs and again after Dispose; most members check it and do nothing while it
    /// is null.
    /// </summary>
    private NotifyIcon? _notify;
    private ToolStripMenuItem? _pauseItem;
    /// <summary>
    /// Holds only an icon loaded or drawn here, which Dispose releases. The SystemIcons fallback is
    /// never stored here.
    /// </summary>
    private Icon? _ownedIcon;
    private ToolStripMenuItem? _openItem;
    /// <summary>
    /// Shortcut text shown in the Open item and the running tooltip until SetHotkeyHint replaces
    /// it.
    /// </summary>
    private string _hotkeyHint = "Alt+V";

    public event Action? OpenRequested;
    public event Action? SettingsRequested;
    public event Action? ExitRequested;
    public event Action<bool>? PauseChanged;

    public bool IsPaused { get; private set; }

    public void Show()
    {
        // Later calls leave the existing icon and menu in place.
        if (_notify is not null) return;

        var menu = new ContextMenuStrip();

        _openItem = new ToolStripMenuItem(Loc.T("Tray.Open", _hotkeyHint), null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add(_openItem);

        menu.Items.Add(Loc.T("Tray.Settings"), null, (_, _) => SettingsRequested?.Invoke());

        // Built from IsPaused, so a SetPaused call made before Show is reflected in the first
        // menu.
        _pauseItem = new ToolStripMenuItem(IsPaused ? Loc.T("Tray.Resume") : Loc.T("Tray.Pause"))
        {
            CheckOnClick = true,
            Checked = IsPaused
        };
        // Fires both for user clicks, because CheckOnClick toggles Checked, and for SetPaused
        // changing Checked, so PauseChanged is raised in both cases.
        _pauseItem.CheckedChanged += (_, _) =>
        {
            if (_pauseItem is null) return;
            IsPaused = _pauseItem.Checked;
            _pauseItem.Text = IsPaused ? Loc.T("Tray.Resume") : Loc.T("Tray.Pause");
            PauseChanged?.Invoke(IsPaused);
            RefreshToolTip();
        };
        menu.Items.Add(_pauseItem);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("Tray.Exit"), null, (_, _) => ExitRequested?.Invoke());

        // If no file or resource loads and drawing also fails, the stock application icon is shown
        // instead.
        _ownedIcon = LoadAppIcon() ?? CreateFallbackIcon();
        _notify = new NotifyIcon
        {
            Text = TooltipText(),
            Icon = _ownedIcon ?? SystemIcons.Application,
            Visible = true,
            ContextMenuStrip = menu
        };

        // The first click of a left double click has already raised OpenRequested through
        // MouseClick, so DoubleClick raises it only for the other buttons.
        _notify.DoubleClick += (_, e) =>
        {
            if ((e as MouseEventArgs)?.Button != MouseButtons.Left)
                OpenRequested?.Invoke();
        };
        _notify.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                OpenRequested?.Invoke();
        };

        // Dispose removes this subscription.
        Loc.LanguageChanged += ApplyLanguage;

        // Any failure while showing the startup balloon, which stays up to 10000 ms, is swallowed,
        // and the icon remains in place.
        try
        {
            _notify.Visible = false;
            _notify.Visible = true;
            _notify.BalloonTipTitle = Loc.T("Tray.RunningTitle");
            _notify.BalloonTipText = Loc.T("Tray.RunningBody");
            _notify.BalloonTipIcon = ToolTipIcon.Info;
            _notify.ShowBalloonTip(10000);
        }
        catch { /* ignore */ }
    }

    public void SetHotkeyHint(string display)
    {
        // Null, empty or whitespace input restores the Alt+V default; anything else is trimmed.
        // The labels are refreshed at once if the menu exists.
        _hotkeyHint = string.IsNullOrWhiteSpace(display) ? "Alt+V" : display.Trim();
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        // Runs from LanguageChanged and SetHotkeyHint, possibly before Show, in which case the
        // null checks skip what does not exist yet. Any exception is swallowed.
        try
        {
            if (_openItem is not null)
                _openItem.Text = Loc.T("Tray.Open", _hotkeyHint);
            if (_pauseItem is not null)
                _pauseItem.Text = IsPaused ? Loc.T("Tray.Resume") : Loc.T("Tray.Pause");
            var menu = _notify?.ContextMenuStrip;
            // Settings and Exit have no stored fields, so they are found by position: 0 Open, 1
            // Settings, 2 Pause, 3 separator, 4 Exit. Changing the item order in Show means
            // changing these indexes too.
            if (menu is not null && menu.Items.Count >= 5)
            {
                menu.Items[1].Text = Loc.T("Tray.Settings");
                menu.Items[4].Text = Loc.T("Tray.Exit");
            }
            RefreshToolTip();
        }
        catch { }
    }

    private void RefreshToolTip()
    {
        if (_notify is null) return;
        _notify.Text = TooltipText();
    }

    private string TooltipText()
    {
        // Only the running tooltip includes the hotkey hint.
        if (!IsPaused)
            return Loc.T("Tray.TipRunning", _hotkeyHint);
        return Loc.T("Tray.TipPaused");
    }

    /// <summary>
    /// Only used when copier.ico is missing. Draws a small blue "C" badge so the
    /// notification area is never blank.
    /// </summary>
    private static Icon? CreateFallbackIcon()
    {
        // Any drawing or handle failure returns null, which leads Show to use the stock
        // application icon.
        try
        {
            using var bmp = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(0, 122, 255));
                using var font = new Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(Color.White);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString("C", font, brush, new RectangleF(0, 0, 32, 32), sf);
            }
            // GetHicon creates an unmanaged handle that the FromHandle wrapper does not own. The
            // clone, with its own handle, is returned; the wrapper is disposed and the handle
            // destroyed.
            var hicon = bmp.GetHicon();
            var icon = System.Drawing.Icon.FromHandle(hicon);
            try { return (Icon)icon.Clone(); } finally { icon?.Dispose(); Copier.Interop.NativeMethods.DestroyIcon(hicon); }
        }
        catch
        {
            return null;
        }
    }

    public void SetPaused(bool paused)
    {
        IsPaused = paused;
        // Checked is set only when it differs, so repeating the current state raises no
        // CheckedChanged. When it does differ, the CheckedChanged handler sets IsPaused again and
        // raises PauseChanged.
        if (_pauseItem is not null && _pauseItem.Checked != paused)
            _pauseItem.Checked = paused;
        RefreshToolTip();
    }

    public void Balloon(string title, string text)
    {
        // Does nothing until Show has created the icon. The balloon shows for 2500 ms, and display
        // errors are swallowed.
        if (_notify is null) return;
        try
        {
            _notify.BalloonTipTitle = title;
            _notify.BalloonTipText = text;
            _notify.BalloonTipIcon = ToolTipIcon.Info;
            _notify.ShowBalloonTip(2500);
        }
        catch { /* ignore */ }
    }

    public void Dispose()
    {
        // Unsubscribed first so that later language changes do not relabel items that are about to
        // be disposed.
        Loc.LanguageChanged -= ApplyLanguage;
        if (_notify is not null)
        {
            _notify.Visible = false;   // remove the icon before the process dies
            // Disposing the NotifyIcon leaves its menu alone; the menu disposes its items.
            var menu = _notify.ContextMenuStrip;
            _notify.Dispose();
            menu?.Dispose();
            _notify = null;
        }

        // A second Dispose finds these fields null and only repeats the unsubscribe.
        _ownedIcon?.Dispose();
        _ownedIcon = null;
        _pauseItem = null;
    }

    /// <summary>
    /// Tray icon assets. Prefer loose files (lower bad-exit risk than .NET Icon + HICON on
    /// corrupt manifest resources) and validate before use.
    /// </summary>
    private static Icon? LoadAppIcon()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Paths are tried in order and the first existing file wins. If that file fails to
            // load, the catch returns null without trying later paths or the embedded resource.
            var candidates = new[]
            {
                Path.Combine(baseDir, "Assets", "copier.ico"),
                Path.Combine(baseDir, "copier.ico"),
            };

            // Run-from-build fallback when output probing has a different current directory.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is empty in single-file publishing, so the extra candidate is
            // added only when a path is available.
            if (!string.IsNullOrEmpty(asm))
            {
                var asmDir = Path.GetDirectoryName(asm);
                if (asmDir is not null)
                    candidates = candidates.Concat(new[] { Path.Combine(asmDir, "Assets", "copier.ico") }).ToArray();
            }

            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                return new Icon(path);
            }

            // Single-file publish may not copy loose assets; embedded resource is last resort.
            var resourceName = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("copier.ico", StringComparison.OrdinalIgnoreCase));
            // Matched by name suffix, so the first resource whose name ends in copier.ico is used
            // regardless of its namespace prefix.
            if (resourceName is not null)
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resourceName);
                if (stream is not null)
                    return new Icon(stream);
            }
        }
        catch
        {
            // Never block startup for an icon.
        }

        return null;
    }
}
