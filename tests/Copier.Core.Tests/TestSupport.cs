using Copier.Core.Licensing;
using Copier.Core.Models;
using Copier.Core.Storage;

namespace Copier.Core.Tests;

internal sealed class TempDir : IDisposable
{
    public TempDir() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "copier-tests", Guid.NewGuid().ToString("N"));

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Stands in for DPAPI: XOR with a pad, so another pad unseals to a wrong key.</summary>
internal sealed class XorKeyProtector(byte pad) : IKeyProtector
{
    public byte[] Protect(ReadOnlySpan<byte> plaintext) => plaintext.ToArray().Select(b => (byte)(b ^ pad)).ToArray();

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData) => Protect(protectedData);
}

internal static class Clips
{
    public static ClipItem Text(string text, long at, ClipItemType type = ClipItemType.Text, string? source = null, CaptureFlags flags = CaptureFlags.None) => new()
    {
        Uuid = Guid.NewGuid().ToString("N"),
        CreatedAtMs = at,
        UpdatedAtMs = at,
        LastUsedAtMs = at,
        ItemType = type,
        ContentHash = text,
        PlainText = text,
        PreviewText = text,
        SourceApp = source,
        CaptureFlags = flags,
    };
}

/// <summary>Both repositories, so each rule is checked on the in-memory and the SQLite one.</summary>
public static class Repos
{
    public static TheoryData<string> Kinds => new() { "memory", "sqlite" };

    internal static IHistoryRepository Create(string kind, TempDir dir, ILicenseGate? license = null)
    {
        license ??= new LicenseGate();
        return kind == "memory"
            ? new InMemoryHistoryRepository(license)
            : new SqliteHistoryRepository(dir.File("history.db"), license);
    }

    /// <summary>The SQLite one is closed and opened again, so what a test reads next came from the file.</summary>
    internal static IHistoryRepository Reopen(IHistoryRepository repo, TempDir dir, ILicenseGate? license = null)
    {
        if (repo is not SqliteHistoryRepository sqlite)
            return repo;
        sqlite.Dispose();
        return Create("sqlite", dir, license);
    }
}
