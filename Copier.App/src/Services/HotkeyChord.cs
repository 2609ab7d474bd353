/*
 * Holds one keyboard shortcut as a set of WPF modifier flags plus one key, for in-app key handling
 * and for Win32 global hotkey registration. ToDisplayString writes a "Ctrl+Alt+A" style string
 * that Parse reads back, and TryFromKeyEvent records a chord from a live key event. Matches tests
 * a key event against a stored chord. ToNativeModifiers and ToVirtualKey give the values
 * RegisterHotKey expects, and TryGetGlobalHotkeyBlockReason vets a chord for that use first.
 * Modifiers are masked to four flags at construction, so equality, hashing and matching all
 * compare the same bits.
 */
using System;
using System.Text;
using System.Windows.Input;

namespace Copier.App.Services;

/// <summary>Chord booking app-local (overlay) và global (sau này).</summary>
public readonly struct HotkeyChord : IEquatable<HotkeyChord>
{
    public static HotkeyChord DefaultSummon { get; } = new(ModifierKeys.Alt, Key.V);
    public static HotkeyChord DefaultFilterNext { get; } = new(ModifierKeys.Shift, Key.Right);
    public static HotkeyChord DefaultFilterPrev { get; } = new(ModifierKeys.Shift, Key.Left);

    public ModifierKeys Modifiers { get; }
    public Key Key { get; }

    public HotkeyChord(ModifierKeys modifiers, Key key)
    {
        // The mask keeps only Ctrl, Alt, Shift and Win, so two chords built from different raw
        // flag values still compare equal if those four bits agree.
        Modifiers = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows);
        Key = key;
    }

    /// <summary>
    /// A default-constructed chord has Key.None, so default(HotkeyChord) counts as empty.
    /// </summary>
    public bool IsEmpty => Key == Key.None || Key == Key.DeadCharProcessed;

    /// <summary>
    /// The order is fixed as Ctrl, Alt, Shift, Win, then the key. For example, Control|Shift with
    /// Right gives "Ctrl+Shift+→", and Parse turns that string back into the same chord.
    /// </summary>
    public string ToDisplayString()
    {
        if (IsEmpty)
            return "—";
        var parts = new StringBuilder();
        if (Modifiers.HasFlag(ModifierKeys.Control)) Append(parts, "Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) Append(parts, "Alt");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) Append(parts, "Shift");
        if (Modifiers.HasFlag(ModifierKeys.Windows)) Append(parts, "Win");
        Append(parts, KeyDisplayName(Key));
        return parts.ToString();
    }

    public override string ToString() => ToDisplayString();

    /// <summary>Parse dạng <c>Ctrl+Alt+A</c> / <c>Shift+→</c>; trả fallback nếu lỗi.</summary>
    public static HotkeyChord Parse(string? text, HotkeyChord fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        var modifiers = ModifierKeys.None;
        var baseKey = Key.None;

        // Any token that is neither a modifier nor a key is skipped without an error. If several
        // key tokens appear, the last one wins, so "Ctrl+A+B" gives Ctrl+B.
        foreach (var p in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || p.Equals("Control", StringComparison.OrdinalIgnoreCase))
                modifiers |= ModifierKeys.Control;
            else if (p.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                modifiers |= ModifierKeys.Alt;
            else if (p.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                modifiers |= ModifierKeys.Shift;
            else if (p.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
                     p.Equals("Windows", StringComparison.OrdinalIgnoreCase) ||
                     p.Equals("Meta", StringComparison.OrdinalIgnoreCase))
                modifiers |= ModifierKeys.Windows;
            else if (TryParseKey(p, out var k))
                baseKey = k;
        }

        // A string with only modifiers or unknown words, such as "Ctrl+Foo", has no base key and
        // returns the fallback.
        if (baseKey == Key.None)
            return fallback;
        return new HotkeyChord(modifiers, baseKey);
    }

    /// <summary>Từ sự kiện WPF lúc gõ tại Settings; trả false nếu key trống hoặc chỉ modifier.</summary>
    public static bool TryFromKeyEvent(KeyEventArgs e, out HotkeyChord chord)
    {
        chord = default;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Without
        // this step an Alt chord would be stored as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Pressing a modifier key alone is rejected, so capture waits until a non-modifier key
        // arrives.
        if (key is Key.None or Key.DeadCharProcessed or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return false;

        // The modifiers are read from the keyboard state at the moment of the event, not from the
        // event arguments.
        var m = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows);
        chord = new HotkeyChord(m, key);
        return !chord.IsEmpty;
    }

    /// <summary>
    /// So khớp sự kiện hiện tại với chord cấu hình. Tùy chọn <paramref name="arrowPairAlias"/> =
    /// nhận cả mũi tên vuông góc: ←/→ khớp thêm ↑/↓, ↑/↓ khớp thêm ←/→.
    /// </summary>
    public bool Matches(KeyEventArgs e, bool arrowPairAlias = true)
    {
        if (IsEmpty)
            return false;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // WPF gives Alt=1, Control=2, Shift=4 and Windows=8, so 15 covers all four. The match
        // requires exact equality, so holding Ctrl+Shift fails a chord that asks for Ctrl alone.
        if (((int)mods & 15) != (int)Modifiers)
            return false;

        if (key == Key)
            return true;

        if (!arrowPairAlias)
            return false;

        // With the alias on, Shift+Up matches both DefaultFilterNext and DefaultFilterPrev. The
        // caller's order of checks then decides which one applies.
        return IsArrowPair(Key, key);
    }

    /// <summary>
    /// Translates each flag separately into the matching RegisterHotKey MOD_ constant.
    /// </summary>
    public uint ToNativeModifiers()
    {
        uint flags = 0;
        if (Modifiers.HasFlag(ModifierKeys.Alt)) flags |= Copier.Interop.NativeMethods.MOD_ALT;
        if (Modifiers.HasFlag(ModifierKeys.Control)) flags |= Copier.Interop.NativeMethods.MOD_CONTROL;
        if (Modifiers.HasFlag(ModifierKeys.Shift)) flags |= Copier.Interop.NativeMethods.MOD_SHIFT;
        if (Modifiers.HasFlag(ModifierKeys.Windows)) flags |= Copier.Interop.NativeMethods.MOD_WIN;
        return flags;
    }

    public uint ToVirtualKey() => (uint)KeyInterop.VirtualKeyFromKey(Key);

    /// <summary>Theo dõi global: cần Alt/Ctrl/Win và tránh chord hệ thống.</summary>
    public bool IsSafeForGlobalHotkey() => TryGetGlobalHotkeyBlockReason() is null;

    /// <summary>
    /// Mã lý do chord không chọn toàn cục được (Win32 RegisterHotKey);
    /// <c>null</c> nghĩa hợp lệ cho trigger toàn cục. Dùng tiếng Anh ASCII cho UI/log.
    /// </summary>
    public string? TryGetGlobalHotkeyBlockReason()
    {
        // The checks run in order and return the first reason that applies. For DefaultSummon
        // (Alt+V), Alt is present and no blocked pair matches, so the result is null.
        if (IsEmpty)
            return "empty";

        // Cần ít nhất một trong Alt / Ctrl / Win.
        if (!Modifiers.HasFlag(ModifierKeys.Alt) && !Modifiers.HasFlag(ModifierKeys.Control)
            && !Modifiers.HasFlag(ModifierKeys.Windows))
            return "need_mod";

        // Không chọn chord dành cho Ctrl-chain paste.
        if (Modifiers == ModifierKeys.Control && Key is Key.V or Key.C)
            return "clipboard_cv";

        if (Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && Key == Key.Escape)
            return "task_manager";

        if (Modifiers == ModifierKeys.Alt && Key is Key.Tab or Key.Escape or Key.F4)
            return "alt_system";

        if (Modifiers == ModifierKeys.Windows && Key is Key.D or Key.L)
            return "win_shell";

        if (Modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && Key == Key.Delete)
            return "cad";

        return null;
    }

    public bool Equals(HotkeyChord other) => Modifiers == other.Modifiers && Key == other.Key;

    public override bool Equals(object? obj) => obj is HotkeyChord other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Modifiers, Key);

    private static void Append(StringBuilder sb, string part)
    {
        // The separator goes only between parts, so there is never a leading '+'.
        if (sb.Length > 0)
            sb.Append('+');
        sb.Append(part);
    }

    private static string KeyDisplayName(Key key) => key switch
    {
        Key.Left => "←",
        Key.Right => "→",
        Key.Up => "↑",
        Key.Down => "↓",
        Key.Space => "Space",
        Key.Escape => "Esc",
        Key.Enter => "Enter",
        Key.Tab => "Tab",
        // "+" separates the parts, so the plus key is named in words that Parse reads back.
        Key.OemPlus => "Plus",
        Key.OemMinus => "-",
        _ => key.ToString(),
    };

    /// <summary>
    /// Named keys are checked first. Then a single letter or digit is mapped by offset, and
    /// anything else is passed to Enum.TryParse, which reads names such as "F4" or "D5" that
    /// ToDisplayString produces.
    /// </summary>
    private static bool TryParseKey(string p, out Key key)
    {
        key = Key.None;
        if (p == "←" || p == "Left") { key = Key.Left; return true; }
        if (p == "→" || p == "Right") { key = Key.Right; return true; }
        if (p == "↑" || p == "Up") { key = Key.Up; return true; }
        if (p == "↓" || p == "Down") { key = Key.Down; return true; }
        if (p.Equals("Space", StringComparison.OrdinalIgnoreCase)) { key = Key.Space; return true; }
        if (p.Equals("Esc", StringComparison.OrdinalIgnoreCase) || p.Equals("Escape", StringComparison.OrdinalIgnoreCase)) { key = Key.Escape; return true; }
        if (p.Equals("Enter", StringComparison.OrdinalIgnoreCase) || p.Equals("Return", StringComparison.OrdinalIgnoreCase)) { key = Key.Enter; return true; }
        if (p.Equals("Plus", StringComparison.OrdinalIgnoreCase)) { key = Key.OemPlus; return true; }
        if (p == "-") { key = Key.OemMinus; return true; }

        if (p.Length == 1)
        {
            var c = char.ToUpperInvariant(p[0]);
            if (c is >= 'A' and <= 'Z')
            {
                // WPF's Key values for A to Z are consecutive, so "v" becomes 'V' and then Key.A +
                // 21, which is Key.V.
                key = Key.A + (c - 'A');
                return true;
            }

            if (c is >= '0' and <= '9')
            {
                // Key.D0 to Key.D9 are also consecutive, so "5" maps to Key.D5, the top-row digit
                // rather than the numpad key.
                key = Key.D0 + (c - '0');
                return true;
            }
        }

        if (Enum.TryParse<Key>(p, ignoreCase: true, out var parsed) && parsed != Key.None)
        {
            key = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Horizontal arrows accept vertical presses and vertical arrows accept horizontal ones. A
    /// chord whose key is not an arrow never gets an alias.
    /// </summary>
    private static bool IsArrowPair(Key configured, Key pressed) => configured switch
    {
        Key.Left => pressed is Key.Up or Key.Down,
        Key.Right => pressed is Key.Up or Key.Down,
        Key.Up => pressed is Key.Left or Key.Right,
        Key.Down => pressed is Key.Left or Key.Right,
        _ => false,
    };
}
