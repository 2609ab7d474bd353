using System.Security.Cryptography;
using Copier.Core.Licensing;

namespace Copier.Core.Storage;

public enum StorageOpenResult
{
    Ok,
    KeyUnavailable,
    HistoryUnreadable,
    DatabaseFailed
}

public sealed class StorageOpenReport
{
    public StorageOpenResult Result { get; init; }
    public bool IsOk => Result == StorageOpenResult.Ok;

    /// <summary>The message shown to the user when the history could not be opened.</summary>
    public string? UserMessageZh { get; init; }
}

public sealed class StorageOpenAttempt
{
    public required StorageOpenReport Report { get; init; }
    public IHistoryRepository? Repository { get; init; }

    /// <summary>Seals the history again when disposed.</summary>
    public IDisposable? Disposable { get; init; }

    public BlobStore? Blobs { get; init; }
}

/// <summary>
/// Opens the history sealed at rest: the master key from <see cref="MasterKeyStore"/>, the sealed
/// file unsealed to the working database, and an <see cref="EncryptedHistorySession"/> that seals
/// it again on dispose.
/// </summary>
public static class StorageBootstrap
{
    public const string DbFileName = "history.db";

    public static string DefaultDbPath(string dataDir) => Path.Combine(dataDir, DbFileName);

    /// <summary>Never throws: a failure comes back as a report with a message for the user.</summary>
    public static StorageOpenAttempt Open(string dbPath, ILicenseGate license, string? blobDirOverride = null, IKeyProtector? keyProtector = null)
    {
        var dataDir = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        byte[] key;
        try
        {
            key = new MasterKeyStore(dataDir, keyProtector).LoadOrCreate();
        }
        catch (Exception ex)
        {
            return Failed(StorageOpenResult.KeyUnavailable, "无法读取本机历史记录的加密密钥。", ex);
        }

        var encPath = EncryptedDbFile.EncPathFor(dbPath);
        try
        {
            // A plain working file is left only when the last seal failed; it is newer than the
            // sealed copy, so it is kept.
            if (!EncryptedDbFile.LooksLikePlainSqliteFile(dbPath) && File.Exists(encPath))
                EncryptedDbFile.UnsealToWorking(encPath, dbPath, key);
        }
        catch (Exception ex)
        {
            CryptographicOperations.ZeroMemory(key);
            return Failed(StorageOpenResult.HistoryUnreadable, "加密的历史记录无法解密（密钥不符或文件已损坏）。", ex);
        }

        try
        {
            var repo = new SqliteHistoryRepository(dbPath, license);
            var session = new EncryptedHistorySession(repo, dbPath, encPath, key);
            return new StorageOpenAttempt
            {
                Report = new StorageOpenReport { Result = StorageOpenResult.Ok },
                Repository = repo,
                Disposable = session,
                Blobs = new BlobStore(blobDirOverride ?? Path.Combine(dataDir, "blobs")),
            };
        }
        catch (Exception ex)
        {
            return Failed(StorageOpenResult.DatabaseFailed, "无法打开本地历史数据库。", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>History kept in memory only, lost on exit.</summary>
    public static IHistoryRepository CreateSessionMemory(ILicenseGate license) => new InMemoryHistoryRepository(license);

    private static StorageOpenAttempt Failed(StorageOpenResult result, string message, Exception ex) =>
        new()
        {
            Report = new StorageOpenReport
            {
                Result = result,
                UserMessageZh = message + "\n" + ex.Message,
            },
        };
}
