/*
 * Maps bare navigation keys to text scroll commands and returns false for any other key; when
 * wordWrap is true, Left and Right map to nothing.
 */
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal static class TextPreviewCommandLogic
{
    public static bool TryMapScrollCommand(Keys keyData, bool wordWrap, out TextScrollCommand command)
    {
        // Only exact key values match, so a combination such as Shift+Up falls through to None.
        command = keyData switch
        {
            Keys.Up => TextScrollCommand.LineUp,
            Keys.Down => TextScrollCommand.LineDown,
            Keys.PageUp => TextScrollCommand.PageUp,
            Keys.PageDown => TextScrollCommand.PageDown,
            Keys.Home => TextScrollCommand.Top,
            Keys.End => TextScrollCommand.Bottom,
            Keys.Left when !wordWrap => TextScrollCommand.LineLeft,
            Keys.Right when !wordWrap => TextScrollCommand.LineRight,
            _ => TextScrollCommand.None
        };
        return command != TextScrollCommand.None;
    }
}
