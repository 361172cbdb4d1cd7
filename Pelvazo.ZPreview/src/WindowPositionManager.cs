/*
 * Remembers a form's placement separately for each monitor arrangement, keyed in the settings'
 * WindowPositions map by a hash of the screens' names and bounds. Save stores the normal-state
 * rectangle, state and current screen, then persists the settings. Restore looks up the current
 * arrangement, validates the entry through WindowPlacementLogic and applies it. The Manual start
 * position it sets only matters before the form is first shown.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Pelvazo.ZPreview;

public sealed class WindowPositionManager
{
    private readonly PreviewSettingsService _settingsService;

    public WindowPositionManager(PreviewSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string GetCurrentMonitorFingerprint()
    {
        // Sorting makes the key independent of screen enumeration order. Only full bounds are
        // hashed, so a taskbar move keeps the same key.
        var screens = Screen.AllScreens
            .OrderBy(screen => screen.DeviceName, StringComparer.OrdinalIgnoreCase)
            .Select(screen =>
                $"{screen.DeviceName}:{screen.Bounds.X},{screen.Bounds.Y},{screen.Bounds.Width},{screen.Bounds.Height}")
            .ToArray();
        var text = string.Join("|", screens);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public void Restore(Form form)
    {
        var fingerprint = GetCurrentMonitorFingerprint();
        // An arrangement never saved before leaves the form's default placement in place.
        if (!_settingsService.Current.WindowPositions.TryGetValue(fingerprint, out var placement))
        {
            return;
        }

        var monitors = Screen.AllScreens
            .Select(
                screen => new MonitorPlacement(
                    screen.DeviceName,
                    screen.Bounds,
                    screen.WorkingArea))
            .ToArray();
        var restoreBounds = WindowPlacementLogic.ResolveRestoreBounds(
            placement,
            monitors,
            form.MinimumSize);
        if (restoreBounds is null)
        {
            return;
        }

        form.StartPosition = FormStartPosition.Manual;
        // The form is set to Normal first so that DesktopBounds places the normal rectangle. The
        // stored state is applied afterwards, so a maximized window returns to that rectangle when
        // restored, and an unparseable state leaves it Normal.
        form.WindowState = FormWindowState.Normal;
        form.DesktopBounds = restoreBounds.Value;
        if (Enum.TryParse<FormWindowState>(placement.State, ignoreCase: true, out var state))
        {
            form.WindowState = state;
        }
    }

    public void Save(Form form)
    {
        var fingerprint = GetCurrentMonitorFingerprint();
        // When the form is maximized or minimized, DesktopBounds describes that state, so
        // RestoreBounds supplies the normal rectangle instead.
        var bounds = form.WindowState == FormWindowState.Normal
            ? form.DesktopBounds
            : form.RestoreBounds;
        _settingsService.Current.WindowPositions[fingerprint] = new StoredWindowPlacement
        {
            X = bounds.X,
            Y = bounds.Y,
            Width = Math.Max(form.MinimumSize.Width, bounds.Width),
            Height = Math.Max(form.MinimumSize.Height, bounds.Height),
            State = form.WindowState.ToString(),
            ScreenDeviceName = Screen.FromHandle(form.Handle).DeviceName,
        };
        _settingsService.Save();
    }
}
