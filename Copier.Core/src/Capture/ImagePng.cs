/*
 * Reads a PNG's pixel size from its header alone, without decoding the image: the eight-byte
 * signature, then the IHDR chunk, whose width and height sit big-endian at bytes 16 to 23.
 */
using System.Buffers.Binary;

namespace Copier.Core.Capture;

public static class ImagePng
{
    private static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Reads width and height from the IHDR chunk that must follow the PNG signature.</summary>
    public static bool TryGetDimensions(byte[]? png, out int width, out int height)
    {
        width = height = 0;
        if (png is null || png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(Signature))
            return false;
        if (!png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return false;
        width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        // Values of 2^31 or more read as negative and, like zero, are refused with both outs reset
        // to 0.
        if (width > 0 && height > 0)
            return true;
        width = height = 0;
        return false;
    }
}
