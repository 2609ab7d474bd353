/*
 * Writes text to the clipboard as CF_UNICODETEXT plus, optionally, HTML in the registered "HTML
 * Format". It also supplies the open-with-retry helper that the image and file writers use. Each
 * public writer follows the same order: validate input, open, empty, set one or more formats, then
 * close in a finally once the open has succeeded. HTML is secondary, so a failed HTML write never
 * turns a successful text write into a false result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Copier.Interop.Clipboard;

/// <summary>
/// Writes to the clipboard. Other partial pieces are in
/// <c>ClipboardWriter.Images.cs</c> and <c>ClipboardWriter.Files.cs</c>.
/// </summary>
public static partial class ClipboardWriter
{
    private static uint? _htmlFormat;

    /// <summary>Unicode plus optional HTML; ends with <see cref="NativeMethods.CloseClipboard" />.</summary>
    public static bool TryWriteText(string? plainText, string? html, out string? error)
    {
        error = null;
        // Only null is rejected. An empty string still clears the clipboard and stores a lone null
        // terminator.
        if (plainText is null)
        {
            error = "Nothing to write: text is null.";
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
                error = $"EmptyClipboard failed (err={Marshal.GetLastWin32Error()}).";
                return false;
            }

            if (!SetUnicodeText(plainText, out error))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(html))
            {
                TrySetHtml(html);
            }

            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    private static bool SetUnicodeText(string text, out string? error)
    {
        error = null;
        // The appended null gives CF_UNICODETEXT its terminator, so "ab" becomes 6 bytes of
        // UTF-16.
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var h = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)bytes.Length);
        if (h == nint.Zero)
        {
            error = "GlobalAlloc failed for clipboard text.";
            return false;
        }

        var ptr = NativeMethods.GlobalLock(h);
        if (ptr == nint.Zero)
        {
            _ = NativeMethods.GlobalFree(h);
            error = "GlobalLock failed for clipboard text.";
            return false;
        }

        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
        }
        finally
        {
            _ = NativeMethods.GlobalUnlock(h);
        }

        // After a successful SetClipboardData, Windows owns hMem — do not GlobalFree.
        if (NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, h) == nint.Zero)
        {
            _ = NativeMethods.GlobalFree(h);
            error = $"SetClipboardData(CF_UNICODETEXT) failed (err={Marshal.GetLastWin32Error()}).";
            return false;
        }

        return true;
    }

    private static bool TrySetHtml(string fragment)
    {
        try
        {
            // A zero id is cached too, so once registration fails, later calls return false here
            // without asking again.
            var format = _htmlFormat ??= NativeMethods.RegisterClipboardFormat("HTML Format");
            if (format == 0)
            {
                return false;
            }

            var fullDoc = BuildCfHtml(fragment);
            // CF_HTML is UTF-8, and BuildCfHtml counts its offsets in UTF-8 bytes. The trailing
            // null therefore sits after EndHTML.
            var bytes = Encoding.UTF8.GetBytes(fullDoc + "\0");
            var h = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)bytes.Length);
            if (h == nint.Zero)
            {
                return false;
            }

            var ptr = NativeMethods.GlobalLock(h);
            if (ptr == nint.Zero)
            {
                _ = NativeMethods.GlobalFree(h);
                return false;
            }

            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally
            {
                _ = NativeMethods.GlobalUnlock(h);
            }

            if (NativeMethods.SetClipboardData(_htmlFormat!.Value, h) == nint.Zero)
            {
                _ = NativeMethods.GlobalFree(h);
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Producer: full CF_HTML with real byte offsets (Version:0.9).</summary>
    /// <remarks>Offsets are byte positions of payloads within the full UTF-8 string.</remarks>
    internal static string BuildCfHtml(string fragment)
    {
        var template =
            "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // Formatting with zeros gives the final header length, because D10 pads every offset to
        // ten digits. The header is ASCII, so its char count equals its byte count, which is 105
        // here.
        var headerUtf8Len = string.Format(template, 0, 0, 0, 0).Length;
        var docBody = "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";

        // Worked example: with fragment "é" (2 UTF-8 bytes), startFrag = 105 + 12 for
        // "<html><body>" + 20 for the start marker = 137. endFrag = 105 + 12 + 20 + 2 = 139.
        var startFrag = headerUtf8Len +
            Encoding.UTF8.GetByteCount(docBody.AsSpan(0, docBody.IndexOf("<!--StartFragment-->", StringComparison.Ordinal))) +
            "<!--StartFragment-->".Length;
        var endFrag = headerUtf8Len +
            Encoding.UTF8.GetByteCount(docBody.AsSpan(0, docBody.IndexOf("<!--EndFragment-->", StringComparison.Ordinal)));
        var startH = headerUtf8Len;
        // StartHTML points at "<html>" right after the header, and EndHTML points at the end of
        // the document, so the header itself lies outside that range.
        var endH = headerUtf8Len + Encoding.UTF8.GetByteCount(docBody);
        return string.Format(template, startH, endH, startFrag, endFrag) + docBody;
    }

    private static bool TryOpenWithRetry(nint owner)
    {
        // Another process may hold the clipboard. The loop makes up to 12 attempts with a 25 ms
        // sleep after each failure, about 300 ms of waiting in total before it gives up.
        for (var i = 0; i < 12; i++)
        {
            if (NativeMethods.OpenClipboard(owner))
            {
                return true;
            }

            Thread.Sleep(25);
        }

        return false;
    }
}
