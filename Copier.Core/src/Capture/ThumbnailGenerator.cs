namespace Copier.Core.Capture;

/// <summary>Makes a small PNG of a captured image; the platform layer supplies the decoder.</summary>
public interface IThumbnailGenerator
{
    /// <summary>Returns null when no thumbnail can be made.</summary>
    byte[]? CreateThumb(byte[] pngBytes, int maxEdge);
}

/// <summary>Used when no generator is given: image items are then stored without a thumbnail.</summary>
public sealed class NullThumbnailGenerator : IThumbnailGenerator
{
    public static NullThumbnailGenerator Instance { get; } = new();

    private NullThumbnailGenerator()
    {
    }

    public byte[]? CreateThumb(byte[] pngBytes, int maxEdge) => null;
}
