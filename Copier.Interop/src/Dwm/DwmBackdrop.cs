/*
 * Applies Desktop Window Manager attributes to a window: the system backdrop type and the rounded
 * corner preference. Each setter returns true only when DwmSetWindowAttribute returns 0, and false
 * for a zero handle or any exception. IsLikelySupported is a version check callers can make first.
 */
using System.Runtime.InteropServices;

namespace Copier.Interop.Dwm;

public static class DwmBackdrop
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaSystemBackdropType = 38;
    private const int DwmWcpRound = 2;
    /// <summary>
    /// Builds below this make IsLikelySupported return false, and the major version must also be at
    /// least 10.
    /// </summary>
    private const int MinBackdropBuild = 22621;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    public static bool IsLikelySupported()
    {
        try
        {
            var v = Environment.OSVersion.Version;
            return v.Major >= 10 && v.Build >= MinBackdropBuild;
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySetTransientAcrylic(nint hwnd) =>
        TrySetSystemBackdrop(hwnd, SystemBackdropType.TransientWindow);

    public static bool TrySetSystemBackdrop(nint hwnd, SystemBackdropType backdropType)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var t = (int)backdropType;
            // The backdrop enum value is passed as a four-byte int; any nonzero HRESULT is
            // reported as false.
            return DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref t, sizeof(int)) == 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySetRoundCorners(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var pref = DwmWcpRound;
            return DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int)) == 0;
        }
        catch
        {
            return false;
        }
    }
}
