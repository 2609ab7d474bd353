/*
 * Seals and unseals bytes with Windows DPAPI under the current user's scope, mixing in a fixed
 * entropy value that both directions share. Platform crypto failures are rethrown as
 * StorageCryptoException with the original as inner exception.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Copier.Core.Storage;

/// <summary>Windows DPAPI (CurrentUser) — primary origin-store path for the wrapped master key file.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyProtector : IKeyProtector
{
    /// <summary>
    /// Both Protect and Unprotect pass this same entropy, so data sealed with any other entropy
    /// value fails to unprotect here.
    /// </summary>
    private static readonly byte[] PurposeEntropy = "Copier.MasterKey.v1"u8.ToArray();

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        try
        {
            return ProtectedData.Protect(plaintext.ToArray(), PurposeEntropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            throw new StorageCryptoException("DPAPI could not seal the master key for this Windows user.", ex);
        }
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData)
    {
        try
        {
            // Data sealed by a different Windows user, or altered bytes, fail here and are mapped
            // to the error below.
            return ProtectedData.Unprotect(protectedData.ToArray(), PurposeEntropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or FormatException)
        {
            throw new StorageCryptoException("DPAPI could not unseal the master key (wrong user or corrupted key file).", ex);
        }
    }
}
