/*
 * Keeps a repository open over the plaintext working database for a session, together with a
 * private copy of the 32-byte master key. Dispose runs once and tears down in order: WAL flush,
 * repository dispose, pool clearing, then sealing to the encrypted path and deleting the working
 * file and sidecars. The key copy is zeroed whatever happens, and a sealing or deletion failure is
 * rethrown only after that.
 */
using Microsoft.Data.Sqlite;

namespace Copier.Core.Storage;

/// <summary>
/// 세션 동안 평문 워킹 SQLite를 연다. Dispose 시 WAL 체크포인트 → 풀 정리 → 봉인 + 워킹 DB 파일만 삭제한다.
/// .bak 스냅숏은 여기서 지우지 않는다.
/// </summary>
public sealed class EncryptedHistorySession : IDisposable
{
    private readonly SqliteHistoryRepository _repo;
    private readonly string _workingDbPath;
    private readonly string _encPath;
    private readonly byte[] _key;
    private bool _disposed;

    public EncryptedHistorySession(SqliteHistoryRepository repo, string workingDbPath, string encPath, byte[] masterKey)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(encPath);
        ArgumentNullException.ThrowIfNull(masterKey);
        if (masterKey.Length != MasterKeyStore.KeySizeBytes) throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey));
        _workingDbPath = workingDbPath;
        _encPath = encPath;
        // Copying means zeroing this array on dispose leaves the caller's array untouched, and
        // later changes by the caller do not affect sealing.
        _key = masterKey.ToArray();
    }

    public SqliteHistoryRepository Repository => _repo;

    public void Dispose()
    {
        // A repeated Dispose returns at once, even if the first call threw.
        if (_disposed) return;
        _disposed = true;
        Exception? sealFailure = null;
        try
        {
            try
            {
                _repo.FlushWal();
            }
            catch
            {
                // checkpoint 일부 실패는 연결 정리 이후에도 봉인 경로로 이어갈 수 있도록 삼킴
            }

            // If this throws, sealing is skipped, the key is still zeroed and the exception
            // propagates.
            _repo.Dispose();
            try
            {
                // This clears every Microsoft.Data.Sqlite pool in the process, so no pooled
                // connection keeps the working file open during sealing.
                SqliteConnection.ClearAllPools();
            }
            catch
            {
                // ignore
            }

            try
            {
                EncryptedDbFile.SealFromWorking(_workingDbPath, _encPath, _key);
                // Working files are deleted only after sealing succeeds; on failure the plaintext
                // stays on disk.
                EncryptedDbFile.TryDeleteWorkingSidecars(_workingDbPath);
            }
            catch (Exception ex)
            {
                sealFailure = ex;
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(_key);
        }

        if (sealFailure is not null) throw sealFailure;
    }
}
