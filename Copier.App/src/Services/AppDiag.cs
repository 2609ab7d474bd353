using System.IO;

namespace Copier.App.Services;

/// <summary>Diagnostic log: one timestamped line per call in %LOCALAPPDATA%\Copier\copier.log. Never throws.</summary>
public static class AppDiag
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copier", "copier.log");

    public static void Log(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // logging must never break the app
        }
    }
}
