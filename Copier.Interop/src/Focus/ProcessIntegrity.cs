/*
 * Compares the mandatory integrity levels of two processes by reading the integrity label's
 * relative identifier from each process token. TryIsTargetElevatedAboveSelf resolves the window's
 * process id and reads both RIDs through TryGetProcessIntegrityRid. It then reports whether the
 * target's RID is greater. The boolean return says whether the comparison could be made and the
 * out value carries the answer, so a false return always leaves the answer false.
 */
using System.Runtime.InteropServices;

namespace Copier.Interop.Focus;

/// <summary>
/// 进程完整性级别（Integrity Level）辅助工具。
///
/// 用途：判断目标窗口所属进程的完整性级别是否高于本进程。
///
/// 失败语义：任一 Win32 调用失败均返回 false。
/// </summary>
public static class ProcessIntegrity
{
    /// <summary>
    /// 判断目标窗口（通过 PID）的进程完整性是否严格高于当前进程。
    /// 任一关键 Win32 调用失败均视为「无法跨级」，返回 false。
    /// </summary>
    public static bool TryIsTargetElevatedAboveSelf(nint hwnd, out bool isElevatedAboveSelf)
    {
        isElevatedAboveSelf = false;
        if (hwnd == IntPtr.Zero) return false;

        try
        {
            _ = NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return false;

            // The current process is queried through the same path by its own id, so both RIDs
            // come from token labels of the same form.
            if (!TryGetProcessIntegrityRid(pid, out var targetRid)) return false;
            if (!TryGetProcessIntegrityRid((uint)Environment.ProcessId, out var selfRid)) return false;

            // Integrity RIDs grow with the level, so only a strictly greater value means higher;
            // equal levels give false.
            isElevatedAboveSelf = targetRid > selfRid;
            return true;
        }
        catch
        {
            isElevatedAboveSelf = false;
            return false;
        }
    }

    /// <summary>
    /// 取指定进程的完整性级别 RID。
    /// 路径：OpenProcess(QUERY_LIMITED) → OpenProcessToken(QUERY) → GetTokenInformation(TokenIntegrityLevel)
    /// → SidSubAuthority(SubAuthorityCount - 1) 即最后一个 sub-authority = RID。
    /// </summary>
    public static bool TryGetProcessIntegrityRid(uint processId, out uint rid)
    {
        rid = 0;
        var hProcess = IntPtr.Zero;
        var hToken = IntPtr.Zero;
        var pTokenInfo = IntPtr.Zero;
        try
        {
            // 优先尝试 PROCESS_QUERY_LIMITED_INFORMATION，失败再 fallback PROCESS_QUERY_INFORMATION。
            hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (hProcess == IntPtr.Zero)
            {
                // When the limited access right is refused, a second open with the broader query
                // right is tried.
                hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, processId);
            }
            if (hProcess == IntPtr.Zero) return false;

            if (!NativeMethods.OpenProcessToken(hProcess, NativeMethods.TOKEN_QUERY, out hToken) || hToken == IntPtr.Zero)
            {
                return false;
            }

            // 探测需要的缓冲区长度
            NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenIntegrityLevel, IntPtr.Zero, 0, out var requiredLen);
            if (requiredLen <= 0) return false;

            pTokenInfo = Marshal.AllocHGlobal(requiredLen);
            if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenIntegrityLevel, pTokenInfo, requiredLen, out _))
            {
                return false;
            }

            // The label structure holds a SID pointer into this same buffer, so pTokenInfo must
            // stay allocated until the RID is read; it is freed only in the finally block.
            var label = Marshal.PtrToStructure<NativeMethods.TOKEN_MANDATORY_LABEL>(pTokenInfo);
            if (label.Label.Sid == IntPtr.Zero) return false;

            var subAuthCountPtr = NativeMethods.GetSidSubAuthorityCount(label.Label.Sid);
            if (subAuthCountPtr == IntPtr.Zero) return false;

            var subAuthCount = Marshal.ReadByte(subAuthCountPtr);
            if (subAuthCount == 0) return false;

            // 完整性级别 SID：S-1-16-X → subAuthorityCount=1，最后一个 sub-authority = RID
            var ridIdx = (uint)(subAuthCount - 1);
            var ridPtr = NativeMethods.GetSidSubAuthority(label.Label.Sid, ridIdx);
            if (ridPtr == IntPtr.Zero) return false;

            // Read as an int and reinterpreted unchecked, so the full 32-bit value is kept.
            rid = unchecked((uint)Marshal.ReadInt32(ridPtr));
            return true;
        }
        catch
        {
            rid = 0;
            return false;
        }
        finally
        {
            // Runs on every exit path and releases the buffer, then the token, then the process
            // handle, skipping any that were never obtained.
            if (pTokenInfo != IntPtr.Zero) Marshal.FreeHGlobal(pTokenInfo);
            if (hToken != IntPtr.Zero) NativeMethods.CloseHandle(hToken);
            if (hProcess != IntPtr.Zero) NativeMethods.CloseHandle(hProcess);
        }
    }
}
