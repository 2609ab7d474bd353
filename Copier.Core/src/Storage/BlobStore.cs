namespace Copier.Core.Storage;

/// <summary>Where a blob landed: its id and its path under the store's folder.</summary>
public sealed record BlobMeta(string Id, string RelativePath);

/// <summary>
/// Image and thumbnail files under one folder, one sub-folder per kind. The preview and the paste
/// port read them back from disk by their relative path.
/// </summary>
public sealed class BlobStore
{
    private readonly string _root;

    public BlobStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _root = Path.GetFullPath(directory);
        Directory.CreateDirectory(_root);
    }

    /// <summary>Writes the bytes once per content: the same bytes of the same kind share one file.</summary>
    public BlobMeta Put(byte[] bytes, string kind, string extension)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var id = kind + "_" + Capture.ContentHasher.HashBytes(bytes);
        var relative = Path.Combine(kind, id + extension);
        var absolute = GetAbsolutePath(relative);
        if (!File.Exists(absolute))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            var tmp = absolute + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, absolute, overwrite: true);
        }

        return new BlobMeta(id, relative);
    }

    public string GetAbsolutePath(string relativePath) => Path.Combine(_root, relativePath);
}
