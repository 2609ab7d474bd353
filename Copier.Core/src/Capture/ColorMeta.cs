namespace Copier.Core.Capture
{
    /// <summary>
    /// Canonical display / normalized identity for a color token.
    /// </summary>
    public readonly record struct ColorMeta(string Display, string Normalized);
}
