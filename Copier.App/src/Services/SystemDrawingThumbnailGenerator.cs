using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Copier.Core.Capture;

namespace Copier.App.Services;

/// <summary>
/// Thumb generator implemented via System.Drawing (common for .NET + Windows Forms consumers).
/// Scales the source so the longest edge is at most <c>maxEdge</c>, preserving
/// aspect ratio, and re-encodes as PNG. Returns <c>null</c> if the source bytes cannot be
/// decoded or the image is too large.
/// </summary>
public sealed class SystemDrawingThumbnailGenerator : IThumbnailGenerator
{
    public byte[]? CreateThumb(byte[] pngBytes, int maxEdge)
    {
        // Null is the single failure result; callers get no exception for empty input, a
        // non-positive maxEdge, or decode errors.
        if (pngBytes is null || pngBytes.Length == 0 || maxEdge <= 0) return null;
        try
        {
            // Cheap PNG signature check before decode.
            if (pngBytes.Length < 8 ||
                pngBytes[0] != 0x89 || pngBytes[1] != 0x50 || pngBytes[2] != 0x4E || pngBytes[3] != 0x47)
            {
                return null;
            }

            using var inMs = new MemoryStream(pngBytes);
            // Decoding fully happens in DrawImage. The stream must stay open for the Image's
            // lifetime, which is why inMs is declared first and disposed last.
            using var src = Image.FromStream(inMs, useEmbeddedColorManagement: false, validateImageData: false);
            if (src.Width <= 0 || src.Height <= 0) return null;
            // Caps each side at 16384 and the total at 67,108,864 pixels (for example 8192×8192).
            // The 32bpp canvas and decode buffers stay within a few hundred MB this way.
            if (src.Width > 16384 || src.Height > 16384 || (long)src.Width * src.Height > 67_108_864L)
            {
                return null;
            }

            var fromW = src.Width;
            var fromH = src.Height;
            var srcMax = Math.Max(fromW, fromH);
            // The image is never upscaled. For example, 4000×1000 with maxEdge 256 gives scale
            // 0.064, producing 256×64.
            var scale = srcMax <= maxEdge ? 1.0 : (double)maxEdge / srcMax;
            // Max(1, …) keeps very thin images valid. For example, 5000×2 at 256 rounds 0.1 up to
            // 1 px high.
            var toW = Math.Max(1, (int)Math.Round(fromW * scale));
            var toH = Math.Max(1, (int)Math.Round(fromH * scale));

            using var dst = new Bitmap(toW, toH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dst))
            {
                // Bicubic keeps downscaled text in screenshots readable; the 32bpp ARGB canvas
                // preserves transparency.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, toW, toH);
            }

            using var outMs = new MemoryStream();
            dst.Save(outMs, ImageFormat.Png);
            return outMs.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
