using Copier.Core.Models;

namespace Copier.Core.Paste;

/// <summary>Puts a history item on the system clipboard.</summary>
public interface IClipboardWritePort
{
    bool TryWrite(ClipItem item, out string? error);
}

/// <summary>Sends the paste keystroke to the target window.</summary>
public interface IPasteInjectPort
{
    bool TryInject(out string? error);
}
