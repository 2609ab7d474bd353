/*
 * Returns a device id that persists across runs, reading it from a file in the given data
 * directory or generating and saving a new one when the file is missing, unreadable or too short.
 */
using System.Security.Cryptography;
using System.Text;

namespace Copier.Core.Licensing;

/// <summary>Stable per-install device id (stored under local app data). Used for lifetime seat cap.</summary>
public static class DeviceId
{
    public static string GetOrCreate(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, "device.id");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // Stored values shorter than eight characters are treated as unusable and
                // regenerated; read errors also fall through to regeneration.
                if (existing.Length >= 8)
                    return existing;
            }
        }
        catch
        {
            // fall through
        }

        // The random GUID makes every generated id different even for the same machine and user,
        // so the id stays stable only through the saved file.
        var raw = string.Join("|",
            Environment.MachineName,
            Environment.UserName,
            Environment.OSVersion.VersionString,
            Guid.NewGuid().ToString("N"));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 16 of the 32 hash bytes, giving "dev_" followed by 32 lowercase hex
        // characters.
        var id = "dev_" + Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
        try
        {
            // If the write fails, this call still returns the new id, but the next call will
            // generate a different one.
            File.WriteAllText(path, id);
        }
        catch
        {
            // non-fatal
        }

        return id;
    }
}
