/*
 * Converts between a plaintext working SQLite file and its sealed copy at the working path plus
 * ".enc", and keeps a plaintext snapshot at the working path plus ".bak". Unsealing reads the
 * sealed file, opens it with AesGcmEnvelope under DbMagic and writes the plaintext atomically.
 * Sealing reads the working file in shared mode, refuses an empty file, seals it and writes it
 * atomically. Both paths clear the plaintext buffer when done. The two header sniffers return
 * false on any failure instead of throwing.
 */
namespace Copier.Core.Storage;

/// <summary>
/// 평문 워킹 SQLite DB와 봉인 파일(<c>.enc</c>) 사이를 변환한다.
/// 평문 백업 복사본은 <c>.bak</c>에 남긴다.
/// </summary>
public static class EncryptedDbFile
{
    public const string EncSuffix = ".enc";
    public const string BakSuffix = ".bak";

    /// <summary>
    /// Example: "history.db" gives "history.db.enc"; BakPathFor gives "history.db.bak".
    /// </summary>
    public static string EncPathFor(string workingDbPath) => workingDbPath + EncSuffix;

    public static string BakPathFor(string workingDbPath) => workingDbPath + BakSuffix;

    public static bool LooksLikePlainSqliteFile(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[16];
            // A file shorter than 16 bytes yields false before the header check runs.
            return fs.Read(head) >= 16 && AesGcmEnvelope.IsSqlitePlaintextHeader(head);
        }
        catch
        {
            // A locked or unreadable file is reported as not plain rather than raising an error.
            return false;
        }
    }

    public static bool LooksLikeSealedDbFile(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[AesGcmEnvelope.HeaderLength];
            // The envelope header is the minimum length checked here; shorter files never count as
            // sealed.
            return fs.Read(head) >= AesGcmEnvelope.HeaderLength && AesGcmEnvelope.IsSealed(head, AesGcmEnvelope.DbMagic);
        }
        catch
        {
            return false;
        }
    }

    public static void UnsealToWorking(string encPath, string workingDbPath, ReadOnlySpan<byte> key)
    {
        byte[] sealedData;
        try
        {
            sealedData = File.ReadAllBytes(encPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new StorageCryptoException("Cannot read encrypted history file.", ex);
        }

        // Exceptions from Open are not wrapped here; they reach the caller, and no working file is
        // written.
        var plain = AesGcmEnvelope.Open(key, sealedData, AesGcmEnvelope.DbMagic);
        try
        {
            WriteAtomic(workingDbPath, plain);
        }
        finally
        {
            // The decrypted buffer is cleared even if the atomic write throws.
            Array.Clear(plain);
        }
    }

    public static void SealFromWorking(string workingDbPath, string encPath, ReadOnlySpan<byte> key)
    {
        if (!File.Exists(workingDbPath)) throw new StorageCryptoException("Working history database is missing; cannot seal.");

        // 다른 핸들이 아직 열려 있을 수 있어 공유 모드로 읽는다.
        byte[] plain;
        try
        {
            plain = ReadAllBytesShared(workingDbPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new StorageCryptoException("Cannot read working history database for seal.", ex);
        }

        try
        {
            // This check sits inside the try so the finally still clears the buffer.
            if (plain.Length == 0) throw new StorageCryptoException("Working history database is empty; refuse to seal.");
            var sealedData = AesGcmEnvelope.Seal(key, plain, AesGcmEnvelope.DbMagic);
            WriteAtomic(encPath, sealedData);
        }
        finally
        {
            Array.Clear(plain);
        }
    }

    private static byte[] ReadAllBytesShared(string path)
    {
        // ReadWrite and Delete sharing let the read succeed while another handle still has the
        // file open for writing or deletion.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>평문 DB 스냅숏을 <c>.bak</c>에 복사한다.</summary>
    public static void BackupPlain(string workingDbPath)
    {
        if (!File.Exists(workingDbPath)) return;
        var bak = BakPathFor(workingDbPath);
        // An existing snapshot is overwritten; a missing working file makes this a no-op.
        File.Copy(workingDbPath, bak, true);
    }

    public static void TryDeleteWorkingSidecars(string workingDbPath)
    {
        // The working DB and SQLite's -wal, -shm and -journal sidecars are each deleted
        // independently, so one failure does not stop the rest.
        TryDelete(workingDbPath);
        TryDelete(workingDbPath + "-wal");
        TryDelete(workingDbPath + "-shm");
        TryDelete(workingDbPath + "-journal");
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Data goes to a ".tmp" sibling first, and the target path is only replaced by the move
        // once the full write has finished.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Delete errors are swallowed, so cleanup is best-effort and callers get no signal.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }
}
