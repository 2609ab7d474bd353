/*
 * Keeps an InMemoryHistoryRepository as the working set and mirrors it into a clip_items table of
 * JSON rows. Reads go straight to the working set. Every write takes _lock, applies the change in
 * memory, and then calls Persist inside one SQLite transaction. _stored records which uuids have
 * rows, so Persist can delete the rows of dropped items without reading the table.
 */
using System.Text.Json;
using Copier.Core.Licensing;
using Copier.Core.Models;
using Microsoft.Data.Sqlite;

namespace Copier.Core.Storage;

/// <summary>
/// History kept in a SQLite file, one row per item. The rules (de-duplication, cap, pins, search,
/// purge) are those of <see cref="InMemoryHistoryRepository"/>, which holds the working set; every
/// change it makes is written through to the file.
/// </summary>
public sealed class SqliteHistoryRepository : IHistoryRepository, IDisposable
{
    private readonly InMemoryHistoryRepository _items;
    private readonly SqliteConnection _db;
    /// <summary>
    /// Uuids known to have a row, kept in step with the table by the load loop and by Persist.
    /// </summary>
    private readonly HashSet<string> _stored = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public SqliteHistoryRepository(string dbPath, ILicenseGate license)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        _items = new InMemoryHistoryRepository(license);
        // Pooling is off, so Dispose closes the file instead of leaving the connection in a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        _db.Open();
        // Writes go to a side log until a checkpoint; FlushWal folds them back into the main file.
        Execute("PRAGMA journal_mode=WAL;");
        Execute("CREATE TABLE IF NOT EXISTS clip_items (uuid TEXT PRIMARY KEY, last_used_at_ms INTEGER NOT NULL, item_json TEXT NOT NULL);");

        var rows = new List<ClipItem>();
        using (var cmd = _db.CreateCommand())
        {
            // Rows are replayed oldest-used first, so each later upsert is a more recently used
            // item.
            cmd.CommandText = "SELECT item_json FROM clip_items ORDER BY last_used_at_ms;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var item = JsonSerializer.Deserialize<ClipItem>(reader.GetString(0))!;
                rows.Add(item);
                _stored.Add(item.Uuid);
            }
        }

        // The replay goes through the working set's own rules and may reject or evict rows.
        // Persist(null) then deletes those rows without rewriting the ones that were kept.
        foreach (var row in rows)
            _items.TryUpsert(row, out _);
        Persist(null);
    }

    public int Count => _items.Count;

    public IReadOnlyList<ClipItem> ListPinned(SearchFilter? filter = null) => _items.ListPinned(filter);

    public IReadOnlyList<ClipItem> ListRecent(SearchFilter? filter = null) => _items.ListRecent(filter);

    public IReadOnlyList<ClipItem> Search(string query, SearchFilter? filter = null) => _items.Search(query, filter);

    public bool TryUpsert(ClipItem item, out string? rejectReason)
    {
        lock (_lock)
        {
            if (!_items.TryUpsert(item, out rejectReason))
                return false;
            // Writes each live item with the new item's content hash rather than looking up
            // item.Uuid. The same transaction deletes the rows of anything the upsert evicted.
            Persist(i => i.ContentHash == item.ContentHash);
            return true;
        }
    }

    public bool TryDelete(string uuid) => Change(() => _items.TryDelete(uuid));

    /// <summary>
    /// Clear and EnforceMaxItems pass no uuid, so Persist only deletes the rows of removed items.
    /// </summary>
    public void Clear(bool keepPinned) => Change(() => { _items.Clear(keepPinned); return true; });

    public void EnforceMaxItems(int maxItems) => Change(() => { _items.EnforceMaxItems(maxItems); return true; });

    public int PurgeExpiredNonPinned(DateTimeOffset now, int? maxAgeDays)
    {
        lock (_lock)
        {
            var removed = _items.PurgeExpiredNonPinned(now, maxAgeDays);
            Persist(null);
            return removed;
        }
    }

    /// <summary>
    /// Passing the uuid rewrites just that row after the pin or title changed in memory.
    /// </summary>
    public bool SetPinned(string uuid, bool pinned) => Change(() => _items.SetPinned(uuid, pinned), uuid);

    public bool SetDisplayTitle(string uuid, string? displayTitle) => Change(() => _items.SetDisplayTitle(uuid, displayTitle), uuid);

    /// <summary>Merges the WAL into the main file, so a copy of the file holds every write.</summary>
    public void FlushWal()
    {
        lock (_lock) Execute("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    public void Dispose()
    {
        lock (_lock) _db.Dispose();
    }

    /// <summary>
    /// The change and its persistence run under one lock, so the table and _stored see one writer
    /// at a time. A false result writes nothing.
    /// </summary>
    private bool Change(Func<bool> change, string? touchedUuid = null)
    {
        lock (_lock)
        {
            var changed = change();
            if (changed)
                Persist(touchedUuid is null ? null : i => i.Uuid == touchedUuid);
            return changed;
        }
    }

    /// <summary>Deletes the rows of items the working set no longer holds, then writes the touched ones.</summary>
    private void Persist(Func<ClipItem, bool>? touched)
    {
        // Whatever Search("") returns is taken as the full live set.
        var all = _items.Search("");
        var live = all.Select(i => i.Uuid).ToHashSet(StringComparer.Ordinal);
        using var tx = _db.BeginTransaction();
        // ToList takes a snapshot of the gone uuids, because the loop removes them from _stored.
        foreach (var gone in _stored.Where(u => !live.Contains(u)).ToList())
        {
            using var del = _db.CreateCommand();
            del.CommandText = "DELETE FROM clip_items WHERE uuid = $uuid;";
            del.Parameters.AddWithValue("$uuid", gone);
            del.ExecuteNonQuery();
            _stored.Remove(gone);
        }

        foreach (var item in touched is null ? Enumerable.Empty<ClipItem>() : all.Where(touched))
        {
            using var put = _db.CreateCommand();
            put.CommandText = "INSERT OR REPLACE INTO clip_items (uuid, last_used_at_ms, item_json) VALUES ($uuid, $lastUsed, $json);";
            put.Parameters.AddWithValue("$uuid", item.Uuid);
            put.Parameters.AddWithValue("$lastUsed", item.LastUsedAtMs);
            put.Parameters.AddWithValue("$json", JsonSerializer.Serialize(item));
            put.ExecuteNonQuery();
            _stored.Add(item.Uuid);
        }

        // Deletes and writes commit together; an exception before this point rolls both back when
        // tx is disposed.
        tx.Commit();
    }

    private void Execute(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
