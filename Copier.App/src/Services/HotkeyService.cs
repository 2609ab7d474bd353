/*
 * Registers one system-wide hotkey against a hidden window and raises HotkeyPressed when Windows
 * reports that hotkey. TryRegister tears down any earlier window and registration, creates a
 * message-only window (or an off-screen popup if that fails), hooks WndProc and registers the key
 * combination. Only a successful registration is remembered, which lets EnsureAlive re-register
 * the same combination after the window or registration is lost. Dispose unregisters the key and
 * destroys the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Copier.Interop;

namespace Copier.App.Services;

public sealed class HotkeyService : IDisposable
{
    public const int DefaultHotkeyId = 0xC001;

    private const int WM_HOTKEY = 0x0312;
    private const uint WS_POPUP = 0x80000000;

    private HwndSource? _source;
    private int _hotkeyId = DefaultHotkeyId;
    private bool _registered;

    public event Action? HotkeyPressed;

    public bool IsRegistered => _registered;

    /// <summary>窗口句柄仍有效且热键已登记。</summary>
    public bool IsHealthy =>
        _registered && _source is { Handle: var h } && h != IntPtr.Zero && NativeMethods.IsWindow(h);

    /// <summary>
    /// Updated only after a successful registration, so it keeps the last working combination even
    /// if a later attempt fails.
    /// </summary>
    public uint LastModifiers { get; private set; }

    public uint LastVirtualKey { get; private set; }

    /// <summary>最近一次 RegisterHotKey 失败码。</summary>
    public int LastError { get; private set; }

    /// <summary>若热键已丢失则按上次参数重新登记。</summary>
    public bool EnsureAlive()
    {
        if (IsHealthy)
            return true;
        // A zero key means no registration has ever succeeded, so there is nothing to restore.
        if (LastVirtualKey == 0)
            return false;
        return TryRegister(LastModifiers, LastVirtualKey, _hotkeyId);
    }

    public bool TryRegister(uint modifiers, uint virtualKey, int hotkeyId = DefaultHotkeyId)
    {
        // Unregisters and destroys any previous window first, so repeated calls replace the old
        // hotkey instead of stacking bindings.
        Dispose();
        LastError = 0;
        _hotkeyId = hotkeyId;

        var parameters = new HwndSourceParameters("CopierHotkeyMessageWindow")
        {
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0,
            WindowStyle = 0,
            ParentWindow = NativeMethods.HWND_MESSAGE,
        };

        try
        {
            _source = new HwndSource(parameters);
        }
        catch
        {
            // Fallback when a message-only window can't be created: a zero-size popup placed far
            // off-screen at -10000,-10000.
            parameters = new HwndSourceParameters("CopierHotkeyMessageWindow")
            {
                Width = 0,
                Height = 0,
                PositionX = -10000,
                PositionY = -10000,
                WindowStyle = unchecked((int)WS_POPUP),
            };
            _source = new HwndSource(parameters);
        }

        // The hook goes on the same window the hotkey is registered to, because WM_HOTKEY is
        // delivered to that window.
        _source.AddHook(WndProc);

        // 先 NOREPEAT，失败再退回普通热键。
        _registered = NativeMethods.RegisterHotKey(
            _source.Handle,
            _hotkeyId,
            modifiers | NativeMethods.MOD_NOREPEAT,
            virtualKey);
        if (!_registered)
        {
            // Keeps the first failure code; the retry either overwrites it with its own code or
            // clears it on success.
            LastError = Marshal.GetLastWin32Error();
            _registered = NativeMethods.RegisterHotKey(_source.Handle, _hotkeyId, modifiers, virtualKey);
            if (!_registered)
                LastError = Marshal.GetLastWin32Error();
            else
            {
                LastError = 0;
            }
        }

        if (_registered)
        {
            LastModifiers = modifiers;
            LastVirtualKey = virtualKey;
        }

        return _registered;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the registered id, so hotkeys with other ids on this window are ignored.
        if (msg == WM_HOTKEY && wParam.ToInt32() == _hotkeyId)
        {
            HotkeyPressed?.Invoke();
            handled = true;
        }

        return IntPtr.Zero;
    }

    private void DisposeSource()
    {
        if (_source != null)
        {
            // Unregisters with the same handle and id used to register, before the window that
            // owns them is destroyed.
            if (_registered)
            {
                NativeMethods.UnregisterHotKey(_source.Handle, _hotkeyId);
                _registered = false;
            }

            _source.RemoveHook(WndProc);
            _source.Dispose();
            _source = null;
        }
    }

    public void Dispose()
    {
        DisposeSource();
    }
}
