/*
 * Builds the hex preview as a split view with the hex control on the left and a selection
 * inspector on the right, and publishes the preview's keyboard command list. The inspector's
 * visibility is read from the UI state store, falling back to the settings, when the view is
 * built, and it is written back whenever the context-menu item toggles it. Selection changes
 * refresh the inspector at once, except during a mouse drag, when a shared timer delays the
 * refresh until the selection settles or the drag ends. The timer and context menu are disposed
 * together with the returned container.
 */
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class HexPreviewHandler : ConfigurablePreviewHandler<HexPreviewSettings>, IPreviewCommandDefinitionProvider
{
    /// <summary>
    /// Bytes requested from the hex control as the inspector's sample; the full selection length is
    /// passed alongside it.
    /// </summary>
    private const int INSPECTOR_SAMPLE_BYTE_COUNT = 32;
    /// <summary>
    /// During a drag, each selection change restarts the timer, so the inspector refreshes only
    /// after 250 ms without further change.
    /// </summary>
    private const int INSPECTOR_DRAG_DEBOUNCE_MS = 250;
    /// <summary>
    /// Serves as both the handler Id and the key for stored inspector visibility, so changing it
    /// changes both.
    /// </summary>
    private const string INSPECTOR_VISIBILITY_CONTEXT = "builtin.hex";

    private readonly IPreviewUiStateStore _uiStateStore;

    public HexPreviewHandler(IPreviewUiStateStore uiStateStore)
    {
        _uiStateStore = uiStateStore;
    }

    public override string Id => INSPECTOR_VISIBILITY_CONTEXT;

    public override string DisplayName => "Hex";

    public override int DefaultPriority => 900;

    public override bool CanPreview(string filePath)
    {
        // Any existing file qualifies, whatever its content or extension.
        return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
    }

    public override Control CreatePreviewControl(string filePath)
    {
        HexPreviewControl hexControl = new HexPreviewControl(filePath, ConfigurationValues)
        {
            Dock = DockStyle.Fill
        };

        HexInspectorPanel inspectorPanel = new HexInspectorPanel
        {
            Dock = DockStyle.Fill,
            Settings = ConfigurationValues.Inspector
        };

        // Fixing Panel2 keeps the inspector's width steady while the window resizes and gives the
        // extra space to the hex view.
        SplitContainer container = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel2
        };
        // Declared before assignment so the handler can unsubscribe itself, which makes the
        // splitter placement run only on the first layout.
        LayoutEventHandler? initialLayoutHandler = null;
        initialLayoutHandler = (sender, e) =>
        {
            container.Layout -= initialLayoutHandler;
            // On a wide first layout the inspector gets 250 pixels, e.g. width 1000 puts the
            // splitter at 750; at 350 or less the defaults stay and are never revisited.
            if (container.Width > 350)
            {
                container.Panel2MinSize = 150;
                container.SplitterDistance = container.Width - 250;
            }
        };
        container.Layout += initialLayoutHandler;
        container.Panel1.Controls.Add(hexControl);
        container.Panel2.Controls.Add(inspectorPanel);
        // Precedence is the stored per-context choice, then the settings value, then visible.
        bool inspectorVisible = _uiStateStore.GetInspectorVisible(INSPECTOR_VISIBILITY_CONTEXT) ?? ConfigurationValues.InspectorVisible ?? true;
        container.Panel2Collapsed = !inspectorVisible;

        System.Windows.Forms.Timer inspectorUpdateTimer = new System.Windows.Forms.Timer
        {
            Interval = INSPECTOR_DRAG_DEBOUNCE_MS
        };
        // Stopping inside Tick makes the timer fire once per restart.
        inspectorUpdateTimer.Tick += (sender, e) =>
        {
            inspectorUpdateTimer.Stop();
            UpdateInspectorFromSelection(hexControl, inspectorPanel, container);
        };
        container.Disposed += (sender, e) => inspectorUpdateTimer.Dispose();

        hexControl.SelectionChanged += (sender, e) =>
        {
            // A hidden inspector skips all work; showing it again through the menu refreshes it.
            if (container.Panel2Collapsed)
            {
                return;
            }

            if (hexControl.IsSelectionDragActive)
            {
                inspectorUpdateTimer.Stop();
                inspectorUpdateTimer.Start();
            }
            else
            {
                // A change outside a drag, such as a keyboard move, cancels any pending tick so a
                // stale refresh can't follow this one.
                inspectorUpdateTimer.Stop();
                UpdateInspectorFromSelection(hexControl, inspectorPanel, container);
            }
        };

        // Flushes the debounced refresh as soon as the drag ends rather than waiting for the
        // timer.
        hexControl.SelectionDragCompleted += (sender, e) =>
        {
            inspectorUpdateTimer.Stop();
            UpdateInspectorFromSelection(hexControl, inspectorPanel, container);
        };

        // The label reflects the visibility chosen above and is flipped on every click.
        ToolStripMenuItem toggleItem = new ToolStripMenuItem(container.Panel2Collapsed ? "Show Inspector" : "Hide Inspector");
        toggleItem.Click += (sender, e) =>
        {
            // Stopping first drops a pending tick; the new state is saved before the label
            // changes, and the inspector is only refreshed when it has just become visible.
            inspectorUpdateTimer.Stop();
            container.Panel2Collapsed = !container.Panel2Collapsed;
            _uiStateStore.SetInspectorVisible(INSPECTOR_VISIBILITY_CONTEXT, !container.Panel2Collapsed);
            toggleItem.Text = container.Panel2Collapsed ? "Show Inspector" : "Hide Inspector";
            if (!container.Panel2Collapsed)
            {
                UpdateInspectorFromSelection(hexControl, inspectorPanel, container);
            }
        };

        // Reuses a menu the hex control already has, adding a separator only when there are items
        // to divide from the toggle.
        ContextMenuStrip contextMenu = hexControl.ContextMenuStrip ?? new ContextMenuStrip();
        if (contextMenu.Items.Count > 0)
        {
            contextMenu.Items.Add(new ToolStripSeparator());
        }

        contextMenu.Items.Add(toggleItem);
        hexControl.ContextMenuStrip = contextMenu;
        // A control does not own the menu assigned to it, so the menu goes with the container.
        container.Disposed += (sender, e) => contextMenu.Dispose();

        return container;
    }

    public override Control? CreateConfigControl()
    {
        return new HexPreviewSettingsControl(ConfigurationValues);
    }

    /// <summary>
    /// Plain PageUp, PageDown, Home and End scroll while their Ctrl forms move the cursor; the
    /// Shift forms extend or shrink the selection, and Ctrl with Up or Down scrolls one line.
    /// </summary>
    public IReadOnlyList<PreviewCommandDefinition> GetCommandDefinitions()
    {
        return
        [
            new PreviewCommandDefinition("builtin.hex.selectAll", "Hex: Select All", "Select all visible bytes in the hex preview.", Id, [Keys.Control | Keys.A]),
            new PreviewCommandDefinition("builtin.hex.copySelection", "Hex: Copy Selection", "Copy the current hex selection.", Id, [Keys.Control | Keys.C, Keys.Control | Keys.Insert]),
            new PreviewCommandDefinition("builtin.hex.clearSelection", "Hex: Clear Selection", "Clear the current hex selection.", Id, [Keys.Escape]),
            new PreviewCommandDefinition("builtin.hex.scrollUpLine", "Hex: Scroll Up Line", "Scroll one line up.", Id, [Keys.Control | Keys.Up]),
            new PreviewCommandDefinition("builtin.hex.scrollDownLine", "Hex: Scroll Down Line", "Scroll one line down.", Id, [Keys.Control | Keys.Down]),
            new PreviewCommandDefinition("builtin.hex.scrollUpPage", "Hex: Scroll Up Page", "Scroll one page up.", Id, [Keys.PageUp]),
            new PreviewCommandDefinition("builtin.hex.scrollDownPage", "Hex: Scroll Down Page", "Scroll one page down.", Id, [Keys.PageDown]),
            new PreviewCommandDefinition("builtin.hex.scrollToStart", "Hex: Scroll To Start", "Scroll to the first line.", Id, [Keys.Home]),
            new PreviewCommandDefinition("builtin.hex.scrollToEnd", "Hex: Scroll To End", "Scroll to the last line.", Id, [Keys.End]),
            new PreviewCommandDefinition("builtin.hex.moveLeft", "Hex: Move Left", "Move the cursor left.", Id, [Keys.Left]),
            new PreviewCommandDefinition("builtin.hex.moveRight", "Hex: Move Right", "Move the cursor right.", Id, [Keys.Right]),
            new PreviewCommandDefinition("builtin.hex.moveUp", "Hex: Move Up", "Move the cursor up.", Id, [Keys.Up]),
            new PreviewCommandDefinition("builtin.hex.moveDown", "Hex: Move Down", "Move the cursor down.", Id, [Keys.Down]),
            new PreviewCommandDefinition("builtin.hex.movePageUp", "Hex: Move Page Up", "Move the cursor one page up.", Id, [Keys.Control | Keys.PageUp]),
            new PreviewCommandDefinition("builtin.hex.movePageDown", "Hex: Move Page Down", "Move the cursor one page down.", Id, [Keys.Control | Keys.PageDown]),
            new PreviewCommandDefinition("builtin.hex.moveToStart", "Hex: Move To Start", "Move the cursor to the start.", Id, [Keys.Control | Keys.Home]),
            new PreviewCommandDefinition("builtin.hex.moveToEnd", "Hex: Move To End", "Move the cursor to the end.", Id, [Keys.Control | Keys.End]),
            new PreviewCommandDefinition("builtin.hex.extendLeft", "Hex: Extend Left", "Extend or retract selection to the left.", Id, [Keys.Shift | Keys.Left]),
            new PreviewCommandDefinition("builtin.hex.extendRight", "Hex: Extend Right", "Extend or retract selection to the right.", Id, [Keys.Shift | Keys.Right]),
            new PreviewCommandDefinition("builtin.hex.extendUp", "Hex: Extend Up", "Extend or retract selection upward.", Id, [Keys.Shift | Keys.Up]),
            new PreviewCommandDefinition("builtin.hex.extendDown", "Hex: Extend Down", "Extend or retract selection downward.", Id, [Keys.Shift | Keys.Down]),
            new PreviewCommandDefinition("builtin.hex.extendPageUp", "Hex: Extend Page Up", "Extend or retract selection one page up.", Id, [Keys.Shift | Keys.PageUp]),
            new PreviewCommandDefinition("builtin.hex.extendPageDown", "Hex: Extend Page Down", "Extend or retract selection one page down.", Id, [Keys.Shift | Keys.PageDown]),
            new PreviewCommandDefinition("builtin.hex.extendToStart", "Hex: Extend To Start", "Extend or retract selection to the start.", Id, [Keys.Shift | Keys.Home]),
            new PreviewCommandDefinition("builtin.hex.extendToEnd", "Hex: Extend To End", "Extend or retract selection to the end.", Id, [Keys.Shift | Keys.End])
        ];
    }

    /// <summary>
    /// Called from the timer tick and the event handlers, so the collapsed check is repeated here;
    /// a selection of zero or negative length clears the inspector instead of sending it a sample.
    /// </summary>
    private static void UpdateInspectorFromSelection(HexPreviewControl hexControl, HexInspectorPanel inspectorPanel, SplitContainer container)
    {
        if (container.Panel2Collapsed)
        {
            return;
        }

        long selectionLength = hexControl.GetSelectionLength();
        if (selectionLength <= 0)
        {
            inspectorPanel.ClearSelection();
            return;
        }

        inspectorPanel.UpdateSelection(hexControl.GetSelectionSample(INSPECTOR_SAMPLE_BYTE_COUNT), selectionLength);
    }
}
