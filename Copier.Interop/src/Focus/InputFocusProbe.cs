/*
 * Inspects a target window to judge whether it can take pasted input. It checks the class name
 * against desktop and taskbar shell classes, and whether the window's GUI thread has a focus
 * window or caret. A zero handle counts both as having no focus and as a shell surface, while
 * query failures return false.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Copier.Interop.Focus;

public static class InputFocusProbe
{
    /// <summary>
    /// Case-insensitive set used by LooksLikeNoInputFocus; it also includes DV2ControlHost, which
    /// IsHighConfidenceShellSurface does not match.
    /// </summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
        "DV2ControlHost",
    };

    /// <summary>
    /// 检测目标窗口是否「没有可粘贴的输入焦点」。
    ///
    /// 句柄为空、窗口 class 属于壳层集合，或目标所在线程既没有焦点窗口也没有插入符时返回 true；
    /// 无法取得线程或 GUI 线程信息时返回 false。
    /// </summary>
    public static bool LooksLikeNoInputFocus(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            if (IsShellClass(hwnd))
            {
                return true;
            }

            // A thread id of zero means the handle could not be resolved, which is reported as
            // focus present (false).
            var tid = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
            if (tid == 0)
            {
                return false;
            }

            // cbSize must be set to the structure size before GetGUIThreadInfo fills it in.
            var info = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
            var ok = NativeMethods.GetGUIThreadInfo(tid, ref info);
            if (!ok)
            {
                return false;
            }

            // Both focus and caret must be absent; a focused window without a caret still counts
            // as having input focus.
            if (info.hwndFocus == IntPtr.Zero && info.hwndCaret == IntPtr.Zero)
            {
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 仅当句柄为空或目标窗口 class 是「高置信度壳层」（Progman / WorkerW / Shell_TrayWnd /
    /// Shell_SecondaryTrayWnd）时返回 true。
    /// </summary>
    public static bool IsHighConfidenceShellSurface(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            var cls = GetClassName(hwnd);
            // Ordinal, case-sensitive comparison, unlike the case-insensitive set used by
            // IsShellClass.
            return cls == "Progman"
                || cls == "WorkerW"
                || cls == "Shell_TrayWnd"
                || cls == "Shell_SecondaryTrayWnd";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Not wrapped in try, so exceptions reach the caller; an empty class name never matches.
    /// </summary>
    public static bool IsShellClass(nint hwnd)
    {
        var cls = GetClassName(hwnd);
        return !string.IsNullOrEmpty(cls) && ShellClasses.Contains(cls);
    }

    public static string GetClassName(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return string.Empty;
        var sb = new StringBuilder(256);
        if (NativeMethods.GetClassName(hwnd, sb, sb.Capacity) <= 0)
        {
            return string.Empty;
        }

        return sb.ToString();
    }
}
