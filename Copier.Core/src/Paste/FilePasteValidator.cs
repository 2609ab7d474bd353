using Copier.Core.Capture;
using Copier.Core.Models;

namespace Copier.Core.Paste;

/// <summary>Checks that the files of a Files item are still the ones that were copied.</summary>
public static class FilePasteValidator
{
    /// <summary>
    /// FileMissing when a path is gone; FileChanged when a file no longer matches the size or
    /// content hash taken at capture; EmptyContent when the item lists no files.
    /// </summary>
    public static bool TryValidate(ClipItem item, out PasteFailureKind kind)
    {
        kind = PasteFailureKind.EmptyContent;
        if (item.FileEntries is not { Count: > 0 } entries)
            return false;

        foreach (var entry in entries)
        {
            var exists = entry.IsDirectory ? Directory.Exists(entry.Path) : File.Exists(entry.Path);
            if (!exists)
            {
                kind = PasteFailureKind.FileMissing;
                return false;
            }

            if (entry.IsDirectory || entry.ContentSha256 is null)
                continue;

            try
            {
                if (entry.SizeBytes is { } size && new FileInfo(entry.Path).Length != size
                    || !string.Equals(ContentHasher.HashFile(entry.Path), entry.ContentSha256, StringComparison.OrdinalIgnoreCase))
                {
                    kind = PasteFailureKind.FileChanged;
                    return false;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // locked or unreadable: the path is still there, so the paste may go ahead
            }
        }

        kind = PasteFailureKind.None;
        return true;
    }
}
