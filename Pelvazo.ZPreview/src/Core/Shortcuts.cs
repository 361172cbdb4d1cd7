namespace Pelvazo.ZPreview.Core;

[Flags]
public enum ShortcutModifiers
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4
}

/// <summary>
/// The keys a shortcut can be bound to; None is no key.
/// </summary>
public enum ShortcutKey
{
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    Left, Right, Up, Down, PageUp, PageDown, Home, End, Escape, Delete,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Plus, Minus
}

/// <summary>
/// A key with the modifiers held for it, independent of Windows Forms.
/// </summary>
public readonly record struct ShortcutGesture(ShortcutModifiers Modifiers, ShortcutKey Key);

/// <summary>
/// The text form of a shortcut, such as "Ctrl+Shift+F4": modifiers in the order Ctrl, Shift, Alt,
/// then the key, joined by "+". Digit keys are written as the digit alone.
/// </summary>
public static class ShortcutText
{
    public static string Format(ShortcutGesture gesture)
    {
        var parts = new List<string>();
        if ((gesture.Modifiers & ShortcutModifiers.Control) != 0) parts.Add("Ctrl");
        if ((gesture.Modifiers & ShortcutModifiers.Shift) != 0) parts.Add("Shift");
        if ((gesture.Modifiers & ShortcutModifiers.Alt) != 0) parts.Add("Alt");
        parts.Add(gesture.Key is >= ShortcutKey.D0 and <= ShortcutKey.D9
            ? ((int)(gesture.Key - ShortcutKey.D0)).ToString()
            : gesture.Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Accepts the form that Format writes, ignoring case and spaces around each part, with
    /// "Control" for "Ctrl". Refuses blank text, unknown parts, a repeated modifier, and anything
    /// but exactly one key at the end.
    /// </summary>
    public static bool TryParse(string? text, out ShortcutGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parts = text.Split('+').Select(part => part.Trim()).ToArray();
        var modifiers = ShortcutModifiers.None;
        for (var index = 0; index < parts.Length - 1; index++)
        {
            var modifier = parts[index].ToLowerInvariant() switch
            {
                "ctrl" or "control" => ShortcutModifiers.Control,
                "shift" => ShortcutModifiers.Shift,
                "alt" => ShortcutModifiers.Alt,
                _ => ShortcutModifiers.None
            };
            if (modifier == ShortcutModifiers.None || (modifiers & modifier) != 0)
                return false;

            modifiers |= modifier;
        }

        if (!TryParseKey(parts[^1], out var key))
            return false;

        gesture = new ShortcutGesture(modifiers, key);
        return true;
    }

    private static bool TryParseKey(string text, out ShortcutKey key)
    {
        key = ShortcutKey.None;
        if (text.Length == 1 && char.IsDigit(text[0]))
        {
            key = ShortcutKey.D0 + (text[0] - '0');
            return true;
        }

        // Names only: Enum.TryParse would also take a number such as "12".
        return text.Length > 0 && char.IsLetter(text[0])
            && Enum.TryParse(text, ignoreCase: true, out key)
            && Enum.IsDefined(typeof(ShortcutKey), key)
            && key != ShortcutKey.None;
    }
}
