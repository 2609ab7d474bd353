using System.Windows;

namespace Copier.App.Services;

/// <summary>
/// Keeps the process alive in the tray while no window is open: the app then ends only through an
/// explicit Shutdown (tray Exit). Holds a hidden, never-shown top-level window for the process.
/// </summary>
public sealed class AppLifetimeHost : IDisposable
{
    private Window? _host;

    public void Show()
    {
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _host ??= new Window
        {
            Width = 0,
            Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Visibility = Visibility.Hidden,
            Title = "Copier",
        };
        new System.Windows.Interop.WindowInteropHelper(_host).EnsureHandle();
    }

    public void Dispose()
    {
        try { _host?.Close(); }
        catch { /* ignore */ }
        _host = null;
    }
}
