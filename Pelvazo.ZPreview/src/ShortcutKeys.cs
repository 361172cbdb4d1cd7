/*
 * Converts between the application's ShortcutGesture, a ShortcutKey plus ShortcutModifiers flags,
 * and the WinForms Keys value that packs a key code with modifier bits. TryToKeys maps the key
 * through the first TryMapKey overload and ORs in the bits from GetModifierKeys. TryFromKeys
 * strips the modifier bits, maps the key with the second overload and reads the modifiers through
 * GetModifiers. Both directions return false instead of throwing when a key has no counterpart.
 */
using System.Windows.Forms;
using Pelvazo.ZPreview.Core;

namespace Pelvazo.ZPreview;

internal static class ShortcutKeys
{
    /// <summary>
    /// Ctrl+Shift with ShortcutKey.S gives Keys.S | Keys.Control | Keys.Shift. An unmapped key,
    /// including ShortcutKey.None, fails with Keys.None, so a gesture with modifiers but no key is
    /// never a valid result.
    /// </summary>
    public static bool TryToKeys(ShortcutGesture shortcut, out Keys keyData)
    {
        if (!TryMapKey(shortcut.Key, out var key))
        {
            keyData = Keys.None;
            return false;
        }
        // The key code and the modifier flags sit in separate bit ranges of Keys, so OR combines
        // them without overlap.
        keyData = key | GetModifierKeys(shortcut.Modifiers);
        return true;
    }

    /// <summary>
    /// Reads a key event's keyData into a gesture. It fails and leaves shortcut at its default when
    /// the key code is unmapped, for example Tab, or Control pressed alone, which arrives as
    /// ControlKey.
    /// </summary>
    public static bool TryFromKeys(Keys keyData, out ShortcutGesture shortcut)
    {
        shortcut = default;
        // Keys.KeyCode masks away the modifier bits, so Ctrl+Shift+S is looked up as plain Keys.S.
        // The modifiers are read from the unmasked keyData below.
        if (!TryMapKey(keyData & Keys.KeyCode, out var key))
        {
            return false;
        }
        shortcut = new ShortcutGesture(GetModifiers(keyData), key);
        return true;
    }

    /// <summary>
    /// Each of the three set flags adds its matching Keys modifier bit, and any other flag is
    /// ignored. None yields Keys.None.
    /// </summary>
    private static Keys GetModifierKeys(ShortcutModifiers modifiers)
    {
        var result = Keys.None;
        if ((modifiers & ShortcutModifiers.Control) != 0) result |= Keys.Control;
        if ((modifiers & ShortcutModifiers.Shift) != 0) result |= Keys.Shift;
        if ((modifiers & ShortcutModifiers.Alt) != 0) result |= Keys.Alt;
        return result;
    }

    /// <summary>
    /// This is the reverse of GetModifierKeys, and key-code bits have no effect. Keys.S | Keys.Alt
    /// gives ShortcutModifiers.Alt.
    /// </summary>
    private static ShortcutModifiers GetModifiers(Keys keyData)
    {
        var result = ShortcutModifiers.None;
        if ((keyData & Keys.Control) == Keys.Control) result |= ShortcutModifiers.Control;
        if ((keyData & Keys.Shift) == Keys.Shift) result |= ShortcutModifiers.Shift;
        if ((keyData & Keys.Alt) == Keys.Alt) result |= ShortcutModifiers.Alt;
        return result;
    }

    /// <summary>
    /// Letters, top-row digits, keypad digits, arrows, paging and navigation keys, Escape, Delete
    /// and F1 to F12 map one to one. Plus and Minus go to the main keyboard's Oemplus and OemMinus.
    /// </summary>
    private static bool TryMapKey(ShortcutKey key, out Keys keyCode)
    {
        keyCode = key switch
        {
            ShortcutKey.A => Keys.A,
            ShortcutKey.B => Keys.B,
            ShortcutKey.C => Keys.C,
            ShortcutKey.D => Keys.D,
            ShortcutKey.E => Keys.E,
            ShortcutKey.F => Keys.F,
            ShortcutKey.G => Keys.G,
            ShortcutKey.H => Keys.H,
            ShortcutKey.I => Keys.I,
            ShortcutKey.J => Keys.J,
            ShortcutKey.K => Keys.K,
            ShortcutKey.L => Keys.L,
            ShortcutKey.M => Keys.M,
            ShortcutKey.N => Keys.N,
            ShortcutKey.O => Keys.O,
            ShortcutKey.P => Keys.P,
            ShortcutKey.Q => Keys.Q,
            ShortcutKey.R => Keys.R,
            ShortcutKey.S => Keys.S,
            ShortcutKey.T => Keys.T,
            ShortcutKey.U => Keys.U,
            ShortcutKey.V => Keys.V,
            ShortcutKey.W => Keys.W,
            ShortcutKey.X => Keys.X,
            ShortcutKey.Y => Keys.Y,
            ShortcutKey.Z => Keys.Z,
            ShortcutKey.D0 => Keys.D0,
            ShortcutKey.D1 => Keys.D1,
            ShortcutKey.D2 => Keys.D2,
            ShortcutKey.D3 => Keys.D3,
            ShortcutKey.D4 => Keys.D4,
            ShortcutKey.D5 => Keys.D5,
            ShortcutKey.D6 => Keys.D6,
            ShortcutKey.D7 => Keys.D7,
            ShortcutKey.D8 => Keys.D8,
            ShortcutKey.D9 => Keys.D9,
            ShortcutKey.Numpad0 => Keys.NumPad0,
            ShortcutKey.Numpad1 => Keys.NumPad1,
            ShortcutKey.Numpad2 => Keys.NumPad2,
            ShortcutKey.Numpad3 => Keys.NumPad3,
            ShortcutKey.Numpad4 => Keys.NumPad4,
            ShortcutKey.Numpad5 => Keys.NumPad5,
            ShortcutKey.Numpad6 => Keys.NumPad6,
            ShortcutKey.Numpad7 => Keys.NumPad7,
            ShortcutKey.Numpad8 => Keys.NumPad8,
            ShortcutKey.Numpad9 => Keys.NumPad9,
            ShortcutKey.Left => Keys.Left,
            ShortcutKey.Right => Keys.Right,
            ShortcutKey.Up => Keys.Up,
            ShortcutKey.Down => Keys.Down,
            ShortcutKey.PageUp => Keys.PageUp,
            ShortcutKey.PageDown => Keys.PageDown,
            ShortcutKey.Home => Keys.Home,
            ShortcutKey.End => Keys.End,
            ShortcutKey.Escape => Keys.Escape,
            ShortcutKey.Delete => Keys.Delete,
            ShortcutKey.F1 => Keys.F1,
            ShortcutKey.F2 => Keys.F2,
            ShortcutKey.F3 => Keys.F3,
            ShortcutKey.F4 => Keys.F4,
            ShortcutKey.F5 => Keys.F5,
            ShortcutKey.F6 => Keys.F6,
            ShortcutKey.F7 => Keys.F7,
            ShortcutKey.F8 => Keys.F8,
            ShortcutKey.F9 => Keys.F9,
            ShortcutKey.F10 => Keys.F10,
            ShortcutKey.F11 => Keys.F11,
            ShortcutKey.F12 => Keys.F12,
            ShortcutKey.Plus => Keys.Oemplus,
            ShortcutKey.Minus => Keys.OemMinus,
            _ => Keys.None,
        };
        // Every unlisted value falls to Keys.None and is reported as failure.
        return keyCode != Keys.None;
    }

    /// <summary>
    /// keyCode must already be stripped of modifier bits, because a combined value such as Keys.A |
    /// Keys.Control matches no arm.
    /// </summary>
    private static bool TryMapKey(Keys keyCode, out ShortcutKey key)
    {
        // Keypad Add and Subtract fold into Plus and Minus, so converting such a gesture back
        // through TryToKeys yields Oemplus or OemMinus, not the keypad key.
        key = keyCode switch
        {
            Keys.A => ShortcutKey.A,
            Keys.B => ShortcutKey.B,
            Keys.C => ShortcutKey.C,
            Keys.D => ShortcutKey.D,
            Keys.E => ShortcutKey.E,
            Keys.F => ShortcutKey.F,
            Keys.G => ShortcutKey.G,
            Keys.H => ShortcutKey.H,
            Keys.I => ShortcutKey.I,
            Keys.J => ShortcutKey.J,
            Keys.K => ShortcutKey.K,
            Keys.L => ShortcutKey.L,
            Keys.M => ShortcutKey.M,
            Keys.N => ShortcutKey.N,
            Keys.O => ShortcutKey.O,
            Keys.P => ShortcutKey.P,
            Keys.Q => ShortcutKey.Q,
            Keys.R => ShortcutKey.R,
            Keys.S => ShortcutKey.S,
            Keys.T => ShortcutKey.T,
            Keys.U => ShortcutKey.U,
            Keys.V => ShortcutKey.V,
            Keys.W => ShortcutKey.W,
            Keys.X => ShortcutKey.X,
            Keys.Y => ShortcutKey.Y,
            Keys.Z => ShortcutKey.Z,
            Keys.D0 => ShortcutKey.D0,
            Keys.D1 => ShortcutKey.D1,
            Keys.D2 => ShortcutKey.D2,
            Keys.D3 => ShortcutKey.D3,
            Keys.D4 => ShortcutKey.D4,
            Keys.D5 => ShortcutKey.D5,
            Keys.D6 => ShortcutKey.D6,
            Keys.D7 => ShortcutKey.D7,
            Keys.D8 => ShortcutKey.D8,
            Keys.D9 => ShortcutKey.D9,
            Keys.NumPad0 => ShortcutKey.Numpad0,
            Keys.NumPad1 => ShortcutKey.Numpad1,
            Keys.NumPad2 => ShortcutKey.Numpad2,
            Keys.NumPad3 => ShortcutKey.Numpad3,
            Keys.NumPad4 => ShortcutKey.Numpad4,
            Keys.NumPad5 => ShortcutKey.Numpad5,
            Keys.NumPad6 => ShortcutKey.Numpad6,
            Keys.NumPad7 => ShortcutKey.Numpad7,
            Keys.NumPad8 => ShortcutKey.Numpad8,
            Keys.NumPad9 => ShortcutKey.Numpad9,
            Keys.Left => ShortcutKey.Left,
            Keys.Right => ShortcutKey.Right,
            Keys.Up => ShortcutKey.Up,
            Keys.Down => ShortcutKey.Down,
            Keys.PageUp => ShortcutKey.PageUp,
            Keys.PageDown => ShortcutKey.PageDown,
            Keys.Home => ShortcutKey.Home,
            Keys.End => ShortcutKey.End,
            Keys.Escape => ShortcutKey.Escape,
            Keys.Delete => ShortcutKey.Delete,
            Keys.F1 => ShortcutKey.F1,
            Keys.F2 => ShortcutKey.F2,
            Keys.F3 => ShortcutKey.F3,
            Keys.F4 => ShortcutKey.F4,
            Keys.F5 => ShortcutKey.F5,
            Keys.F6 => ShortcutKey.F6,
            Keys.F7 => ShortcutKey.F7,
            Keys.F8 => ShortcutKey.F8,
            Keys.F9 => ShortcutKey.F9,
            Keys.F10 => ShortcutKey.F10,
            Keys.F11 => ShortcutKey.F11,
            Keys.F12 => ShortcutKey.F12,
            Keys.Oemplus or Keys.Add => ShortcutKey.Plus,
            Keys.OemMinus or Keys.Subtract => ShortcutKey.Minus,
            _ => ShortcutKey.None,
        };
        // Unmapped keys become ShortcutKey.None, which signals failure.
        return key != ShortcutKey.None;
    }
}
