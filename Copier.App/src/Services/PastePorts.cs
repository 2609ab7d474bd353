using System.IO;
using Copier.Core.Models;
using Copier.Core.Paste;
using Copier.Core.Storage;
using Copier.Interop.Clipboard;
using Copier.Interop.Input;

namespace Copier.App.Services;

/// <summary>Writes a history item to the clipboard: text with its HTML, the image read from its blob, or the file list.</summary>
public sealed class WindowsClipboardWritePort : IClipboardWritePort
{
    private readonly BlobStore _blobs;

    public WindowsClipboardWritePort(BlobStore blobs)
    {
        _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
    }

    public bool TryWrite(ClipItem item, out string? error)
    {
        switch (item.ItemType)
        {
            case ClipItemType.Image:
            {
                if (string.IsNullOrEmpty(item.ImageRelativePath))
                {
                    error = "The image was not kept on disk.";
                    return false;
                }

                byte[] png;
                try
                {
                    png = File.ReadAllBytes(_blobs.GetAbsolutePath(item.ImageRelativePath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = "Cannot read the image: " + ex.Message;
                    return false;
                }

                return ClipboardWriter.TryWriteImage(png, out error);
            }
            case ClipItemType.Files:
                return ClipboardWriter.TryWriteFiles(item.FileEntries?.Select(f => f.Path).ToList(), out error);
            default:
                return ClipboardWriter.TryWriteText(item.PlainText, item.Html, out error);
        }
    }
}

/// <summary>Sends Ctrl+V to the window the focus keeper restored.</summary>
public sealed class WindowsPasteInjectPort : IPasteInjectPort
{
    private readonly FocusKeeper _focus;

    public WindowsPasteInjectPort(FocusKeeper focus)
    {
        _focus = focus ?? throw new ArgumentNullException(nameof(focus));
    }

    public bool TryInject(out string? error)
    {
        return SendInputPaste.TryPaste(_focus.PreviousForeground, out error);
    }
}
