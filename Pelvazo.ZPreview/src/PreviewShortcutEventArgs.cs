/*
 * Carries the key combination of a shortcut press to event handlers.
 */
using System;
using System.Windows.Forms;

namespace Pelvazo.ZPreview;

public sealed class PreviewShortcutEventArgs(Keys keyData) : EventArgs
{
    public Keys KeyData { get; } = keyData;
}
