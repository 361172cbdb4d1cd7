/*
 * Turns a keystroke into a new cursor position within a byte buffer laid out in fixed-width rows,
 * then turns that move into a new selection range. TryResolveMove only computes and clamps the
 * target. ApplyMove takes that target and the current anchor and decides whether to clear, start,
 * grow, shrink or flip the selection around the anchor.
 */
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Pure navigation logic for keyboard-aware hex cursor handling.
/// </summary>
internal static class HexNavigationLogic
{
    public static bool TryResolveMove(Keys keyData, int cursorPosition, int dataLength, int bytesPerLine, int visibleLines, out int targetPosition, out bool extendSelection)
    {
        targetPosition = cursorPosition;
        extendSelection = false;

        // Empty data or a non-positive row width leaves the cursor where it is and reports no
        // move.
        if (dataLength <= 0 || bytesPerLine <= 0)
        {
            return false;
        }

        Keys modifiers = keyData & Keys.Modifiers;
        // Shift only decides whether the selection extends, so it is removed here; Ctrl or Alt in
        // any combination rejects the key.
        Keys movementModifiers = modifiers & ~Keys.Shift;
        if (movementModifiers != Keys.None)
        {
            return false;
        }

        extendSelection = modifiers.HasFlag(Keys.Shift);
        Keys keyCode = keyData & Keys.KeyCode;

        // Moves clamp to 0..dataLength-1, e.g. cursor 5, 16 bytes per line, Up gives Max(0, -11) =
        // 0; PageDown with 10 visible lines jumps 160 bytes, and zero visible lines leaves page
        // keys in place.
        targetPosition = keyCode switch
        {
            Keys.Left => Math.Max(0, cursorPosition - 1),
            Keys.Right => Math.Min(dataLength - 1, cursorPosition + 1),
            Keys.Up => Math.Max(0, cursorPosition - bytesPerLine),
            Keys.Down => Math.Min(dataLength - 1, cursorPosition + bytesPerLine),
            Keys.PageUp => Math.Max(0, cursorPosition - (visibleLines * bytesPerLine)),
            Keys.PageDown => Math.Min(dataLength - 1, cursorPosition + (visibleLines * bytesPerLine)),
            Keys.Home => 0,
            Keys.End => dataLength - 1,
            _ => -1
        };

        // Any other key gives -1, so the out value is -1 when this returns false.
        return targetPosition >= 0;
    }

    /// <summary>
    /// Applies a move with optional selection extension/retraction.
    /// When extending, the anchor stays fixed and the end follows the target.
    /// When retracting past the anchor, the selection inverts.
    /// </summary>
    public static HexCursorMove ApplyMove(int currentPosition, int targetPosition, bool extendSelection, int selectionAnchor, int selectionEnd)
    {
        if (!extendSelection)
        {
            return new HexCursorMove(targetPosition, -1, -1);
        }

        // An existing selection keeps its anchor; without one, the byte the cursor leaves becomes
        // the anchor.
        int anchor = selectionAnchor >= 0 && selectionEnd >= 0
            ? selectionAnchor
            : currentPosition;

        // Returning to the anchor collapses the selection rather than selecting one byte.
        if (targetPosition == anchor)
        {
            return new HexCursorMove(targetPosition, -1, -1);
        }

        // The end stops one byte short of the target on the anchor's side, e.g. anchor 4 and
        // target 7 give end 6, while anchor 4 and target 1 give end 2.
        int selectionEndExclusive = targetPosition > anchor
            ? targetPosition - 1
            : targetPosition + 1;

        return new HexCursorMove(targetPosition, anchor, selectionEndExclusive);
    }
}
