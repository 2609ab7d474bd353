namespace Copier.Core.Policy;

/// <summary>What the capture pipeline asks before it stores anything.</summary>
public interface IPolicyGate
{
    bool IsPaused { get; }
    bool IsSourceExcluded(string? sourceApp);
}

/// <summary>
/// Capture pause (tray) and the excluded source apps, matched by process name ignoring case and a
/// trailing ".exe".
/// </summary>
public sealed class PolicyGate : IPolicyGate
{
    /// <summary>Password managers, excluded until the user changes the list.</summary>
    public static IReadOnlyList<string> DefaultExclusions { get; } = new[]
    {
        "1Password", "Bitwarden", "Dashlane", "Enpass", "KeePass", "KeePassXC", "LastPass"
    };

    private readonly object _lock = new();
    private readonly HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _paused;

    public PolicyGate(IEnumerable<string> excludedApps)
    {
        foreach (var app in excludedApps ?? Array.Empty<string>())
            AddExclusion(app);
    }

    public bool IsPaused => _paused;

    public void SetPaused(bool paused) => _paused = paused;

    public bool IsSourceExcluded(string? sourceApp)
    {
        var name = Normalize(sourceApp);
        if (name is null)
            return false;
        lock (_lock) return _excluded.Contains(name);
    }

    /// <summary>The trimmed, de-duplicated list, sorted ignoring case.</summary>
    public IReadOnlyList<string> GetExclusions()
    {
        lock (_lock) return _excluded.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Returns false for a blank name or one already in the list.</summary>
    public bool AddExclusion(string? processName)
    {
        var name = Normalize(processName);
        if (name is null)
            return false;
        lock (_lock) return _excluded.Add(name);
    }

    public bool RemoveExclusion(string? processName)
    {
        var name = Normalize(processName);
        if (name is null)
            return false;
        lock (_lock) return _excluded.Remove(name);
    }

    public void ResetToDefaults()
    {
        lock (_lock)
        {
            _excluded.Clear();
            _excluded.UnionWith(DefaultExclusions);
        }
    }

    private static string? Normalize(string? processName)
    {
        var name = processName?.Trim();
        if (name is not null && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4].Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }
}
