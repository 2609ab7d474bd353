/*
 * Defines an immutable record struct grouping four strings with value-based equality.
 */
namespace Copier.Core.Capture;

public readonly record struct LinkMeta(string Host, string PathHint, string Title, string Preview);
