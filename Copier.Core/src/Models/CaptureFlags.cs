namespace Copier.Core.Models;

/// <summary>Marks set by the capture pipeline: what was cut to the limits, and what the text was recognised as.</summary>
[Flags]
public enum CaptureFlags
{
    None = 0,
    TruncatedText = 1,
    TruncatedHtml = 2,
    TruncatedFiles = 4,
    IsColor = 8,
    IsLink = 16
}
