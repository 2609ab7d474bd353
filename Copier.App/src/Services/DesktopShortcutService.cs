/*
 * Writes a Windows shortcut named Copier.lnk to the current user's Desktop that launches the
 * running executable, driving the WScript.Shell COM object through late binding. The single method
 * reports through its out parameter either the shortcut path on success or an error message on
 * failure, and logs the outcome through AppDiag.
 */
using System;
using System.IO;

namespace Copier.App.Services
{
    /// <summary>Ensures a repair shortcut on Desktop when user deleted the built-in one.</summary>
    public static class DesktopShortcutService
    {
        public const string ShortcutFileName = "Copier.lnk";

        /// <summary>
        /// Returns true only after Save completes, leaving the .lnk path in pathOrError. Any
        /// exception, including a COM failure, is caught and returns false with its message instead
        /// of propagating.
        /// </summary>
        public static bool EnsureDesktopShortcut(out string? pathOrError)
        {
            pathOrError = null;
            try
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                {
                    pathOrError = "无法解析程序路径。";
                    return false;
                }

                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop))
                {
                    pathOrError = "无法解析桌面路径。";
                    return false;
                }

                var lnk = Path.Combine(desktop, ShortcutFileName);
                // From here pathOrError holds the shortcut path; each later failure branch
                // overwrites it with a message.
                pathOrError = lnk;

                // WScript.Shell — stable on Windows, avoids adding COM interop assemblies.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null)
                {
                    pathOrError = "本机无法创建快捷方式（WScript.Shell 不可用）。";
                    return false;
                }

                var shell = Activator.CreateInstance(shellType)
                    ?? throw new InvalidOperationException("WScript.Shell create failed.");
                try
                {
                    // Dynamic dispatch resolves CreateShortcut and the shortcut properties at run
                    // time through IDispatch, so no compile-time interop types are needed.
                    dynamic ws = shell;
                    dynamic sc = ws.CreateShortcut(lnk);
                    sc.TargetPath = exe;
                    sc.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                    sc.Arguments = "";
                    // WindowStyle 1 opens the launched window in its normal state rather than
                    // maximized or minimized.
                    sc.WindowStyle = 1;
                    sc.Description = "Copier 剪贴岛 — 双击打开剪贴岛";
                    // The ",0" suffix selects the first icon resource embedded in the executable.
                    sc.IconLocation = exe + ",0";
                    sc.Save();
                }
                finally
                {
                    try
                    {
                        // This runs even when Save throws, so the COM object is released either
                        // way; a failure here is swallowed so it cannot replace the shortcut
                        // outcome.
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                    }
                    catch { /* best-effort */ }
                }

                AppDiag.Log("desktop shortcut ok: " + lnk);
                return true;
            }
            catch (Exception ex)
            {
                AppDiag.Log("desktop shortcut failed: " + ex.Message);
                pathOrError = ex.Message;
                return false;
            }
        }
    }
}
