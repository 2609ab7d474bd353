/*
 * Places a list of file paths on the Windows clipboard as a single CF_HDROP block, the standard
 * Windows file-list format. Paths are trimmed and blank entries are dropped. The clipboard is then
 * opened through the shared retry helper and emptied. The block is written as a 20-byte DROPFILES
 * header followed by a double-null-terminated UTF-16 list of names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Copier.Interop.Clipboard;

public static partial class ClipboardWriter
{
    public static bool TryWriteFiles(IReadOnlyList<string>? paths, out string? error)
    {
        error = null;
        // A null list and a list of only blank strings both end up empty, and both are rejected
        // below before the clipboard is touched.
        var list = paths?
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();
        if (list == null || list.Count == 0)
        {
            error = "Nothing to write: no file paths.";
            return false;
        }

        if (!TryOpenWithRetry(nint.Zero))
        {
            error = "Could not open clipboard (busy).";
            return false;
        }

        try
        {
            if (!NativeMethods.EmptyClipboard())
            {
                error = "EmptyClipboard failed.";
                return false;
            }

            var sb = new StringBuilder();
            foreach (var p in list)
            {
                sb.Append(p);
                sb.Append('\0');
            }

            // Each path already ends in a null, so this second null closes the list. For ["C:\a",
            // "D:\b"] the body is 11 chars, which is 22 bytes, so total becomes 42.
            sb.Append('\0');
            var body = sb.ToString();
            var strBytes = Encoding.Unicode.GetBytes(body);
            var total = 20 + strBytes.Length;
            var h = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE | NativeMethods.GHND, (nuint)total);
            if (h == nint.Zero)
            {
                error = "GlobalAlloc HDROP failed.";
                return false;
            }

            var ptr = NativeMethods.GlobalLock(h);
            if (ptr == nint.Zero)
            {
                _ = NativeMethods.GlobalFree(h);
                error = "GlobalLock HDROP failed.";
                return false;
            }

            try
            {
                // The DROPFILES fields in order are the offset of the list (20, right after the
                // header), drop point x and y, the non-client flag, and fWide=1, which marks the
                // names as UTF-16.
                Marshal.WriteInt32(ptr, 0, 20);
                Marshal.WriteInt32(ptr, 4, 0);
                Marshal.WriteInt32(ptr, 8, 0);
                Marshal.WriteInt32(ptr, 12, 0);
                Marshal.WriteInt32(ptr, 16, 1);
                Marshal.Copy(strBytes, 0, nint.Add(ptr, 20), strBytes.Length);
            }
            finally
            {
                _ = NativeMethods.GlobalUnlock(h);
            }

            // After a successful SetClipboardData, Windows owns hMem — do not GlobalFree.
            if (NativeMethods.SetClipboardData(NativeMethods.CF_HDROP, h) == nint.Zero)
            {
                _ = NativeMethods.GlobalFree(h);
                error = "SetClipboardData HDROP failed.";
                return false;
            }

            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }
}
