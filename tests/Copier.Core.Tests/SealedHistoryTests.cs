/*
 * Covers the encrypted storage lifecycle through StorageBootstrap.Open. Disposing the attempt's
 * Disposable seals the database into an encrypted file and removes the plain one, and the next
 * open restores it. Keys come from an XorKeyProtector built from a pad byte, so a different pad
 * behaves as a wrong key. Open failures show up as a report result with no repository, rather than
 * as exceptions.
 */
using System.Text;
using Copier.Core.Licensing;
using Copier.Core.Storage;

namespace Copier.Core.Tests;

public class SealedHistoryTests
{
    private static StorageOpenAttempt Open(TempDir dir, byte pad = 0x5A) =>
        StorageBootstrap.Open(StorageBootstrap.DefaultDbPath(dir.Path), new LicenseGate(), keyProtector: new XorKeyProtector(pad));

    private static void WriteHistoryAndClose(TempDir dir, string text)
    {
        var attempt = Open(dir);
        // The report's message becomes the assert text if opening fails.
        Assert.True(attempt.Report.IsOk, attempt.Report.UserMessageZh);
        Assert.True(attempt.Repository!.TryUpsert(Clips.Text(text, 1), out _));
        attempt.Disposable!.Dispose();
    }

    [Fact]
    public void HistoryIsSealedOnCloseAndRestoredByTheNextOpen()
    {
        using var dir = new TempDir();
        WriteHistoryAndClose(dir, "top secret clip");

        var dbPath = StorageBootstrap.DefaultDbPath(dir.Path);
        var encPath = EncryptedDbFile.EncPathFor(dbPath);
        // After closing, only the sealed file remains, and the clip text does not appear in it as
        // UTF-8.
        Assert.False(File.Exists(dbPath));
        Assert.True(EncryptedDbFile.LooksLikeSealedDbFile(encPath));
        Assert.DoesNotContain("top secret clip", Encoding.UTF8.GetString(File.ReadAllBytes(encPath)));

        var again = Open(dir);
        Assert.Equal(StorageOpenResult.Ok, again.Report.Result);
        Assert.NotNull(again.Blobs);
        Assert.Equal("top secret clip", Assert.Single(again.Repository!.Search("secret")).PlainText);
        again.Disposable!.Dispose();
    }

    [Fact]
    public void AWrongKeyOrAChangedByteIsRefusedWithAReport()
    {
        using var dir = new TempDir();
        WriteHistoryAndClose(dir, "clip");
        var encPath = EncryptedDbFile.EncPathFor(StorageBootstrap.DefaultDbPath(dir.Path));

        var wrongKey = Open(dir, pad: 0x11);
        Assert.Equal(StorageOpenResult.HistoryUnreadable, wrongKey.Report.Result);
        Assert.Null(wrongKey.Repository);
        Assert.False(string.IsNullOrEmpty(wrongKey.Report.UserMessageZh));

        var bytes = File.ReadAllBytes(encPath);
        // Flipping the last byte makes the sealed file unreadable at open, and AesGcmEnvelope.Open
        // throws StorageCryptoException on those bytes.
        bytes[^1] ^= 1;
        File.WriteAllBytes(encPath, bytes);
        Assert.Equal(StorageOpenResult.HistoryUnreadable, Open(dir).Report.Result);
        Assert.Throws<StorageCryptoException>(() => AesGcmEnvelope.Open(new byte[32], bytes, AesGcmEnvelope.DbMagic));
    }

    [Fact]
    public void AWorkingFileLeftByAFailedSealIsKeptOverTheOlderSealedCopy()
    {
        using var dir = new TempDir();
        WriteHistoryAndClose(dir, "sealed clip");
        var attempt = Open(dir);
        attempt.Repository!.TryUpsert(Clips.Text("newer clip", 2), out _);
        ((SqliteHistoryRepository)attempt.Repository).Dispose();

        var again = Open(dir);
        Assert.Equal(new[] { "newer clip", "sealed clip" }, again.Repository!.Search("clip").Select(i => i.PlainText));
        again.Disposable!.Dispose();
    }

    [Fact]
    public void ACorruptMasterKeyFileIsReportedNotThrown()
    {
        using var dir = new TempDir();
        // A five-byte master key file yields KeyUnavailable and no repository.
        File.WriteAllBytes(Path.Combine(dir.Path, MasterKeyStore.FileName), new byte[5]);
        var attempt = Open(dir);
        Assert.Equal(StorageOpenResult.KeyUnavailable, attempt.Report.Result);
        Assert.Null(attempt.Repository);
    }
}
