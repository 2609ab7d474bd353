/*
 * Runs every history-repository behaviour against each kind from Repos.Kinds. Before asserting, it
 * reopens the repository from the same directory, so persisted state is checked rather than only
 * memory. Covered are the Free-tier cap, which evicts the least recently used items but never a
 * pinned one, merging of identical content, case-insensitive search with filters, pin, rename,
 * delete and clear, age-based purge, and the higher cap that a lifetime license grants.
 */
using Copier.Core.Licensing;
using Copier.Core.Models;
using Copier.Core.Storage;

namespace Copier.Core.Tests;

public class RepositoryTests
{
    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void FreeTierKeepsTenEvictingTheLeastRecentlyUsedButNeverAPin(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        // Thirteen items against a cap of FreeMaxItems. t0 is oldest but pinned, and t1 to t12 get
        // LastUsedAtMs 10 to 120. The oldest unpinned items t1, t2 and t3 are evicted, leaving t12
        // down to t4 plus the pin.
        var first = Clips.Text("t0", 0);
        repo.TryUpsert(first, out _);
        repo.SetPinned(first.Uuid, true);
        for (var i = 1; i <= 12; i++)
            Assert.True(repo.TryUpsert(Clips.Text("t" + i, i * 10), out _));

        repo = Repos.Reopen(repo, dir);
        Assert.Equal(LicenseGate.FreeMaxItems, repo.Count);
        Assert.Equal("t0", Assert.Single(repo.ListPinned()).PlainText);
        Assert.Equal(Enumerable.Range(4, 9).Reverse().Select(i => "t" + i), repo.ListRecent().Select(i => i.PlainText));
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void CapRejectsWhenEveryItemIsPinned(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        for (var i = 0; i < LicenseGate.FreeMaxItems; i++)
        {
            var item = Clips.Text("p" + i, i);
            repo.TryUpsert(item, out _);
            repo.SetPinned(item.Uuid, true);
        }

        // With every slot pinned there is nothing to evict, so the insert is refused with a reason
        // and all pins persist.
        Assert.False(repo.TryUpsert(Clips.Text("new", 100), out var reason));
        Assert.NotNull(reason);
        Assert.Equal(LicenseGate.FreeMaxItems, Repos.Reopen(repo, dir).ListPinned().Count);
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void SameContentIsOneItemRefreshedNotDuplicated(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        var original = Clips.Text("same", 1);
        repo.TryUpsert(original, out _);
        repo.SetDisplayTitle(original.Uuid, "  kept title ");
        repo.TryUpsert(Clips.Text("other", 2), out _);
        // Identical text reuses the original Uuid and moves LastUsedAtMs to 3. The title stays as
        // set, trimmed to "kept title", so the count stays 2.
        repo.TryUpsert(Clips.Text("same", 3), out _);

        repo = Repos.Reopen(repo, dir);
        Assert.Equal(2, repo.Count);
        var top = repo.ListRecent()[0];
        Assert.Equal(original.Uuid, top.Uuid);
        Assert.Equal(3, top.LastUsedAtMs);
        Assert.Equal("kept title", top.DisplayTitle);
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void SearchMatchesAnyFieldIgnoringCaseAndFiltersByType(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        repo.TryUpsert(Clips.Text("Hello World", 1, source: "notepad"), out _);
        repo.TryUpsert(Clips.Text("#FF0000", 2, ClipItemType.Color), out _);
        repo.TryUpsert(Clips.Text("https://example.com/world", 3, flags: CaptureFlags.IsLink), out _);
        var renamed = Clips.Text("zzz", 4);
        repo.TryUpsert(renamed, out _);
        repo.SetDisplayTitle(renamed.Uuid, "My WORLD note");

        repo = Repos.Reopen(repo, dir);
        // The query is trimmed and matched case-insensitively against text, link and display
        // title, giving 3 hits. It also matches source app, so "NOTEPAD" finds one item. The
        // SourceApp filter needs the whole name, so "note" finds nothing.
        Assert.Equal(3, repo.Search(" world ").Count);
        Assert.Single(repo.Search("NOTEPAD"));
        Assert.Equal("#FF0000", Assert.Single(repo.Search("", new SearchFilter { ItemType = ClipItemType.Color })).PlainText);
        Assert.Equal("https://example.com/world", Assert.Single(repo.Search("world", new SearchFilter { RequireLink = true })).PlainText);
        Assert.Empty(repo.ListRecent(new SearchFilter { SourceApp = "note" }));
        Assert.Single(repo.ListRecent(new SearchFilter { SourceApp = "NotePad" }));
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void PinDeleteRenameAndClear(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        var a = Clips.Text("a", 1);
        var b = Clips.Text("b", 2);
        var c = Clips.Text("c", 3);
        foreach (var item in new[] { a, b, c })
            repo.TryUpsert(item, out _);

        Assert.True(repo.SetPinned(c.Uuid, true));
        Assert.True(repo.SetPinned(a.Uuid, true));
        // A whitespace-only title is still accepted. An unknown Uuid and a second delete both
        // return false.
        Assert.True(repo.SetDisplayTitle(b.Uuid, "   "));
        Assert.False(repo.SetPinned("missing", true));
        Assert.True(repo.TryDelete(b.Uuid));
        Assert.False(repo.TryDelete(b.Uuid));

        repo = Repos.Reopen(repo, dir);
        // Pinned items list in the order they were pinned, c before a. ListRecent leaves them out,
        // so it is empty.
        Assert.Equal(new[] { "c", "a" }, repo.ListPinned().Select(i => i.PlainText));
        Assert.Empty(repo.ListRecent());

        repo.SetPinned(c.Uuid, false);
        // Unpinning c first means Clear(keepPinned: true) removes it while a survives;
        // Clear(keepPinned: false) then removes a as well.
        repo.Clear(keepPinned: true);
        repo = Repos.Reopen(repo, dir);
        Assert.Equal("a", Assert.Single(repo.Search("")).PlainText);
        repo.Clear(keepPinned: false);
        Assert.Equal(0, Repos.Reopen(repo, dir).Count);
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void AgePurgeRemovesOnlyOldUnpinnedItems(string kind)
    {
        using var dir = new TempDir();
        var repo = Repos.Create(kind, dir);
        // Now is day 100 in Unix milliseconds. The items are 40 days old and pinned, 31 days old,
        // and 29 days old. A null age purges nothing, and 30 days removes only the 31-day item.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(100L * 24 * 60 * 60 * 1000);
        var day = 24L * 60 * 60 * 1000;
        var oldPinned = Clips.Text("old pinned", now.ToUnixTimeMilliseconds() - 40 * day);
        repo.TryUpsert(oldPinned, out _);
        repo.SetPinned(oldPinned.Uuid, true);
        repo.TryUpsert(Clips.Text("old", now.ToUnixTimeMilliseconds() - 31 * day), out _);
        repo.TryUpsert(Clips.Text("recent", now.ToUnixTimeMilliseconds() - 29 * day), out _);

        Assert.Equal(0, repo.PurgeExpiredNonPinned(now, null));
        Assert.Equal(1, repo.PurgeExpiredNonPinned(now, 30));
        repo = Repos.Reopen(repo, dir);
        Assert.Equal(new[] { "old pinned", "recent" }, repo.Search("").Select(i => i.PlainText));
    }

    [Theory]
    [MemberData(nameof(Repos.Kinds), MemberType = typeof(Repos))]
    public void LifetimeLicenseRaisesTheCap(string kind)
    {
        using var dir = new TempDir();
        var license = new LicenseGate();
        var repo = Repos.Create(kind, dir, license);
        // The lifetime cap is raised on the shared gate after the repository exists, and the
        // repository honours it, so all 30 items stay. EnforceMaxItems then trims down to the Free
        // cap on demand.
        license.ApplyLifetime(50);
        for (var i = 0; i < 30; i++)
            repo.TryUpsert(Clips.Text("x" + i, i), out _);
        repo = Repos.Reopen(repo, dir, license);
        Assert.Equal(30, repo.Count);

        repo.EnforceMaxItems(LicenseGate.FreeMaxItems);
        Assert.Equal(LicenseGate.FreeMaxItems, Repos.Reopen(repo, dir, license).Count);
    }
}
