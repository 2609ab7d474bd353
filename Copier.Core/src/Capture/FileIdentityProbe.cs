/*
 * Holds an immutable, value-compared snapshot of a path's existence, directory flag, optional size
 * and optional content hash.
 */
namespace Copier.Core.Capture
{
    public readonly record struct FileIdentityProbe(string Path, long? SizeBytes, string? ContentSha256, bool Exists, bool IsDirectory);
}
