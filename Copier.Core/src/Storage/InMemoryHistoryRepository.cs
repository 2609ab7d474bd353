/*
 * Keeps clipboard history as an in-memory list of ClipItem objects, guarded by one lock that every
 * public member takes. TryUpsert adds items or refreshes a duplicate found by content hash. When
 * the license's item cap is reached it evicts the least recently used unpinned item, so pinned
 * items are never removed to make room. ListPinned, ListRecent and Search return new lists sorted
 * from the shared collection and narrowed by an optional SearchFilter. The pin, title, delete,
 * clear and purge methods change or remove stored items by Uuid.
 */
using Copier.Core.Capture;
using Copier.Core.Licensing;
using Copier.Core.Models;

namespace Copier.Core.Storage;

public sealed class InMemoryHistoryRepository : IHistoryRepository
{
    /// <summary>
    /// Only MaxItems is read from the gate, on each TryUpsert, so a changed limit applies to the
    /// next insert.
    /// </summary>
    private readonly ILicenseGate _license;
    private readonly List<ClipItem> _items = new();
    private readonly object _lock = new();

    public InMemoryHistoryRepository(ILicenseGate license)
    {
        _license = license;
    }

    public int Count
    {
        get { lock (_lock) return _items.Count; }
    }

    public IReadOnlyList<ClipItem> ListPinned(SearchFilter? filter = null)
    {
        // Pinned items with no PinOrder sort last through int.MaxValue, and ties go most recent
        // first. For example, orders 2, null and 1 list as 1, 2, null.
        lock (_lock) return _items
            .Where(i => i.IsPinned).Where(i => MatchesFilter(i, filter))
            .OrderBy(i => i.PinOrder ?? int.MaxValue)
            .ThenByDescending(i => i.LastUsedAtMs)
            .ToList();
    }

    public IReadOnlyList<ClipItem> ListRecent(SearchFilter? filter = null)
    {
        lock (_lock) return _items
            .Where(i => !i.IsPinned).Where(i => MatchesFilter(i, filter))
            .OrderByDescending(i => i.LastUsedAtMs)
            .ToList();
    }

    public IReadOnlyList<ClipItem> Search(string query, SearchFilter? filter = null)
    {
        filter = SearchFilter.OrNull(filter);
        // A blank query returns the pinned list followed by the recent list. Each list takes the
        // lock on its own, so the two are separate snapshots.
        if (string.IsNullOrWhiteSpace(query))
            return ListPinned(filter).Concat(ListRecent(filter)).ToList();
        lock (_lock)
        {
            // The trimmed query is matched as a case-insensitive substring of any text field or
            // file path. Fields that are null just fail to match.
            var q = query.Trim();
            return _items
                .Where(i => MatchesFilter(i, filter)).Where(i =>
                    (i.DisplayTitle?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.PreviewText?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.PlainText?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.SourceApp?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.Html?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.LinkHost?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.FileEntries?.Any(f => f.Path.Contains(q, StringComparison.OrdinalIgnoreCase)) ?? false))
                .OrderByDescending(i => i.LastUsedAtMs)
                .ToList();
        }
    }

    public bool TryUpsert(ClipItem item, out string? rejectReason)
    {
        rejectReason = null;

        lock (_lock)
        {
            // A duplicate is found by ContentHash alone. Only its two timestamps are refreshed, so
            // its pin state, title and content stay as they were, and the call still reports
            // success.
            var dup = _items.FindIndex(i => i.ContentHash == item.ContentHash);
            if (dup >= 0)
            {
                var existing = _items[dup];
                existing.LastUsedAtMs = item.LastUsedAtMs;
                existing.UpdatedAtMs = item.UpdatedAtMs;
                return true;
            }

            // At the limit, items are evicted oldest LastUsedAtMs first, until there is room for
            // one more. If only pinned items remain, the insert is rejected and nothing changes.
            // With MaxItems 0 this happens even on an empty list.
            while (_items.Count >= _license.MaxItems)
            {
                var evict = _items
                    .Where(i => !i.IsPinned)
                    .OrderBy(i => i.LastUsedAtMs)
                    .FirstOrDefault();
                if (evict is null)
                {
                    rejectReason = "Free tier full: all items are pinned. Unpin or unlock lifetime.";
                    return false;
                }

                _items.Remove(evict);
            }

            // The caller's object is not stored. A new ClipItem is built from its fields, with
            // PreviewText passed through TruncatePreview.
            _items.Add(new ClipItem
            {
                Uuid = item.Uuid,
                CreatedAtMs = item.CreatedAtMs,
                UpdatedAtMs = item.UpdatedAtMs,
                LastUsedAtMs = item.LastUsedAtMs,
                ItemType = item.ItemType,
                ContentHash = item.ContentHash,
                SourceApp = item.SourceApp,
                PreviewText = StorageLimits.TruncatePreview(item.PreviewText),
                DisplayTitle = item.DisplayTitle,
                IsPinned = item.IsPinned,
                PinOrder = item.PinOrder,
                PlainText = item.PlainText,
                Html = item.Html,
                CaptureFlags = item.CaptureFlags,
                ImageBlobId = item.ImageBlobId,
                ThumbBlobId = item.ThumbBlobId,
                ThumbRelativePath = item.ThumbRelativePath,
                ImageRelativePath = item.ImageRelativePath,
                ImageWidth = item.ImageWidth,
                ImageHeight = item.ImageHeight,
                FileEntries = item.FileEntries,
                LinkHost = item.LinkHost,
                LinkTitle = item.LinkTitle
            });

            EnforceMaxItemsCore(_license.MaxItems);
            return true;
        }
    }

    public bool TryDelete(string uuid)
    {
        // Every item with this Uuid is removed. The result is true if at least one was found.
        lock (_lock) return _items.RemoveAll(i => i.Uuid == uuid) > 0;
    }

    public void Clear(bool keepPinned)
    {
        lock (_lock)
        {
            if (keepPinned)
                _items.RemoveAll(i => !i.IsPinned);
            else
                _items.Clear();
        }
    }

    public void EnforceMaxItems(int maxItems)
    {
        // A negative limit is treated as 0, which removes every unpinned item.
        if (maxItems < 0) maxItems = 0;
        lock (_lock) EnforceMaxItemsCore(maxItems);
    }

    public int PurgeExpiredNonPinned(DateTimeOffset now, int? maxAgeDays)
    {
        if (maxAgeDays is null or <= 0) return 0;
        // The 24L makes the arithmetic long. For 30 days, 30 × 86,400,000 = 2,592,000,000 ms,
        // which is above int.MaxValue.
        var cutoffMs = now.ToUnixTimeMilliseconds() - maxAgeDays.Value * 24L * 60 * 60 * 1000;
        lock (_lock)
        {
            // Uuids are collected first so the list is not changed while the query enumerates it.
            // Items that share a Uuid are removed together and counted once.
            var removeIds = _items
                .Where(i => !i.IsPinned && i.LastUsedAtMs < cutoffMs)
                .Select(i => i.Uuid)
                .ToList();
            var removed = 0;
            foreach (var id in removeIds)
            {
                if (_items.RemoveAll(i => i.Uuid == id) > 0)
                    removed++;
            }

            return removed;
        }
    }

    private void EnforceMaxItemsCore(int maxItems)
    {
        // Pinned items are never trimmed, so Count can stay above maxItems once only pinned items
        // remain.
        while (_items.Count > maxItems)
        {
            var oldest = _items
                .Where(i => !i.IsPinned)
                .OrderBy(i => i.LastUsedAtMs)
                .FirstOrDefault();
            if (oldest is null)
                break;
            _items.Remove(oldest);
        }
    }

    public bool SetPinned(string uuid, bool pinned)
    {
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Uuid == uuid);
            if (item is null)
                return false;
            item.IsPinned = pinned;
            // A newly pinned item goes after the current highest PinOrder. With existing orders 1
            // and 3 it gets 4, and with none it gets 1. An item that already has a PinOrder keeps
            // it, and unpinning leaves it in place.
            if (pinned && item.PinOrder is null)
            {
                var maxOrder = _items.Where(i => i.IsPinned).Select(i => i.PinOrder ?? 0).DefaultIfEmpty(0).Max();
                item.PinOrder = maxOrder + 1;
            }

            return true;
        }
    }

    public bool SetDisplayTitle(string uuid, string? displayTitle)
    {
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Uuid == uuid);
            if (item is null)
                return false;
            // A blank title is stored as null rather than as whitespace.
            item.DisplayTitle = string.IsNullOrWhiteSpace(displayTitle) ? null : displayTitle.Trim();
            return true;
        }
    }

    /// <summary>Delegates to <see cref="ContentHasher"/>.</summary>
    public static string HashText(string text) => ContentHasher.HashText(text);

    private static bool MatchesFilter(ClipItem i, SearchFilter? f)
    {
        // An empty filter is treated as no filter, so every item matches.
        f = SearchFilter.OrNull(f);
        return f is null || f.Matches(i);
    }
}
