namespace Copier.Interop.Dwm;

/// <summary>
/// Backing enum for <c>DWMWA_SYSTEMBACKDROP_TYPE</c> (38) per Microsoft —
/// https://learn.microsoft.com/en-us/windows/win32/api/dwmapi/ne-dwmapi-dwm_systembackdrop_type
/// </summary>
public enum SystemBackdropType : int
{
    /// <summary>0 — Let DWM choose.</summary>
    Auto = 0,

    /// <summary>1 — No system backdrop.</summary>
    None = 1,
    /// <summary>
    /// Values 2 to 4 follow the DWM backdrop numbering that the summary refers to.
    /// </summary>
    MainWindow = 2,
    TransientWindow = 3,
    TabbedWindow = 4
}
