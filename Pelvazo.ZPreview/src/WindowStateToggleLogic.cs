/*
 * Collapses any window state to Maximized or Normal, so Minimized is never saved before minimizing
 * or reapplied on restore.
 */
using System.Windows.Forms;

namespace Pelvazo.ZPreview;

internal static class WindowStateToggleLogic
{
    public static FormWindowState ResolveStateBeforeMinimize(FormWindowState windowState) =>
        windowState == FormWindowState.Maximized
            ? FormWindowState.Maximized
            : FormWindowState.Normal;

    public static FormWindowState ResolveStateAfterRestore(FormWindowState restoreWindowState) =>
        restoreWindowState == FormWindowState.Maximized
            ? FormWindowState.Maximized
            : FormWindowState.Normal;
}
