/*
 * Remembers that the app itself just wrote the clipboard, so the matching clipboard update can be
 * skipped instead of being captured as a new clip. Arm records an expected sequence number and/or
 * content hash plus the arm time. TrySuppress uses up the arm on a match, keeps it through
 * mismatches within Window, and drops it after Window or MaxArmDuration. PurgeIfStale expires the
 * arm when no update arrives.
 */
namespace Copier.Core.Paste;

/// <summary>
/// Mute window after a paste-side clipboard write.
/// Hook update callbacks return immediately while <see cref="Armed"/> is true so
/// the first callback may still see the old sequence number.
/// </summary>
public sealed class SelfWriteState
{
    public bool Armed { get; private set; }

    /// <summary>Preferred ignore path (avoid <c>GetClipboardSequenceNumber</c> during the hook).</summary>
    public uint? ExpectedSequence { get; private set; }

    /// <summary>When sequence is unavailable, ignore the first observation that matches this hash within the window.</summary>
    public string? ExpectedContentHash { get; private set; }

    public DateTimeOffset ArmedAtUtc { get; private set; }

    /// <summary>After this elapsed time, a mismatch clears the arm (external copy unblocked).</summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Default hard expiry for a paste-side write. Callers may override when server-side work is expected.
    /// </summary>
    public static readonly TimeSpan DefaultMaxArmDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Absolute maximum time to stay armed after <see cref="Arm"/>.
    /// If no matching clipboard observation arrives, the mute expires so the next external copy is not lost.
    /// </summary>
    public TimeSpan MaxArmDuration { get; set; } = DefaultMaxArmDuration;

    public void Arm(uint? expectedSequence, string? expectedContentHash)
    {
        Armed = true;
        ExpectedSequence = expectedSequence;
        ExpectedContentHash = expectedContentHash;
        // The arm time is the reference point for both Window and MaxArmDuration.
        ArmedAtUtc = DateTimeOffset.UtcNow;
    }

    public void Clear()
    {
        Armed = false;
        ExpectedSequence = null;
        ExpectedContentHash = null;
        ArmedAtUtc = default;
    }

    /// <summary>Force-clear if <see cref="MaxArmDuration"/> elapsed (call before reading <see cref="Armed"/>).</summary>
    /// <returns>True if state was stale and cleared.</returns>
    public bool PurgeIfStale(DateTimeOffset? nowUtc = null)
    {
        if (!Armed)
            return false;
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // With the 3-second default, a state armed at time T is purged at or after T plus 3
        // seconds.
        if (now >= ArmedAtUtc + MaxArmDuration)
        {
            Clear();
            return true;
        }
        return false;
    }

    /// <summary>Returns true when this update should be ignored (self-write). Clears the guard on match or mismatch.</summary>
    public bool TrySuppress(uint sequenceNumber, string? contentHash, DateTimeOffset? nowUtc = null)
    {
        if (!Armed)
            return false;

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // The hard cap overrides every match rule, so even a matching update after MaxArmDuration
        // is not suppressed.
        if (now >= ArmedAtUtc + MaxArmDuration)
        {
            Clear();
            return false;
        }

        // With the defaults, inWindow is true for the first 800 ms after Arm; between 800 ms and 3
        // s, an unmatched update clears the arm.
        var inWindow = now < ArmedAtUtc + Window;

        if (ExpectedSequence is { } expSeq)
        {
            // A matching sequence is accepted unless both hashes are known and differ.
            if (sequenceNumber == expSeq)
            {
                if (ExpectedContentHash is not null
                    && contentHash is not null
                    && !string.Equals(contentHash, ExpectedContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    // External writer overlapped our seq — only clear after window expires.
                    if (!inWindow)
                    {
                        Clear();
                        return false;
                    }
                    // Inside the window, the overlapping update is neither suppressed nor allowed
                    // to clear the arm, so a later matching update can still be caught.
                    return false;
                }

                Clear();
                return true;
            }
        }

        // Hash fallback, which is also reached when an expected sequence did not match, and it
        // applies only inside the window. For example, if armed at T with hash H, an update
        // carrying H at T plus 500 ms is suppressed and clears the arm. The same update at T plus
        // 900 ms is not suppressed.
        if (inWindow
            && ExpectedContentHash is not null
            && contentHash is not null
            && string.Equals(contentHash, ExpectedContentHash, StringComparison.OrdinalIgnoreCase))
        {
            Clear();
            return true;
        }

        // Outside the window, any unmatched update ends the arm so that later external copies are
        // captured.
        if (!inWindow)
        {
            Clear();
            return false;
        }

        // Inside the window, an unmatched update leaves the arm in place.
        return false;
    }
}
