namespace Copier.Core.Storage;

/// <summary>Seals and unseals the master key (DPAPI on Windows; tests pass their own).</summary>
public interface IKeyProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> protectedData);
}

/// <summary>A key or sealed file that cannot be read, written or trusted.</summary>
public sealed class StorageCryptoException : Exception
{
    public StorageCryptoException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
