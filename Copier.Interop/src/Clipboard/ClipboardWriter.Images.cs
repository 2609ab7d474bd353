/*
 * Puts an image on the clipboard as a 32-bpp CF_DIB, and also as raw PNG bytes under a registered
 * "PNG" format when that registration succeeds. TryWriteImage converts the PNG to a DIB before
 * opening the clipboard, then empties the clipboard and hands each buffer to SetRawBytes.
 * SetRawBytes copies the bytes into movable global memory. The registered format id is cached in a
 * static field shared by all calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Copier.Interop.Clipboard;

public static partial class ClipboardWriter
{
    /// <summary>
    /// Holds the id after the first registration. A zero result is stored as well, so a failed
    /// registration is not retried and the PNG copy is skipped from then on.
    /// </summary>
    private static uint? _pngFormat;

    public static bool TryWriteImage(byte[]? pngBytes, out string? error)
    {
        error = null;
        if (pngBytes is null || pngBytes.Length == 0)
        {
            error = "Nothing to write: empty image.";
            return false;
        }

        // Decoding happens before the clipboard is opened. A DIB of 40 bytes or fewer comes back
        // false with a null error, hence the fallback message.
        if (!TryEncodePngAsDib(pngBytes, out var dib, out var dibErr))
        {
            error = dibErr ?? "Could not encode image as DIB.";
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

            // CF_DIB is required, and its failure aborts the write. The PNG copy below is best
            // effort, and its result is ignored.
            if (!SetRawBytes(NativeMethods.CF_DIB, dib, out error))
            {
                return false;
            }

            var pngId = _pngFormat
                ??= NativeMethods.RegisterClipboardFormat("PNG");
            if (pngId > 0)
            {
                _ = SetRawBytes(pngId, pngBytes, out _);
            }

            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>PNG → 32-bpp DIB bytes, no file header.</summary>
    internal static bool TryEncodePngAsDib(byte[] pngBytes, out byte[] dib, out string? error)
    {
        dib = Array.Empty<byte>();
        error = null;
        try
        {
            // Checks the length and the first four bytes of the PNG signature before handing the
            // data to GDI+.
            if (pngBytes.Length < 8 || pngBytes[0] != 0x89 || pngBytes[1] != 0x50 || pngBytes[2] != 0x4E || pngBytes[3] != 0x47)
            {
                error = "Image encode failed: not a PNG.";
                return false;
            }

            using var msIn = new MemoryStream(pngBytes);
            using var src = Image.FromStream(msIn, false, false);
            // The cast to long keeps the product from overflowing int. The pixel cap is tighter
            // than 16384 squared, so 16384 x 4096 (67108864) passes while 16384 x 4097 is
            // rejected.
            if (src.Width <= 0 || src.Height <= 0 || src.Width > 16384 || src.Height > 16384 ||
                (long)src.Width * src.Height > 67108864L)
            {
                error = "Image encode failed: dimensions too large.";
                return false;
            }

            // Redrawing onto a cleared ARGB bitmap gives every source format the same 32-bpp
            // layout. Passing width and height makes DrawImage use the source pixel size.
            using var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.DrawImage(src, 0, 0, src.Width, src.Height);
            }

            using var msOut = new MemoryStream();
            bmp.Save(msOut, ImageFormat.Bmp);
            var raw = msOut.ToArray();
            if (raw.Length <= 14 || raw[0] != 0x42 || raw[1] != 0x4D)
            {
                error = "BMP encode failed.";
                return false;
            }

            // Drops the 14-byte BITMAPFILEHEADER so the result starts at the info header, as
            // CF_DIB expects. The final check rejects output no longer than a 40-byte
            // BITMAPINFOHEADER.
            dib = new byte[raw.Length - 14];
            Buffer.BlockCopy(raw, 14, dib, 0, dib.Length);
            return dib.Length > 40;
        }
        catch (Exception ex)
        {
            error = "Image encode failed: " + ex.Message;
            return false;
        }
    }

    private static bool SetRawBytes(uint format, byte[] data, out string? error)
    {
        error = null;
        // The caller must already hold the clipboard open, as TryWriteImage does. The block is
        // sized exactly to the data.
        var h = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)data.Length);
        if (h == nint.Zero)
        {
            error = "GlobalAlloc bytes failed.";
            return false;
        }

        var ptr = NativeMethods.GlobalLock(h);
        if (ptr == nint.Zero)
        {
            _ = NativeMethods.GlobalFree(h);
            error = "GlobalLock bytes failed.";
            return false;
        }

        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
        }
        finally
        {
            _ = NativeMethods.GlobalUnlock(h);
        }

        // After a successful SetClipboardData, Windows owns hMem — do not GlobalFree.
        if (NativeMethods.SetClipboardData(format, h) == nint.Zero)
        {
            _ = NativeMethods.GlobalFree(h);
            error = "SetClipboardData bytes failed.";
            return false;
        }

        return true;
    }
}
