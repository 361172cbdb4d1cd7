/*
 * Shows a live preview of the file that a ZTreeWin monitor controller reports as selected,
 * choosing a handler from the catalog and settings and hosting that handler's control in a panel.
 * Controller events may arrive off the UI thread and are marshalled here, with path changes passed
 * through a latest-value dispatcher and drained in one flush. Freezing and minimizing both stop
 * reloads, keep the newest path in _pendingPath and load it when released. Keyboard shortcuts, the
 * Commands menu and toolbar buttons run command ids resolved by the command service: "app"
 * commands run in this form, and the rest go to the active preview control. The
 * _loadingHandlerSelection and _loadingPreview flags keep the combo box's change handler from
 * reloading while code sets its selection.
 */
using System.Text;
using System.Drawing.Drawing2D;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

public sealed class MainForm : Form
{
    private const int _defaultFormWidth = 1200;
    private const int _defaultFormHeight = 760;
    private const int _minimumFormWidth = 900;
    private const int _minimumFormHeight = 360;
    private const int _fileNameLabelHeight = 48;
    private const int _handlerComboBoxMinimumWidth = 280;
    private const int _handlerComboBoxMaximumWidth = 420;
    /// <summary>
    /// Extra width added to the longest measured item text, on top of the vertical scroll bar
    /// width, when sizing the handler combo box.
    /// </summary>
    private const int _comboBoxMeasurementPadding = 36;
    /// <summary>
    /// Subtracted from the screen's working-area width to cap how wide the handler drop-down list
    /// may open.
    /// </summary>
    private const int _dropDownScreenPadding = 32;
    private readonly PreviewHandlerCatalog _catalog;
    private readonly PreviewCommandService _commandService;
    private readonly ZTreeMonitorController _controller;
    private readonly PreviewSettingsService _settingsService;
    private readonly WindowPositionManager _windowPositionManager;
    private readonly ILogger<MainForm> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ToolStrip _toolStrip;
    private readonly ToolStripComboBox _handlerComboBox;
    private readonly ToolStripButton _freezeButton;
    private readonly ToolStripDropDownButton _commandsButton;
    private readonly ToolStripButton _configButton;
    private readonly ToolStripButton _useAsFirstForExtensionButton;
    private readonly ToolStripButton _zTreeWinButton;
    private readonly Label _fileNameLabel;
    private readonly Panel _previewPanel;
    private readonly StatusStrip _statusStrip;
    private readonly ToolStripStatusLabel _statusLabel;
    /// <summary>
    /// Set on the first Shown event so controller subscriptions and Start happen once even if Shown
    /// fires again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while code fills or selects the handler combo box, so OnHandlerSelectionChanged ignores
    /// those programmatic changes.
    /// </summary>
    private bool _loadingHandlerSelection;
    /// <summary>
    /// True for the whole of LoadPreview; a selection change raised during a load is ignored rather
    /// than starting a nested load.
    /// </summary>
    private bool _loadingPreview;
    /// <summary>
    /// Frozen: new paths from ZTreeWin are held in _pendingPath instead of loading. Paused: the
    /// window is minimized and the preview is released.
    /// </summary>
    private bool _isFrozen;
    private bool _isPaused;
    /// <summary>
    /// Blocks a second queued configuration dialog while one is already posted or showing.
    /// </summary>
    private bool _openingConfigurationDialog;
    /// <summary>
    /// Window state to return to when ToggleMinimize restores the form, and the normal bounds to
    /// reapply first if that state is maximized.
    /// </summary>
    private FormWindowState _restoreWindowState;
    private Rectangle? _restoreNormalBounds;
    /// <summary>
    /// Handler id the user picked from the combo box, per lower-cased extension, kept only in
    /// memory; PruneSelectedHandlerForExtension drops entries whose handler is no longer enabled.
    /// </summary>
    private readonly Dictionary<string, string> _selectedHandlerIdsByExtension = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Coalesces path changes raised on other threads; Enqueue returning true is the cue to post
    /// one flush to the UI thread.
    /// </summary>
    private readonly LatestValueDispatcher<string> _selectedPathDispatcher = new();
    /// <summary>
    /// _displayedPath is the path last passed to LoadPreview, even when only a placeholder shows;
    /// _pendingPath holds the newest path while frozen or paused.
    /// </summary>
    private string? _displayedPath;
    private string? _pendingPath;
    private IPreviewHandler? _activeHandler;
    private Control? _activePreviewControl;

    public MainForm(
        PreviewHandlerCatalog catalog,
        PreviewCommandService commandService,
        ZTreeMonitorController controller,
        PreviewSettingsService settingsService,
        WindowPositionManager windowPositionManager,
        ILogger<MainForm> logger,
        ILoggerFactory loggerFactory)
    {
        _catalog = catalog;
        _commandService = commandService;
        _controller = controller;
        _settingsService = settingsService;
        _windowPositionManager = windowPositionManager;
        _logger = logger;
        _loggerFactory = loggerFactory;

        // Layout values are written for 96 DPI and scaled by the current DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ZPreview";
        Width = _defaultFormWidth;
        Height = _defaultFormHeight;
        MinimumSize = new Size(_minimumFormWidth, _minimumFormHeight);
        KeyPreview = true;
        // Keeps the default form icon when the assembly's associated icon cannot be found.
        Icon = TryLoadApplicationIcon() ?? Icon;

        _toolStrip = new ToolStrip();
        _handlerComboBox = new ToolStripComboBox
        {
            AutoSize = false,
            Width = _handlerComboBoxMinimumWidth,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Re-measures just before the list opens so long handler names are not cut off in the
        // drop-down.
        _handlerComboBox.ComboBox.DropDown += (_, _) => AdjustToolStripComboBoxWidth(_handlerComboBox);
        _freezeButton = new ToolStripButton("Freeze")
        {
            CheckOnClick = true,
            Image = CreateFreezeIconBitmap(),
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
        };
        _commandsButton = new ToolStripDropDownButton("Commands")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text
        };
        _configButton = new ToolStripButton("Configuration")
        {
            Image = CreateConfigurationIconBitmap(),
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
        };
        _useAsFirstForExtensionButton = new ToolStripButton("Use First For Extension")
        {
            Enabled = false,
            Image = CreateUseFirstForExtensionIconBitmap(),
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
        };
        _zTreeWinButton = new ToolStripButton("ZTreeWin")
        {
            ToolTipText = "Activate ZTreeWin"
        };

        _toolStrip.Items.Add(new ToolStripLabel("Handler"));
        _toolStrip.Items.Add(_handlerComboBox);
        _toolStrip.Items.Add(new ToolStripSeparator());
        _toolStrip.Items.Add(_useAsFirstForExtensionButton);
        _toolStrip.Items.Add(_freezeButton);
        _toolStrip.Items.Add(new ToolStripSeparator());
        _toolStrip.Items.Add(_zTreeWinButton);
        _toolStrip.Items.Add(_commandsButton);
        _toolStrip.Items.Add(_configButton);

        _fileNameLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = _fileNameLabelHeight,
            Padding = new Padding(8, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            BorderStyle = BorderStyle.FixedSingle,
            Cursor = Cursors.Hand
        };
        _previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(4)
        };
        _statusStrip = new StatusStrip();
        _statusLabel = new ToolStripStatusLabel
        {
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _statusStrip.Items.Add(_statusLabel);

        // Docking follows the order controls were added: the Fill panel is added first so it is
        // laid out last and takes only the space left by the status strip, tool strip and the
        // file-name label below the tool strip.
        Controls.Add(_previewPanel);
        Controls.Add(_fileNameLabel);
        Controls.Add(_toolStrip);
        Controls.Add(_statusStrip);

        _handlerComboBox.SelectedIndexChanged += OnHandlerSelectionChanged;
        _freezeButton.CheckedChanged += (_, _) => SetFrozen(_freezeButton.Checked);
        _commandsButton.DropDownOpening += (_, _) => PopulateCommandsMenu();
        _configButton.Click += (_, _) => QueueConfigurationDialog();
        _useAsFirstForExtensionButton.Click += (_, _) => SetCurrentHandlerAsFirstForExtension();
        _zTreeWinButton.Click += (_, _) => ActivateZTreeWin();
        _fileNameLabel.Click += (_, _) => CopyDisplayedPathToClipboard();
        Shown += OnShown;
        FormClosing += OnFormClosing;
        Resize += OnResize;
        Move += OnMoveOrResizeEnd;
        ResizeEnd += OnMoveOrResizeEnd;

        // Placeholder shown until the controller reports the first path.
        ShowPlaceholder("Waiting for a selected file from ZTreeWin.");
        _toolStrip.ImageScalingSize = new Size(16, 16);
        // Restored after the default size is set, so a saved position overrides those defaults.
        _windowPositionManager.Restore(this);
    }

    /// <summary>
    /// Runs configured shortcuts before the focused control sees the key; a handled key refreshes
    /// the status text and is not passed on.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (TryExecuteShortcut(keyData))
        {
            SetStatus(BuildStatusText(_displayedPath, _activeHandler, _activePreviewControl));
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Subscribes and starts monitoring only once the form is shown, so BeginInvoke from controller
    /// threads has a window handle to post to.
    /// </summary>
    private void OnShown(object? sender, EventArgs e)
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _controller.SelectedPathChanged += OnSelectedPathChanged;
        _controller.HoldRequested += OnHoldRequested;
        _controller.ShortcutPressed += OnShortcutPressed;
        _controller.QuitRequested += OnQuitRequested;
        _controller.ErrorRaised += OnErrorRaised;

        try
        {
            // If Start throws, the exception's message is shown in the preview area and the form
            // stays open without monitoring.
            _controller.Start();
            TryLoadZTreeWinButtonIcon();
            ActivateZTreeWin();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to start ZPreview monitoring.");
            ShowPlaceholder(exception.Message);
            SetStatus("Could not start ZTreeWin monitoring.");
        }
    }

    /// <summary>
    /// Uses the icon associated with ZTW.EXE in the controller's sentinel directory; when there is
    /// no directory, no file or extraction fails, the button keeps its text-only look.
    /// </summary>
    private void TryLoadZTreeWinButtonIcon()
    {
        var sentinelDirectory = _controller.SentinelDirectory;
        if (sentinelDirectory is null)
        {
            return;
        }

        var ztwExePath = Path.Combine(sentinelDirectory, "ZTW.EXE");
        if (!File.Exists(ztwExePath))
        {
            return;
        }

        try
        {
            using var icon = Icon.ExtractAssociatedIcon(ztwExePath);
            if (icon is not null)
            {
                // ToBitmap gives the button its own image, so the icon can be disposed at the end
                // of the using block.
                _zTreeWinButton.Image = icon.ToBitmap();
                _zTreeWinButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not load ZTW.EXE icon.");
        }
    }

    private void ActivateZTreeWin()
    {
        // A zero handle means no ZTreeWin window is known, and the call does nothing.
        var handle = _controller.ZTreeWinWindowHandle;
        if (handle != IntPtr.Zero)
        {
            NativeMethods.SetForegroundWindow(handle);
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Unsubscribes first so no controller callback reaches the form after the preview is
        // released.
        _controller.SelectedPathChanged -= OnSelectedPathChanged;
        _controller.HoldRequested -= OnHoldRequested;
        _controller.ShortcutPressed -= OnShortcutPressed;
        _controller.QuitRequested -= OnQuitRequested;
        _controller.ErrorRaised -= OnErrorRaised;
        // Saves the window position and then releases the preview so file resources held by the
        // control are let go before the form closes.
        _windowPositionManager.Save(this);
        ReleaseActivePreview();
    }

    /// <summary>
    /// Minimizing by any means pauses; any other state resumes only if a pause is in effect.
    /// </summary>
    private void OnResize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            PausePreviewUpdates();
            return;
        }

        if (_isPaused)
        {
            ResumePreviewUpdates();
        }
    }

    private void OnMoveOrResizeEnd(object? sender, EventArgs e)
    {
        // Minimized bounds are not saved, so the stored position is always a visible one.
        if (WindowState != FormWindowState.Minimized)
        {
            _windowPositionManager.Save(this);
        }
    }

    /// <summary>
    /// On the UI thread the path is handled at once; from another thread it goes through the
    /// dispatcher, and a flush is posted only when Enqueue returns true.
    /// </summary>
    private void OnSelectedPathChanged(object? sender, SelectedPathChangedEventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        if (!InvokeRequired)
        {
            HandleSelectedPathChanged(e.Path);
            return;
        }

        if (_selectedPathDispatcher.Enqueue(e.Path))
        {
            BeginInvoke(new Action(FlushQueuedSelectedPathChanges));
        }
    }

    private void OnHoldRequested(object? sender, EventArgs e)
    {
        RunOnUiThread(HandleHoldRequested);
    }

    private void OnShortcutPressed(object? sender, PreviewShortcutEventArgs e)
    {
        RunOnUiThread(() => HandleShortcut(e));
    }

    private void OnQuitRequested(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        RunOnUiThread(() => HandleQuitRequested(e));
    }

    private void HandleQuitRequested(System.ComponentModel.CancelEventArgs e)
    {
        // When the setting says to stay open, Cancel is set and only the status text changes.
        if (!_settingsService.Current.General.ExitWhenZTreeWinQuits)
        {
            e.Cancel = true;
            SetStatus("ZTreeWin quit; ZPreview remains open.");
            return;
        }

        Close();
    }

    private void OnErrorRaised(object? sender, Exception e)
    {
        RunOnUiThread(() => SetStatus(e.Message));
    }

    /// <summary>
    /// Frozen is checked before paused, so a frozen and minimized form still reports that changes
    /// are being held. Both keep only the newest path.
    /// </summary>
    private void HandleSelectedPathChanged(string path)
    {
        if (_isFrozen)
        {
            _pendingPath = path;
            SetStatus("Preview is frozen; changes are being held.");
            return;
        }

        if (_isPaused)
        {
            _pendingPath = path;
            return;
        }

        // The same path, compared case-insensitively, is skipped only when a preview control
        // exists; a path that last showed a placeholder is loaded again.
        if (string.Equals(path, _displayedPath, StringComparison.OrdinalIgnoreCase) && _activePreviewControl is not null)
        {
            return;
        }

        LoadPreview(path, preferredHandler: null);
    }

    /// <summary>
    /// Handles one path and keeps going while the dispatcher reports another dispatch scheduled, so
    /// several paths queued in a burst are drained in one posted call.
    /// </summary>
    private void FlushQueuedSelectedPathChanges()
    {
        do
        {
            HandleSelectedPathChanged(_selectedPathDispatcher.Dequeue());
        }
        while (_selectedPathDispatcher.HasScheduledDispatch);
    }

    private void HandleHoldRequested()
    {
        // Disposing the preview control lets go of the file so ZTreeWin can edit it; the next path
        // change loads a fresh preview.
        ReleaseActivePreview();
        ShowPlaceholder("File is being edited by ZTreeWin...");
        SetStatus("Preview temporarily released for file editing.");
    }

    private void HandleShortcut(PreviewShortcutEventArgs e)
    {
        if (TryExecuteShortcut(e.KeyData))
        {
            SetStatus(BuildStatusText(_displayedPath, _activeHandler, _activePreviewControl));
        }
    }

    /// <summary>
    /// Restoring to maximized first sets Normal and reapplies the bounds saved before minimizing,
    /// so a later un-maximize returns the window to those bounds.
    /// </summary>
    private void ToggleMinimize()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            var restoreState = WindowStateToggleLogic.ResolveStateAfterRestore(_restoreWindowState);
            if (restoreState == FormWindowState.Maximized && _restoreNormalBounds.HasValue)
            {
                WindowState = FormWindowState.Normal;
                DesktopBounds = _restoreNormalBounds.Value;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                WindowState = restoreState;
            }

            _restoreNormalBounds = null;
            Activate();
            ResumePreviewUpdates();
            return;
        }

        _restoreWindowState = WindowStateToggleLogic.ResolveStateBeforeMinimize(WindowState);
        if (WindowState == FormWindowState.Maximized)
        {
            // RestoreBounds of a maximized window is its normal-state size and place, which
            // maximizing again would otherwise lose.
            _restoreNormalBounds = RestoreBounds;
        }

        PausePreviewUpdates();
        WindowState = FormWindowState.Minimized;
    }

    private void RequestApplicationExit()
    {
        Application.Exit();
    }

    /// <summary>
    /// Repeated calls do nothing. An already held path wins; otherwise the displayed path, or the
    /// controller's current path, is kept to reload on resume.
    /// </summary>
    private void PausePreviewUpdates()
    {
        if (_isPaused)
        {
            return;
        }

        _isPaused = true;
        if (_pendingPath is null)
        {
            _pendingPath = _displayedPath ?? _controller.CurrentPath;
        }

        ReleaseActivePreview();
        ShowPlaceholder("Preview is paused because the window is minimized.");
        // The label keeps showing the last displayed path with a [Paused] tag, not the held path.
        UpdateFileLabel(_displayedPath, isPaused: true, isFrozen: _isFrozen);
        SetStatus("Preview paused.");
    }

    private void ResumePreviewUpdates()
    {
        _isPaused = false;
        if (_isFrozen)
        {
            // A frozen preview shows its file again; the held path waits for the unfreeze.
            LoadPreview(_displayedPath, preferredHandler: null);
            return;
        }

        // Loads the held path, or the controller's current one if none was held, and clears it so
        // it is not loaded again.
        var pendingPath = _pendingPath ?? _controller.CurrentPath;
        _pendingPath = null;
        LoadPreview(pendingPath, preferredHandler: null);
    }

    /// <summary>
    /// Freeze only sets the flag and labels; unfreezing loads the held path or the controller's
    /// current path unless the window is minimized.
    /// </summary>
    private void SetFrozen(bool isFrozen)
    {
        _isFrozen = isFrozen;
        _freezeButton.Text = isFrozen ? "Resume Following" : "Freeze";

        if (!isFrozen)
        {
            if (_isPaused)
            {
                // While minimized the held path stays pending; restoring the window loads it.
                UpdateFileLabel(_displayedPath, isPaused: true, isFrozen: false);
                return;
            }

            var pendingPath = _pendingPath ?? _controller.CurrentPath;
            _pendingPath = null;
            LoadPreview(pendingPath, preferredHandler: null);
            return;
        }

        SetStatus("Preview frozen; ignoring ZTreeWin changes.");
        UpdateFileLabel(_displayedPath, _isPaused, isFrozen: true);
    }

    private void LoadPreview(string? path, IPreviewHandler? preferredHandler)
    {
        // The flag is cleared in finally, so a throwing load still lets later selection changes
        // through.
        _loadingPreview = true;
        try
        {
            LoadPreviewCore(path, preferredHandler);
        }
        finally
        {
            _loadingPreview = false;
        }
    }

    private void LoadPreviewCore(string? path, IPreviewHandler? preferredHandler)
    {
        // The path is recorded and labelled before any check, so a missing file or directory still
        // shows its path and can be copied.
        _displayedPath = path;
        UpdateFileLabel(path, _isPaused, _isFrozen);

        if (string.IsNullOrWhiteSpace(path))
        {
            ReleaseActivePreview();
            ShowPlaceholder("No file selected.");
            PopulateHandlerList([]);
            SetStatus("No file selected.");
            return;
        }

        // File.Exists is false for directories, so a directory gets its own placeholder message.
        if (!File.Exists(path))
        {
            ReleaseActivePreview();
            ShowPlaceholder(Directory.Exists(path) ? "The selected item is a directory." : "The selected file no longer exists.");
            PopulateHandlerList([]);
            SetStatus(path);
            return;
        }

        // Handlers that support the path are filtered through the settings, and a remembered
        // manual choice no longer in the enabled list is dropped before the combo box is refilled.
        var supportedHandlers = _catalog.GetSupportedHandlers(path);
        var enabledHandlers = _settingsService.GetEnabledHandlers(path, supportedHandlers);
        PruneSelectedHandlerForExtension(path, enabledHandlers);
        PopulateHandlerList(enabledHandlers);

        if (enabledHandlers.Count == 0)
        {
            ReleaseActivePreview();
            ShowPlaceholder("No enabled preview handler is available for this file.");
            SetStatus(path);
            return;
        }

        // The resolver is given the enabled and automatic lists together with the explicitly
        // requested handler id and the remembered id for this extension.
        var automaticHandlers = _settingsService.GetAutomaticHandlers(path, supportedHandlers);
        var extension = NormalizeExtension(path);
        _selectedHandlerIdsByExtension.TryGetValue(extension, out var selectedHandlerId);
        var handler = PreviewHandlerSelectionResolver.Resolve(
            enabledHandlers,
            automaticHandlers,
            preferredHandler?.Id,
            selectedHandlerId);

        // A null result means handlers exist but none was picked automatically; the list stays
        // filled so the user can choose one.
        if (handler is null)
        {
            ReleaseActivePreview();
            ShowPlaceholder("No automatic preview selected. Choose a handler manually from the list above.");
            SetStatus("No automatic preview configured.");
            return;
        }

        // The old control is released before the new one is created, so at most one preview
        // control is alive.
        ReleaseActivePreview();
        try
        {
            _activeHandler = handler;
            _activePreviewControl = handler.CreatePreviewControl(path);
            _activePreviewControl.Dock = DockStyle.Fill;
            // The status source may be nested inside the control; its text changes refresh the
            // status bar until ReleaseActivePreview unsubscribes.
            if (FindInPreview<IPreviewStatusSource>(_activePreviewControl) is { } statusSource)
            {
                statusSource.StatusTextChanged += OnPreviewStatusTextChanged;
            }

            _previewPanel.Controls.Clear();
            _previewPanel.Controls.Add(_activePreviewControl);
            SyncHandlerSelection(handler);
            SetStatus(BuildStatusText(path, handler, _activePreviewControl));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to create preview for '{Path}' with handler {HandlerId}.", path, handler.Id);
            ReleaseActivePreview();
            ShowPlaceholder(exception.Message);
            SetStatus("Failed to create preview.");
        }
    }

    /// <summary>
    /// Releases file resources and unsubscribes before disposing, then disposes any leftover child
    /// of the panel.
    /// </summary>
    private void ReleaseActivePreview()
    {
        if (_activePreviewControl is IFileResourcePreview filePreview)
        {
            filePreview.ReleaseFileResources();
        }

        if (FindInPreview<IPreviewStatusSource>(_activePreviewControl) is { } statusSource)
        {
            statusSource.StatusTextChanged -= OnPreviewStatusTextChanged;
        }

        if (_activePreviewControl is not null)
        {
            _previewPanel.Controls.Remove(_activePreviewControl);
            _activePreviewControl.Dispose();
            _activePreviewControl = null;
        }

        _activeHandler = null;
        // Any placeholder label left is disposed, which also removes it, so after this call the
        // panel is always empty.
        foreach (var placeholder in _previewPanel.Controls.Cast<Control>().ToList())
        {
            placeholder.Dispose();
        }
    }

    /// <summary>
    /// Index 0 is always the placeholder item, even for an empty handler list, and selecting it
    /// under the flag triggers no load.
    /// </summary>
    private void PopulateHandlerList(IReadOnlyList<IPreviewHandler> handlers)
    {
        _loadingHandlerSelection = true;
        try
        {
            _handlerComboBox.Items.Clear();
            _handlerComboBox.Items.Add(HandlerItem.Placeholder);

            foreach (var handler in handlers)
            {
                _handlerComboBox.Items.Add(new HandlerItem(handler));
            }

            _handlerComboBox.Enabled = true;
            _handlerComboBox.SelectedIndex = 0;
            AdjustToolStripComboBoxWidth(_handlerComboBox);
        }
        finally
        {
            _loadingHandlerSelection = false;
        }

        UpdateUseAsFirstForExtensionButtonState();
    }

    /// <summary>
    /// Selects the combo item holding this exact handler instance, compared by reference; if none
    /// matches, the selection is left as it was.
    /// </summary>
    private void SyncHandlerSelection(IPreviewHandler handler)
    {
        if (IsDisposed || _handlerComboBox.IsDisposed || _handlerComboBox.ComboBox.IsDisposed)
        {
            return;
        }

        var comboBox = _handlerComboBox.ComboBox;
        _loadingHandlerSelection = true;
        try
        {
            for (var index = 0; index < comboBox.Items.Count; index++)
            {
                if (comboBox.Items[index] is HandlerItem item && ReferenceEquals(item.Handler, handler))
                {
                    _handlerComboBox.SelectedIndex = index;
                    break;
                }
            }
        }
        finally
        {
            _loadingHandlerSelection = false;
        }

        UpdateUseAsFirstForExtensionButtonState();
    }

    /// <summary>
    /// Runs only for user or shortcut selections. Choosing the placeholder or the already active
    /// handler loads nothing.
    /// </summary>
    private void OnHandlerSelectionChanged(object? sender, EventArgs e)
    {
        if (_loadingHandlerSelection || _loadingPreview || _handlerComboBox.SelectedItem is not HandlerItem item)
        {
            return;
        }

        if (item.IsPlaceholder || item.Handler is null)
        {
            UpdateUseAsFirstForExtensionButtonState();
            return;
        }

        if (_activeHandler is not null && ReferenceEquals(_activeHandler, item.Handler))
        {
            UpdateUseAsFirstForExtensionButtonState();
            return;
        }

        // The choice is remembered per extension so later files of that type open with this
        // handler while it stays enabled.
        var extension = NormalizeExtension(_displayedPath);
        if (!string.IsNullOrEmpty(extension))
        {
            _selectedHandlerIdsByExtension[extension] = item.Handler.Id;
        }

        LoadPreview(_displayedPath, item.Handler);
        UpdateUseAsFirstForExtensionButtonState();
    }

    private void OnPreviewStatusTextChanged(object? sender, EventArgs e)
    {
        SetStatus(BuildStatusText(_displayedPath, _activeHandler, _activePreviewControl));
    }

    private void ShowConfigurationDialog()
    {
        using var dialog = new ConfigurationForm(_loggerFactory.CreateLogger<ConfigurationForm>(), _catalog, _commandService, _settingsService);
        // Only OK reloads, so changed settings take effect on the displayed path, or on the
        // controller's current path when nothing is displayed.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            LoadPreview(_displayedPath ?? _controller.CurrentPath, preferredHandler: null);
        }
    }

    private bool TryExecuteShortcut(Keys keyData)
    {
        // Resolution is given the active handler's id, so handler-specific bindings can take part;
        // an unresolved key returns false and falls through to normal key handling.
        if (!_commandService.TryResolve(keyData, _activeHandler?.Id, out var definition) || definition is null)
        {
            return false;
        }

        return TryExecuteCommand(definition.Id, definition.CommandSource);
    }

    private bool TryExecuteCommand(string commandId, string commandSource)
    {
        if (string.Equals(commandSource, "app", StringComparison.Ordinal))
        {
            return TryExecuteAppCommand(commandId);
        }

        // A handler command runs only when its source equals the active handler's id and the
        // preview contains an IPreviewCommandHandler.
        if (FindInPreview<IPreviewCommandHandler>(_activePreviewControl) is { } commandHandler &&
            string.Equals(commandSource, _activeHandler?.Id, StringComparison.Ordinal))
        {
            return commandHandler.TryExecuteCommand(commandId);
        }

        return false;
    }

    /// <summary>
    /// The preview control itself, or the first control inside it, that is a T (a command handler
    /// or status source): the hex preview holds its byte view in a split container.
    /// </summary>
    internal static T? FindInPreview<T>(Control? control) where T : class =>
        control as T
        ?? control?.Controls.Cast<Control>().Select(FindInPreview<T>).FirstOrDefault(found => found is not null);

    private bool TryExecuteAppCommand(string commandId)
    {
        switch (commandId)
        {
            case "app.commandPalette":
                ShowCommandsMenu();
                return true;
            case "app.toggleMinimize":
                ToggleMinimize();
                return true;
            case "app.closeWindow":
                RequestApplicationExit();
                return true;
            case "app.toggleFreeze":
                // Changing Checked raises CheckedChanged, which calls SetFrozen, so the shortcut
                // behaves the same as clicking the button.
                _freezeButton.Checked = !_freezeButton.Checked;
                return true;
            case "app.nextHandler":
                // These set the combo box's SelectedIndex, and OnHandlerSelectionChanged then does
                // the actual loading.
                SelectRelativeHandler(1);
                return true;
            case "app.previousHandler":
                SelectRelativeHandler(-1);
                return true;
            case "app.autoSelectHandler":
                SelectAutomaticHandler();
                return true;
            case "app.selectHandler.1":
                SelectHandlerByShortcutIndex(1);
                return true;
            case "app.selectHandler.2":
                SelectHandlerByShortcutIndex(2);
                return true;
            case "app.selectHandler.3":
                SelectHandlerByShortcutIndex(3);
                return true;
            case "app.selectHandler.4":
                SelectHandlerByShortcutIndex(4);
                return true;
            case "app.selectHandler.5":
                SelectHandlerByShortcutIndex(5);
                return true;
            case "app.selectHandler.6":
                SelectHandlerByShortcutIndex(6);
                return true;
            case "app.selectHandler.7":
                SelectHandlerByShortcutIndex(7);
                return true;
            case "app.selectHandler.8":
                SelectHandlerByShortcutIndex(8);
                return true;
            case "app.selectHandler.9":
                SelectHandlerByShortcutIndex(9);
                return true;
            case "app.useHandlerAsFirstForExtension":
                SetCurrentHandlerAsFirstForExtension();
                return true;
            case "app.activateZTreeWin":
                ActivateZTreeWin();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Rebuilt on every opening so the list matches the handler active at that moment.
    /// </summary>
    private void PopulateCommandsMenu()
    {
        _commandsButton.DropDownItems.Clear();
        foreach (var definition in GetVisibleCommandDefinitions())
        {
            var item = new ToolStripMenuItem(definition.DisplayName)
            {
                Tag = definition,
                ShortcutKeyDisplayString = _commandService.GetPrimaryShortcutDisplay(definition.Id),
                ToolTipText = definition.Description
            };
            // Each item captures its own definition; the result of running it is ignored.
            item.Click += (_, _) => TryExecuteCommand(definition.Id, definition.CommandSource);
            _commandsButton.DropDownItems.Add(item);
        }
    }

    private IReadOnlyList<PreviewCommandDefinition> GetVisibleCommandDefinitions()
    {
        // Only app commands and commands of the active handler appear, grouped by source and then
        // sorted by display name.
        return _commandService.GetAllDefinitions()
            .Where(definition =>
                string.Equals(definition.CommandSource, "app", StringComparison.Ordinal) ||
                string.Equals(definition.CommandSource, _activeHandler?.Id, StringComparison.Ordinal))
            .OrderBy(definition => definition.CommandSource, StringComparer.Ordinal)
            .ThenBy(definition => definition.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void ShowCommandsMenu()
    {
        PopulateCommandsMenu();
        _commandsButton.ShowDropDown();
    }

    /// <summary>
    /// The dialog is posted rather than shown inside the click handler, so the click finishes
    /// before the modal dialog starts; the flag stops a second one being queued.
    /// </summary>
    private void QueueConfigurationDialog()
    {
        if (_openingConfigurationDialog)
        {
            return;
        }

        _openingConfigurationDialog = true;
        BeginInvoke(new Action(() =>
        {
            try
            {
                ShowConfigurationDialog();
            }
            finally
            {
                _openingConfigurationDialog = false;
            }
        }));
    }

    private void ShowPlaceholder(string message)
    {
        // Disposing each child also removes it from the panel, so only the new label remains.
        foreach (var previous in _previewPanel.Controls.Cast<Control>().ToList())
        {
            previous.Dispose();
        }

        _previewPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = message,
            TextAlign = ContentAlignment.MiddleCenter
        });
        UpdateUseAsFirstForExtensionButtonState();
    }

    /// <summary>
    /// Moves the selected handler to the front of this extension's override list, saves the
    /// settings and reloads with it.
    /// </summary>
    private void SetCurrentHandlerAsFirstForExtension()
    {
        var selectedItem = _handlerComboBox.SelectedItem as HandlerItem;
        if (selectedItem is null || selectedItem.IsPlaceholder || selectedItem.Handler is null)
        {
            return;
        }

        var path = _displayedPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var extension = NormalizeExtension(path);
        if (string.IsNullOrWhiteSpace(extension))
        {
            SetStatus("Current item has no file extension.");
            return;
        }

        var configurableHandlers = _catalog.ConfigurableHandlers;
        // The handler must be one the catalog lists as configurable, otherwise nothing is saved.
        if (!configurableHandlers.Any(handler => string.Equals(handler.Id, selectedItem.Handler.Id, StringComparison.Ordinal)))
        {
            SetStatus("No handlers are available for the current file.");
            return;
        }

        var overrides = _settingsService.GetExtensionOverrideSnapshots(configurableHandlers);
        if (!overrides.TryGetValue(extension, out var extensionPreferences))
        {
            extensionPreferences = [];
        }

        // The current mode is taken from this extension's override first, then from the default
        // order. If neither lists the handler, it is added as Automatic.
        var currentPreference = extensionPreferences.FirstOrDefault(preference => string.Equals(preference.Id, selectedItem.Handler.Id, StringComparison.Ordinal))
            ?? _settingsService.GetDefaultOrderSnapshot(configurableHandlers).FirstOrDefault(preference => string.Equals(preference.Id, selectedItem.Handler.Id, StringComparison.Ordinal));
        // A handler not found in either list gets Automatic; otherwise its existing mode is kept
        // so only its position changes.
        var mode = currentPreference?.Mode ?? PreviewHandlerMode.Automatic;

        // Any earlier entry for the handler is removed before inserting at index 0, so it is never
        // listed twice.
        extensionPreferences = [.. extensionPreferences.Where(preference => !string.Equals(preference.Id, selectedItem.Handler.Id, StringComparison.Ordinal))];
        extensionPreferences.Insert(0, new PreviewHandlerPreference
        {
            Id = selectedItem.Handler.Id,
            Mode = mode
        });
        overrides[extension] = extensionPreferences;
        _settingsService.ReplaceExtensionOverrides(overrides);
        _settingsService.Save();
        SetStatus($"'{selectedItem.Handler.DisplayName}' is now first for {extension}.");
        LoadPreview(path, selectedItem.Handler);
    }

    private void UpdateUseAsFirstForExtensionButtonState()
    {
        var selectedItem = _handlerComboBox.SelectedItem as HandlerItem;
        // Enabled only for a real handler item while the displayed path has an extension.
        _useAsFirstForExtensionButton.Enabled =
            selectedItem is not null &&
            !selectedItem.IsPlaceholder &&
            selectedItem.Handler is not null &&
            !string.IsNullOrWhiteSpace(NormalizeExtension(_displayedPath));
    }

    /// <summary>
    /// Moves through real handlers without wrapping. With three handlers and the second selected,
    /// +1 picks the third and +1 again stays there. With no current match, +1 picks the first and
    /// -1 the last.
    /// </summary>
    private void SelectRelativeHandler(int offset)
    {
        var items = GetSelectableHandlerItems();
        if (items.Count == 0)
        {
            return;
        }

        // When the placeholder is shown, the active handler's position is used instead.
        var currentIndex = items.FindIndex(item => item.ComboBoxIndex == _handlerComboBox.SelectedIndex);
        if (currentIndex < 0)
        {
            currentIndex = _activeHandler is null
                ? -1
                : items.FindIndex(item => ReferenceEquals(item.Handler, _activeHandler));
        }

        var newIndex = currentIndex < 0
            ? (offset >= 0 ? 0 : items.Count - 1)
            : Math.Clamp(currentIndex + offset, 0, items.Count - 1);
        _handlerComboBox.SelectedIndex = items[newIndex].ComboBoxIndex;
    }

    private void SelectAutomaticHandler()
    {
        if (string.IsNullOrWhiteSpace(_displayedPath))
        {
            return;
        }

        LoadPreview(_displayedPath, preferredHandler: null);
    }

    /// <summary>
    /// The index is 1-based over real handlers, skipping the placeholder; an index beyond the list
    /// does nothing.
    /// </summary>
    private void SelectHandlerByShortcutIndex(int index)
    {
        if (index <= 0)
        {
            return;
        }

        var items = GetSelectableHandlerItems();
        if (index > items.Count)
        {
            return;
        }

        _handlerComboBox.SelectedIndex = items[index - 1].ComboBoxIndex;
    }

    /// <summary>
    /// Pairs each real handler with its position in the combo box, which is one higher than its
    /// position here because of the placeholder at 0.
    /// </summary>
    private List<(int ComboBoxIndex, IPreviewHandler Handler)> GetSelectableHandlerItems()
    {
        var items = new List<(int ComboBoxIndex, IPreviewHandler Handler)>();
        for (var index = 0; index < _handlerComboBox.Items.Count; index++)
        {
            if (_handlerComboBox.Items[index] is not HandlerItem item || item.IsPlaceholder || item.Handler is null)
            {
                continue;
            }

            items.Add((index, item.Handler));
        }

        return items;
    }

    /// <summary>
    /// Sets both the window title and the label text, for example "C:\a.txt [Frozen] [Paused]".
    /// </summary>
    private void UpdateFileLabel(string? path, bool isPaused, bool isFrozen)
    {
        Text = TitleTextLogic.BuildWindowTitle(path, isFrozen);
        var builder = new StringBuilder();
        builder.Append(string.IsNullOrWhiteSpace(path) ? "No file selected" : path);
        if (isFrozen)
        {
            builder.Append(" [Frozen]");
        }

        if (isPaused)
        {
            builder.Append(" [Paused]");
        }

        _fileNameLabel.Text = builder.ToString();
    }

    private void CopyDisplayedPathToClipboard()
    {
        var pathToCopy = ResolveCopyablePath(_displayedPath);
        if (pathToCopy is null)
        {
            SetStatus("No path available to copy.");
            return;
        }

        try
        {
            Clipboard.SetText(pathToCopy);
            SetStatus("Copied path: " + pathToCopy);
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            SetStatus("Could not copy path: " + exception.Message);
        }
    }

    /// <summary>
    /// For an active preview this joins parts with " | ", for example "Handler: Text | Size: 1,234
    /// bytes | Encoding: utf-8"; without one it reports only the count of plugins that failed to
    /// load.
    /// </summary>
    private string BuildStatusText(string? path, IPreviewHandler? handler, Control? previewControl)
    {
        if (string.IsNullOrWhiteSpace(path) || handler is null)
        {
            var failedPlugins = _catalog.PluginLoadResults.Count(result => !result.Loaded);
            if (failedPlugins > 0)
            {
                return $"No preview active. Plugins with errors: {failedPlugins}";
            }

            return "No preview active.";
        }

        var info = new FileInfo(path);
        var parts = new List<string>
        {
            "Handler: " + handler.DisplayName,
            info.Exists ? $"Size: {info.Length:N0} bytes" : "The file no longer exists"
        };

        if (previewControl is IEncodingAwarePreview encodingPreview)
        {
            parts.Add("Encoding: " + encodingPreview.CurrentEncodingWebName);
        }

        if (FindInPreview<IPreviewStatusSource>(previewControl) is { } statusSource && !string.IsNullOrWhiteSpace(statusSource.StatusText))
        {
            parts.Add(statusSource.StatusText);
        }

        var failedPluginCount = _catalog.PluginLoadResults.Count(result => !result.Loaded);
        if (failedPluginCount > 0)
        {
            parts.Add($"Plugin errors: {failedPluginCount}");
        }

        return string.Join(" | ", parts);
    }

    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
    }

    /// <summary>
    /// Forgets the remembered handler for this extension when it is no longer among the enabled
    /// handlers, so a stale id cannot steer the resolver.
    /// </summary>
    private void PruneSelectedHandlerForExtension(string path, IReadOnlyList<IPreviewHandler> enabledHandlers)
    {
        var extension = NormalizeExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return;
        }

        if (!_selectedHandlerIdsByExtension.TryGetValue(extension, out var selectedHandlerId))
        {
            return;
        }

        if (PreviewHandlerSelectionResolver.ResolveHandlerById(enabledHandlers, selectedHandlerId) is null)
        {
            _selectedHandlerIdsByExtension.Remove(extension);
        }
    }

    /// <summary>
    /// Returns the extension with its dot, lower-cased: "C:\A.TXT" gives ".txt"; a path without an
    /// extension or an empty path gives an empty string.
    /// </summary>
    private static string NormalizeExtension(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : Path.GetExtension(path).ToLowerInvariant();
    }

    public static string? ResolveCopyablePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? null
            : path;
    }

    /// <summary>
    /// Runs at once on the UI thread or posts otherwise; a disposed form drops the action.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// With content measuring 500, the box is clamped to 420 wide while the list opens at 500, up
    /// to the screen-based cap.
    /// </summary>
    private void AdjustToolStripComboBoxWidth(ToolStripComboBox comboBox)
    {
        var contentWidth = MeasureToolStripComboBoxContentWidth(comboBox, _handlerComboBoxMinimumWidth);
        comboBox.Width = Math.Clamp(contentWidth, _handlerComboBoxMinimumWidth, _handlerComboBoxMaximumWidth);

        // The dropdown list is capped separately so results can extend beyond the toolbar width
        // without letting one extremely long handler name expand past the current screen.
        comboBox.DropDownWidth = Math.Max(
            comboBox.Width,
            Math.Min(contentWidth, ResolveMaximumDropDownWidth()));
    }

    private int ResolveMaximumDropDownWidth()
    {
        var workingArea = Screen.FromControl(this).WorkingArea;
        // On a working area 1920 wide the cap is 1888; it is never below the minimum form width of
        // 900.
        return Math.Max(_minimumFormWidth, workingArea.Width - _dropDownScreenPadding);
    }

    private static Icon? TryLoadApplicationIcon()
    {
        var assemblyLocation = typeof(MainForm).Assembly.Location;
        if (string.IsNullOrWhiteSpace(assemblyLocation) || !File.Exists(assemblyLocation))
        {
            return null;
        }

        return Icon.ExtractAssociatedIcon(assemblyLocation);
    }

    /// <summary>
    /// Draws a bold "1" centered in a 16×16 transparent bitmap, shifted up by one pixel.
    /// </summary>
    private static Bitmap CreateUseFirstForExtensionIconBitmap()
    {
        var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);

        using var brush = new SolidBrush(Color.FromArgb(31, 111, 255));
        using var font = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        var bounds = new RectangleF(0, -1, 16, 16);
        var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        graphics.DrawString("1", font, brush, bounds, format);
        return bitmap;
    }

    /// <summary>
    /// Eight spokes 45 degrees apart run from radius 3.4 to 5.2 around the center, with an outer
    /// ring at 5.2 and an inner ring at 2.2.
    /// </summary>
    private static Bitmap CreateConfigurationIconBitmap()
    {
        var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);

        using var pen = new Pen(Color.DimGray, 1.6f);
        var center = new PointF(8, 8);
        for (var index = 0; index < 8; index++)
        {
            var angle = index * Math.PI / 4;
            var inner = new PointF(
                center.X + (float)(Math.Cos(angle) * 3.4f),
                center.Y + (float)(Math.Sin(angle) * 3.4f));
            var outer = new PointF(
                center.X + (float)(Math.Cos(angle) * 5.2f),
                center.Y + (float)(Math.Sin(angle) * 5.2f));
            graphics.DrawLine(pen, inner, outer);
        }

        graphics.DrawEllipse(pen, center.X - 5.2f, center.Y - 5.2f, 10.4f, 10.4f);
        graphics.DrawEllipse(pen, center.X - 2.2f, center.Y - 2.2f, 4.4f, 4.4f);
        return bitmap;
    }

    /// <summary>
    /// Six arms drawn 60 degrees apart, each with its own branches.
    /// </summary>
    private static Bitmap CreateFreezeIconBitmap()
    {
        var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);

        using var pen = new Pen(Color.DeepSkyBlue, 1.4f);
        var center = new PointF(8, 8);
        for (var index = 0; index < 6; index++)
        {
            var angle = index * Math.PI / 3;
            DrawSnowflakeArm(graphics, pen, center, angle, 5.2f);
        }

        return bitmap;
    }

    /// <summary>
    /// Each arm is a line out to the radius, with two short branches starting at 58 percent of it
    /// and angled 30 degrees either side of the line back toward the center.
    /// </summary>
    private static void DrawSnowflakeArm(Graphics graphics, Pen pen, PointF center, double angle, float radius)
    {
        var outer = new PointF(
            center.X + (float)(Math.Cos(angle) * radius),
            center.Y + (float)(Math.Sin(angle) * radius));
        graphics.DrawLine(pen, center, outer);

        var midRadius = radius * 0.58f;
        var midPoint = new PointF(
            center.X + (float)(Math.Cos(angle) * midRadius),
            center.Y + (float)(Math.Sin(angle) * midRadius));
        var branchLength = 2.4f;
        foreach (var branchOffset in new[] { Math.PI / 6, -Math.PI / 6 })
        {
            var branchAngle = angle + Math.PI + branchOffset;
            var branchEnd = new PointF(
                midPoint.X + (float)(Math.Cos(branchAngle) * branchLength),
                midPoint.Y + (float)(Math.Sin(branchAngle) * branchLength));
            graphics.DrawLine(pen, midPoint, branchEnd);
        }
    }

    /// <summary>
    /// Measures every item's display text and the current text in the combo box font, then adds the
    /// scroll bar width and padding; the result is never below minimumWidth.
    /// </summary>
    private static int MeasureToolStripComboBoxContentWidth(ToolStripComboBox comboBox, int minimumWidth)
    {
        var font = comboBox.ComboBox.Font;
        var longestMeasuredWidth = comboBox.Items.Cast<object?>()
            .Select(item => item?.ToString() ?? string.Empty)
            .Append(comboBox.Text)
            .Select(text => TextRenderer.MeasureText(text, font).Width)
            .DefaultIfEmpty(0)
            .Max();

        return Math.Max(
            minimumWidth,
            longestMeasuredWidth +
            SystemInformation.VerticalScrollBarWidth +
            _comboBoxMeasurementPadding);
    }

    /// <summary>
    /// Combo box entry; ToString supplies the shown text, and the single placeholder instance
    /// carries no handler.
    /// </summary>
    private sealed record HandlerItem(IPreviewHandler? Handler, bool IsPlaceholder = false)
    {
        public static HandlerItem Placeholder { get; } = new(null, IsPlaceholder: true);

        public override string ToString()
        {
            return IsPlaceholder
                ? "Please select a preview handler"
                : Handler?.DisplayName ?? string.Empty;
        }
    }
}
