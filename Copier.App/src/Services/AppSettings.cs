using Copier.Core.Policy;

namespace Copier.App.Services;

/// <summary>User settings, stored as settings.json in the default data folder by <see cref="AppSettingsStore"/>.</summary>
public sealed class AppSettings
{
    public const int DefaultRetentionDays = 30;
    public const int DefaultTopMorphWidthPercent = 70;
    public const int MinTopMorphWidthPercent = 30;

    public List<string> ExcludedApps { get; set; } = PolicyGate.DefaultExclusions.ToList();

    /// <summary>Island shell opacity, 0 (shallow) to 100 (deep).</summary>
    public int GlassDepth { get; set; } = ThemeService.DefaultGlassDepth;

    /// <summary>System, Light or Dark.</summary>
    public string Theme { get; set; } = nameof(ThemeService.Preference.System);

    /// <summary>"zh" or "en".</summary>
    public string UiLanguage { get; set; } = Loc.ToStorage(Loc.Language.Zh);

    public bool OnboardingCompleted { get; set; }

    public bool StartWithWindows { get; set; }

    /// <summary>Set once the first run has applied its startup choice.</summary>
    public bool StartupPreferenceApplied { get; set; }

    public IslandPositionMode IslandPositionMode { get; set; } = IslandPositionMode.FollowCursor;

    /// <summary>Top bar width as a percentage of the monitor work area.</summary>
    public int TopMorphWidthPercent { get; set; } = DefaultTopMorphWidthPercent;

    public string SummonHotkey { get; set; } = HotkeyChord.DefaultSummon.ToDisplayString();
    public string FilterNextHotkey { get; set; } = HotkeyChord.DefaultFilterNext.ToDisplayString();
    public string FilterPrevHotkey { get; set; } = HotkeyChord.DefaultFilterPrev.ToDisplayString();

    /// <summary>Keep the island open and focused after a paste.</summary>
    public bool ContinuousPaste { get; set; }

    /// <summary>Purge unpinned items older than <see cref="RetentionDays"/> at start.</summary>
    public bool RetentionEnabled { get; set; }

    public int RetentionDays { get; set; } = DefaultRetentionDays;

    /// <summary>Clear history keeps pinned items.</summary>
    public bool KeepPinnedOnClear { get; set; } = true;

    /// <summary>Custom folder for history, blobs and licence; empty means the default folder. Used from the next start.</summary>
    public string? DataDirectory { get; set; }

    public ThemeService.Preference GetThemePreference() => ThemeService.ParsePreference(Theme);

    public IslandPositionMode GetIslandPositionMode() =>
        Enum.IsDefined(IslandPositionMode) ? IslandPositionMode : IslandPositionMode.FollowCursor;

    public int GetTopMorphWidthPercent() => Math.Clamp(TopMorphWidthPercent, MinTopMorphWidthPercent, 100);

    public HotkeyChord GetSummonHotkey() => HotkeyChord.Parse(SummonHotkey, HotkeyChord.DefaultSummon);
    public HotkeyChord GetFilterNextHotkey() => HotkeyChord.Parse(FilterNextHotkey, HotkeyChord.DefaultFilterNext);
    public HotkeyChord GetFilterPrevHotkey() => HotkeyChord.Parse(FilterPrevHotkey, HotkeyChord.DefaultFilterPrev);

    public void SetSummonHotkey(HotkeyChord chord) => SummonHotkey = chord.ToDisplayString();
    public void SetFilterNextHotkey(HotkeyChord chord) => FilterNextHotkey = chord.ToDisplayString();
    public void SetFilterPrevHotkey(HotkeyChord chord) => FilterPrevHotkey = chord.ToDisplayString();

    /// <summary>The age limit in days for the start-up purge, or null when purging by age is off.</summary>
    public int? GetRetentionDaysForPurge() => RetentionEnabled && RetentionDays > 0 ? RetentionDays : null;
}
