/*
 * Loads the per-user 32-byte master key from a sealed file in the data directory, or creates one
 * on first use. The key is sealed by the given IKeyProtector, which defaults to DPAPI. Read, write
 * and length errors are reported as StorageCryptoException.
 */
using System.Security.Cryptography;

namespace Copier.Core.Storage;

/// <summary>
/// Loads or creates the per-user master key, sealing it with
/// <see cref="IKeyProtector"/> (Windows DPAPI by default). Never logs key bytes.
/// </summary>
public sealed class MasterKeyStore
{
    public const string FileName = "master.key.dpapi";

    /// <summary>Master key length: 256 bits (32 bytes).</summary>
    public const int KeySizeBytes = 32;

    private readonly string _path;
    private readonly IKeyProtector _protector;

    public MasterKeyStore(string dataDir, IKeyProtector? protector = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        // The directory is created up front so that the later temp-file write has somewhere to go.
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, FileName);
        // With no protector given, construction throws on platforms other than Windows.
        _protector = protector ?? CreateDefaultProtector();
    }

    private static IKeyProtector CreateDefaultProtector()
    {
        if (!OperatingSystem.IsWindows())
            throw new StorageCryptoException(
                "Default master-key protector (DPAPI) requires Windows.");
        return new DpapiKeyProtector();
    }

    public string KeyPath => _path;

    /// <summary>Returns a 32-byte master key; creates and seals a new key if needed.</summary>
    public byte[] LoadOrCreate()
    {
        if (File.Exists(_path))
            return Load();

        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        try
        {
            PersistSealed(key);
            return key;
        }
        catch
        {
            // The fresh key is wiped before rethrowing, so the unsealed bytes do not stay in
            // memory after a failed save.
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    /// <summary>Loads an existing key; throws <see cref="StorageCryptoException"/> if missing or corrupt.</summary>
    public byte[] Load()
    {
        if (!File.Exists(_path))
            throw new StorageCryptoException("Master key file is missing: " + _path);

        byte[] sealed_;
        try
        {
            sealed_ = File.ReadAllBytes(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new StorageCryptoException("Cannot read master key file.", ex);
        }

        // Exceptions from Unprotect are not caught here and reach the caller unwrapped.
        var key = _protector.Unprotect(sealed_);
        // A key of the wrong length is wiped before throwing, so that no partial or oversized key
        // is returned.
        if (key.Length != KeySizeBytes)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new StorageCryptoException(
                $"Master key has invalid length ({key.Length}); expected {KeySizeBytes}.");
        }

        return key;
    }

    private void PersistSealed(byte[] key)
    {
        var sealed_ = _protector.Protect(key);
        // The sealed bytes go to a sibling temp file and are then moved into place. With overwrite
        // false, an existing key file makes the Move throw instead of replacing the key, and the
        // failure is wrapped below.
        var temp = _path + ".tmp";

        try
        {
            File.WriteAllBytes(temp, sealed_);
            File.Move(temp, _path, overwrite: false);
        }
        catch (Exception ex)
        {
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
                // best effort
            }

            // StorageCryptoException passes through unchanged, and any other error is wrapped with
            // the original as inner exception.
            if (ex is StorageCryptoException)
                throw;
            throw new StorageCryptoException("Cannot write sealed master key.", ex);
        }
    }
}
