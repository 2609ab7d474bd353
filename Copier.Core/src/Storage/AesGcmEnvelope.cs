/*
 * Seal encrypts with AES-GCM into one buffer and Open reverses it. Both use the caller's key and
 * magic, and both turn crypto and argument errors into StorageCryptoException. IsSealed is the
 * cheap check that Open also runs first. IsSqlitePlaintextHeader tells a plain working database
 * apart from a sealed file.
 */
using System.Security.Cryptography;

namespace Copier.Core.Storage;

/// <summary>
/// Sealed file layout: magic (8) | version (1) | nonce (12) | tag (16) | ciphertext. The 9-byte
/// prefix is authenticated with the ciphertext, so a changed byte anywhere fails to open.
/// </summary>
public static class AesGcmEnvelope
{
    private const byte Version = 1;
    /// <summary>
    /// Sums to 37 bytes; a 100-byte plaintext seals to 137 bytes, because GCM ciphertext is as long
    /// as the plaintext.
    /// </summary>
    internal const int HeaderLength = MagicLength + 1 + NonceLength + TagLength;
    private const int MagicLength = 8;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    public static ReadOnlySpan<byte> DbMagic => "CPRDBv1\0"u8;

    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> magic)
    {
        var output = new byte[HeaderLength + plaintext.Length];
        magic.CopyTo(output);
        output[MagicLength] = Version;
        // A fresh random nonce on each seal, so the same key is never used twice with one nonce
        // across repeated seals.
        var nonce = output.AsSpan(MagicLength + 1, NonceLength);
        RandomNumberGenerator.Fill(nonce);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            // The magic and version bytes are passed as associated data, so they are checked by
            // the tag but not encrypted.
            aes.Encrypt(nonce, plaintext, output.AsSpan(HeaderLength), output.AsSpan(MagicLength + 1 + NonceLength, TagLength), output.AsSpan(0, MagicLength + 1));
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new StorageCryptoException("Cannot seal history data.", ex);
        }

        return output;
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> magic)
    {
        if (!IsSealed(sealedData, magic))
            throw new StorageCryptoException("Not a sealed history file.");
        // Ciphertext length is everything after the 37-byte header.
        var plain = new byte[sealedData.Length - HeaderLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(
                sealedData.Slice(MagicLength + 1, NonceLength),
                sealedData[HeaderLength..],
                sealedData.Slice(MagicLength + 1 + NonceLength, TagLength),
                plain,
                sealedData[..(MagicLength + 1)]);
            return plain;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Wipes any partly decrypted bytes before the error is raised.
            CryptographicOperations.ZeroMemory(plain);
            throw new StorageCryptoException("Sealed history cannot be opened: wrong key or the file was changed.", ex);
        }
    }

    /// <summary>
    /// The magic must be exactly 8 bytes and the version must match; shorter data is never sealed.
    /// </summary>
    public static bool IsSealed(ReadOnlySpan<byte> data, ReadOnlySpan<byte> magic) =>
        magic.Length == MagicLength
        && data.Length >= HeaderLength
        && data[..MagicLength].SequenceEqual(magic)
        && data[MagicLength] == Version;

    public static bool IsSqlitePlaintextHeader(ReadOnlySpan<byte> head) =>
        head.Length >= 16 && head[..16].SequenceEqual("SQLite format 3\0"u8);
}
