using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Copier.Core.Capture;

/// <summary>Content hashes (lowercase SHA-256 hex) used to de-duplicate history items.</summary>
public static class ContentHasher
{
    public static string HashText(string text) => HashBytes(Encoding.UTF8.GetBytes(text ?? ""));

    public static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string HashFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Probes each non-blank path in order. Regular files up to <paramref name="maxContentHashBytes"/>
    /// get a content hash; larger files, folders, missing or unreadable paths get none.
    /// </summary>
    public static IReadOnlyList<FileIdentityProbe> ProbeFileIdentities(IEnumerable<string?> paths, long maxContentHashBytes)
    {
        var probes = new List<FileIdentityProbe>();
        foreach (var raw in paths)
        {
            var path = (raw ?? "").Trim();
            if (path.Length == 0)
                continue;
            if (Directory.Exists(path))
            {
                probes.Add(new FileIdentityProbe(path, null, null, true, true));
                continue;
            }

            if (!File.Exists(path))
            {
                probes.Add(new FileIdentityProbe(path, null, null, false, false));
                continue;
            }

            long? size = null;
            string? sha = null;
            try
            {
                size = new FileInfo(path).Length;
                if (size <= maxContentHashBytes)
                    sha = HashFile(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // unreadable: identity falls back to path and size
            }

            probes.Add(new FileIdentityProbe(path, size, sha, true, false));
        }

        return probes;
    }

    /// <summary>One hash over the ordered list of (path, size, content hash).</summary>
    public static string HashFileIdentities(IEnumerable<(string Path, long? SizeBytes, string? ContentSha256)> files)
    {
        var sb = new StringBuilder();
        foreach (var (path, size, sha) in files)
        {
            sb.Append(path).Append('|')
                .Append(size?.ToString(CultureInfo.InvariantCulture) ?? "-").Append('|')
                .Append(sha ?? "-").Append('\n');
        }

        return HashText(sb.ToString());
    }
}
