/*
 * Immutable value with value equality holding a cursor position and two selection offsets.
 */
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers
{
    internal readonly record struct HexCursorMove(int CursorPosition, int SelectionAnchor, int SelectionEnd);
}
