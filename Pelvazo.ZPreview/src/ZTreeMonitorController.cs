/*
 * Connects a SentinelWatcher to ZPreview's events. Start takes the ZTreeWin directory from
 * configuration, checks that it exists, subscribes handlers that turn selection, key and command
 * records into this class's events, and only then starts the watcher. A selection record also
 * updates CurrentPath before SelectedPathChanged is raised. Dispose drops the watcher, so a later
 * Start builds a new one.
 */
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Pelvazo.Enums;
using Pelvazo.Sentinel;

namespace Pelvazo.ZPreview;

/// <summary>
/// Follows ZTreeWin through the sentinel file in its directory and turns its records into
/// ZPreview's events. The events come on a background thread.
/// </summary>
public sealed class ZTreeMonitorController : IDisposable
{
    private const string SENTINEL_DIRECTORY_KEY = "SentinelDirectory";

    private readonly IConfiguration _configuration;
    private readonly ILogger<ZTreeMonitorController> _logger;
    private SentinelWatcher? _watcher;

    public ZTreeMonitorController(IConfiguration configuration, ILogger<ZTreeMonitorController> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public event EventHandler<SelectedPathChangedEventArgs>? SelectedPathChanged;
    public event EventHandler? HoldRequested;
    public event EventHandler<PreviewShortcutEventArgs>? ShortcutPressed;
    public event EventHandler<CancelEventArgs>? QuitRequested;
    public event EventHandler<Exception>? ErrorRaised;

    /// <summary>
    /// ZTreeWin's directory, where it keeps sentinel.dat; null when not configured.
    /// </summary>
    public string? SentinelDirectory => string.IsNullOrWhiteSpace(_configuration[SENTINEL_DIRECTORY_KEY])
        ? null
        : _configuration[SENTINEL_DIRECTORY_KEY];

    /// <summary>
    /// IntPtr.Zero before Start; afterwards, the window handle from the header of the last handled
    /// record.
    /// </summary>
    public IntPtr ZTreeWinWindowHandle => _watcher is null ? IntPtr.Zero : new IntPtr(_watcher.Header.HWnd);

    /// <summary>
    /// The entry highlighted by the last selection record.
    /// </summary>
    public string? CurrentPath { get; private set; }

    public void Start()
    {
        // A second Start while a watcher exists does nothing.
        if (_watcher is not null)
            return;

        var directory = SentinelDirectory
            ?? throw new InvalidOperationException(
                "No ZTreeWin sentinel directory is configured. Start ZPreview with --SentinelDirectory <ZTreeWin directory> or set the environment variable Z_SentinelDirectory.");
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException($"The ZTreeWin sentinel directory '{directory}' does not exist.");

        _watcher = new SentinelWatcher(directory);
        _watcher.Selection += (_, e) =>
        {
            CurrentPath = e.ThisPath;
            SelectedPathChanged?.Invoke(this, new SelectedPathChangedEventArgs(e.ThisPath));
        };
        // The Alt flag is ORed into the virtual-key code, so key 0x70 with Alt becomes Keys.F1 |
        // Keys.Alt.
        _watcher.Key += (_, e) =>
            ShortcutPressed?.Invoke(this, new PreviewShortcutEventArgs((Keys)e.KeyCode | (e.HasAlt ? Keys.Alt : Keys.None)));
        _watcher.Command += (_, e) =>
        {
            // Trimming and upper-casing let " hold " match HOLD.
            switch (e.EntryLine.Trim().ToUpperInvariant())
            {
                case "HOLD":
                    // The response is set before the event is raised, and the watcher reads it in
                    // a finally block, so OK is still written back if a subscriber throws.
                    e.Response = CommandResponse.OK;
                    HoldRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case "QUIT":
                    e.Response = CommandResponse.OK;
                    QuitRequested?.Invoke(this, new CancelEventArgs());
                    break;
                default:
                    // Any other command line is answered with SyntaxError, and no event is raised.
                    e.Response = CommandResponse.SyntaxError;
                    break;
            }
        };
        _watcher.Unknown += (_, e) => _logger.LogDebug("Ignored sentinel command '{Command}'.", e.Header.Command);
        // Exceptions thrown by subscribers and failures to read a record or write an answer all
        // reach ErrorRaised.
        _watcher.Exception += (_, e) => ErrorRaised?.Invoke(this, e.Exception);
        _watcher.Error += (_, e) => ErrorRaised?.Invoke(this, e.Exception);
        _watcher.Start();
        _logger.LogInformation("Following ZTreeWin through {SentinelPath}.", _watcher.SentinelPath);
    }

    public void Dispose()
    {
        // Setting the field to null lets Start run again.
        _watcher?.Dispose();
        _watcher = null;
    }
}
