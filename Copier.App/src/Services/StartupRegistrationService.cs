/*
 * Turns start-at-sign-in on and off through a per-user Run registry value. The value stores the
 * quoted executable path followed by --autostart. IsEnabled treats read failures as off, while
 * SetEnabled lets failures propagate to its caller.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Copier.App.Services;

/// <summary>Manages per-user startup entry: HKCU\...\Run value "Copier".</summary>
public sealed class StartupRegistrationService
{
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "Copier";

    /// <summary>True when the Run value exists and points to a non-empty path.</summary>
    public bool IsEnabled()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = run?.GetValue(ValueName) as string;
            // Any non-blank string counts as enabled. The path stored in the value is not checked.
            return value is not null && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // Creates the Run key if it does not exist yet. Any failure to open or create it
            // throws.
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath)
                            ?? throw new InvalidOperationException("Cannot open HKCU Run key.");

            if (enabled)
            {
                var exePath = ResolveExecutablePath();
                // For example, a path such as C:\Apps\My Tools\app.exe is stored as "C:\Apps\My
                // Tools\app.exe" --autostart. The quotes keep the space from splitting the command
                // line.
                run.SetValue(ValueName, QuoteIfNeeded(exePath) + " --autostart");
            }
            else
            {
                // Disabling when the value is already absent is not an error.
                run.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Tries Environment.ProcessPath first, then the entry assembly's location, then the main
    /// module's file name, and finally a bare file name.
    /// </summary>
    private static string ResolveExecutablePath()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
            return processPath;

        var assemblyPath = Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrWhiteSpace(assemblyPath))
            return assemblyPath;

        return Process.GetCurrentProcess().MainModule?.FileName ?? "Copier.App.exe";
    }

    /// <summary>
    /// Only a space triggers quoting. Paths without spaces are stored as they are.
    /// </summary>
    private static string QuoteIfNeeded(string path) =>
        path.Contains(' ', StringComparison.Ordinal) ? $"\"{path}\"" : path;
}
