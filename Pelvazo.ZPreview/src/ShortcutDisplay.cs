/*
 * Turns a key combination into display text, falling back to the enum name when it is not a
 * recognized shortcut.
 */
using Pelvazo.ZPreview.Core;
using System.Windows.Forms;

namespace Pelvazo.ZPreview;

internal static class ShortcutDisplay
{
    public static string Format(Keys keyData)
    {
        if (!ShortcutKeys.TryFromKeys(keyData, out var shortcut))
            return keyData.ToString();

        return ShortcutText.Format(shortcut);
    }
}
