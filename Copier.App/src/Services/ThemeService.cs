/*
 * Keeps the app's light or dark palette in the WPF application resources. A user preference
 * (System, Light or Dark) resolves to a theme kind. Apply then writes that kind's colors into
 * Application.Current.Resources, builds a frozen brush for each color, updates the selection brush
 * and raises ThemeChanged. Under the System preference the kind comes from the Windows
 * personalization registry value, and StartWatching re-resolves it when Windows reports a color or
 * general settings change. GlassDepth affects only the shell fill's alpha and is read at each
 * apply.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;

namespace Copier.App.Services;

public static class ThemeService
{
    public enum Kind { Light, Dark }

    /// <summary>What the user asked for.</summary>
    public enum Preference { System, Light, Dark }

    /// <summary>
    /// Apply sets this before it checks for an Application, so it records the last requested kind
    /// even when no resources were changed.
    /// </summary>
    public static Kind Current { get; private set; } = Kind.Light;
    public static bool IsDark => Current == Kind.Dark;

    public static Preference UserPreference { get; private set; } = Preference.System;
    /// <summary>
    /// SetGlassDepth keeps this within 0..100, and ShellAlphaFromDepth reads it on every light or
    /// dark apply.
    /// </summary>
    public static int GlassDepth { get; private set; } = DefaultGlassDepth;
    public const int DefaultGlassDepth = 70;
    public const byte MinShellAlpha = 112;
    public const byte MaxShellAlpha = 242;

    public static event Action? ThemeChanged;

    /// <summary>
    /// Maps the glass depth (0..100) to the alpha of the shell fill.
    /// </summary>
    public static byte ShellAlphaFromDepth(int depth)
    {
        // Out-of-range depths are clamped first, so -5 behaves like 0 (alpha 112) and 150 like 100
        // (alpha 242).
        depth = Math.Clamp(depth, 0, 100);
        // Linear interpolation that the byte cast truncates. Depth 70 gives 112 + 130 * 70 / 100.0
        // = 203, and depth 33 gives 112 + 42.9 = 154.9, stored as 154.
        return (byte)(MinShellAlpha + (MaxShellAlpha - MinShellAlpha) * depth / 100.0);
    }

    public static void SetGlassDepth(int depth, bool reapply = true)
    {
        GlassDepth = Math.Clamp(depth, 0, 100);
        // With reapply false the value is only stored, and it takes effect at the next Apply of a
        // light or dark palette.
        if (reapply)
            ApplyResolvedTheme();
    }

    /// <summary>
    /// Matches the enum names case-insensitively. Null, empty or any other text yields System.
    /// </summary>
    public static Preference ParsePreference(string? value)
    {
        if (string.Equals(value, nameof(Preference.Light), StringComparison.OrdinalIgnoreCase))
            return Preference.Light;
        if (string.Equals(value, nameof(Preference.Dark), StringComparison.OrdinalIgnoreCase))
            return Preference.Dark;
        return Preference.System;
    }

    /// <summary>
    /// Reads AppsUseLightTheme under the current user's Personalize key, where 0 means apps use
    /// dark. A missing key, a non-integer value or any exception counts as light.
    /// </summary>
    public static bool IsSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            if (value is int i)
                return i == 0;
        }
        catch { /* fall through */ }
        return false;
    }

    public static void ApplySystemTheme()
        => Apply(IsSystemDark() ? Kind.Dark : Kind.Light);

    public static void ApplyUserPreference(Preference preference)
    {
        UserPreference = preference;
        ApplyResolvedTheme();
    }

    public static void ApplyResolvedTheme()
    {
        switch (UserPreference)
        {
            case Preference.Light:
                Apply(Kind.Light);
                break;
            case Preference.Dark:
                Apply(Kind.Dark);
                break;
            default:
                ApplySystemTheme();
                break;
        }
    }

    /// <summary>Swap semantic theme tokens.</summary>
    public static void Apply(Kind kind)
    {
        Current = kind;
        var app = Application.Current;
        if (app is null) return;

        if (kind == Kind.Dark)
            ApplyDark(app.Resources);
        else
            ApplyLight(app.Resources);

        // Uses the same ARGB as SystemBlueSoft in ApplyLight and ApplyDark for the matching kind.
        Copier.App.ViewModels.SelectedBackgroundConverter.SetSoftBrush(
            kind == Kind.Dark
                ? Color.FromArgb(51, 10, 132, 255)
                : Color.FromArgb(36, 0, 122, 255));

        // Subscribers run on whatever thread called Apply, after the resources have been swapped.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// SystemEvents is static, so the handler stays attached until StopWatching. Each extra
    /// StartWatching adds another subscription, and therefore another apply per change.
    /// </summary>
    public static void StartWatching() => Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    public static void StopWatching() => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only color and general preference changes are acted on; every other category is ignored.
        if (e.Category != UserPreferenceCategory.Color && e.Category != UserPreferenceCategory.General)
            return;
        // An explicit Light or Dark choice takes precedence over Windows, so system changes are
        // ignored while one is set.
        if (UserPreference != Preference.System) return;

        var app = Application.Current;
        // The re-read and resource swap are queued to the application's dispatcher rather than run
        // on the event's thread. With no Application, nothing happens.
        app?.Dispatcher.BeginInvoke(new Action(ApplySystemTheme));
    }

    // ---------------------------------------------------------- light theme

    private static void ApplyLight(ResourceDictionary r)
    {
        SetColor(r, "SystemBlue", 255, 0, 122, 255);
        SetColor(r, "SystemBlueSoft", 36, 0, 122, 255);

        SetColor(r, "InkPrimary", 255, 28, 28, 30);
        SetColor(r, "InkSecondary", 255, 92, 99, 112);
        SetColor(r, "InkTertiary", 255, 139, 146, 158);
        SetColor(r, "Hairline", 34, 0, 0, 0);
        SetColor(r, "SolidFallback", 242, 242, 242, 247);

        // Only ShellFill depends on GlassDepth. Its RGB stays fixed per theme and only its opacity
        // varies.
        var shellAlpha = ShellAlphaFromDepth(GlassDepth);
        SetColor(r, "ShellFill", shellAlpha, 255, 255, 255);
        SetColor(r, "ShellBorder", 102, 255, 255, 255);
        SetColor(r, "GlassHighlight", 140, 255, 255, 255);
        SetColor(r, "SearchFill", 115, 255, 255, 255);
        SetColor(r, "GlassCardFill", 89, 255, 255, 255);
        SetColor(r, "HoverWash", 18, 0, 0, 0);
        SetColor(r, "PreviewScrim", 232, 245, 245, 248);
        SetColor(r, "ShellShadow", 46, 0, 0, 0);
        SetColor(r, "ShellTintOverAcrylic", 148, 255, 255, 255);

        // Brushes are built after all colors are written, because SetBrush reads each color back
        // from the dictionary.
        SyncBrushes(r);
    }

    // ----------------------------------------------------------- dark theme

    private static void ApplyDark(ResourceDictionary r)
    {
        SetColor(r, "SystemBlue", 255, 10, 132, 255);
        SetColor(r, "SystemBlueSoft", 51, 10, 132, 255);

        SetColor(r, "InkPrimary", 255, 245, 245, 247);
        SetColor(r, "InkSecondary", 204, 255, 255, 255);
        SetColor(r, "InkTertiary", 140, 255, 255, 255);
        SetColor(r, "Hairline", 40, 255, 255, 255);
        SetColor(r, "SolidFallback", 240, 11, 19, 34);

        var shellAlpha = ShellAlphaFromDepth(GlassDepth);
        SetColor(r, "ShellFill", shellAlpha, 23, 25, 32);
        SetColor(r, "ShellBorder", 36, 255, 255, 255);
        SetColor(r, "GlassHighlight", 61, 255, 255, 255);
        SetColor(r, "SearchFill", 14, 255, 255, 255);
        SetColor(r, "GlassCardFill", 24, 255, 255, 255);
        SetColor(r, "HoverWash", 13, 255, 255, 255);
        SetColor(r, "PreviewScrim", 242, 23, 25, 32);
        SetColor(r, "ShellShadow", 64, 3, 7, 18);
        SetColor(r, "ShellTintOverAcrylic", 148, 23, 25, 32);

        SyncBrushes(r);
    }

    /// <summary>
    /// Stores a Color rather than a brush; the matching *Brush entry is produced later by
    /// SyncBrushes.
    /// </summary>
    private static void SetColor(ResourceDictionary r, string key, byte a, byte red, byte g, byte b)
    {
        r[key] = Color.FromArgb(a, red, g, b);
    }

    private static void SyncBrushes(ResourceDictionary r)
    {
        SetBrush(r, "SystemBlueBrush", "SystemBlue");
        SetBrush(r, "SystemBlueSoftBrush", "SystemBlueSoft");
        SetBrush(r, "InkPrimaryBrush", "InkPrimary");
        SetBrush(r, "InkSecondaryBrush", "InkSecondary");
        SetBrush(r, "InkTertiaryBrush", "InkTertiary");
        SetBrush(r, "HairlineBrush", "Hairline");
        SetBrush(r, "SolidFallbackBrush", "SolidFallback");
        SetBrush(r, "ShellFillBrush", "ShellFill");
        SetBrush(r, "ShellBorderBrush", "ShellBorder");
        SetBrush(r, "GlassHighlightBrush", "GlassHighlight");
        SetBrush(r, "SearchFillBrush", "SearchFill");
        SetBrush(r, "GlassCardFillBrush", "GlassCardFill");
        SetBrush(r, "HoverWashBrush", "HoverWash");
        SetBrush(r, "PreviewScrimBrush", "PreviewScrim");
        SetBrush(r, "ShellShadowBrush", "ShellShadow");
        SetBrush(r, "ShellTintOverAcrylicBrush", "ShellTintOverAcrylic");
    }

    private static void SetBrush(ResourceDictionary r, string brushKey, string colorKey)
    {
        // The indexer returns null for a missing key, so that brush is skipped and keeps whatever
        // value it had.
        if (r[colorKey] is not Color c) return;
        var brush = new SolidColorBrush(c);
        // A frozen brush cannot be changed, so every theme switch stores a new brush object under
        // the key instead of editing the old one.
        brush.Freeze();
        r[brushKey] = brush;
    }
}
