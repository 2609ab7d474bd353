/*
 * Contract for clip history stores. SqliteHistoryRepository forwards every member to an in-memory
 * working set and writes each change through to its file.
 */
using Copier.Core.Models;

namespace Copier.Core.Storage;

/// <summary>Clip history: de-duplicated by content hash, capped by the licence, pinned items never evicted.</summary>
public interface IHistoryRepository
{
    int Count { get; }
    IReadOnlyList<ClipItem> ListPinned(SearchFilter? filter = null);
    IReadOnlyList<ClipItem> ListRecent(SearchFilter? filter = null);
    IReadOnlyList<ClipItem> Search(string query, SearchFilter? filter = null);
    /// <summary>
    /// False with a reason when the item is not stored.
    /// </summary>
    bool TryUpsert(ClipItem item, out string? rejectReason);
    bool TryDelete(string uuid);
    void Clear(bool keepPinned);
    void EnforceMaxItems(int maxItems);
    int PurgeExpiredNonPinned(DateTimeOffset now, int? maxAgeDays);
    bool SetPinned(string uuid, bool pinned);
    bool SetDisplayTitle(string uuid, string? displayTitle);
}
