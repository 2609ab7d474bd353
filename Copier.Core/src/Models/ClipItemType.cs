namespace Copier.Core.Models;

/// <summary>What a clip holds; the pipeline picks one per capture.</summary>
public enum ClipItemType
{
    Text,
    Html,
    Image,
    Files,
    Color,
    Link
}
