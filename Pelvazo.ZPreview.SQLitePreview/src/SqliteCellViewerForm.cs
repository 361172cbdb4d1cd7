/*
 * Shows one SQLite cell value in its own window: byte arrays are written to a temporary file and
 * shown in a hex view with a collapsible inspector, and any other value is shown as read-only
 * text. Whether the inspector is visible is read from the UI state store under one fixed context
 * key and written back when toggled, so every cell viewer shares that choice. Hex selection
 * changes refresh the inspector at once, or after a debounce delay while a drag is under way.
 * Disposing the form deletes the temporary file.
 */
using System.Drawing;
using System.Globalization;
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.PreviewHandlers;

namespace Pelvazo.ZPreview.SQLitePreview;

internal sealed class SqliteCellViewerForm : Form
{
    /// <summary>
    /// Only this many bytes of the selection are handed to the inspector as a sample, though the
    /// full selection length is still passed alongside.
    /// </summary>
    private const int INSPECTOR_SAMPLE_BYTE_COUNT = 32;
    private const int INSPECTOR_DRAG_DEBOUNCE_MS = 250;
    /// <summary>
    /// Fixed key, so visibility is stored once for all instances rather than per cell.
    /// </summary>
    private const string INSPECTOR_VISIBILITY_CONTEXT = "builtin.sqlite.cell-viewer";
    private readonly Control _contentControl;
    private readonly IPreviewUiStateStore _uiStateStore;
    /// <summary>
    /// Set only when the value is a byte array, so Dispose deletes nothing for text values.
    /// </summary>
    private string? _tempFilePath;

    public SqliteCellViewerForm(object? value, Font displayFont, IPreviewUiStateStore uiStateStore)
    {
        _uiStateStore = uiStateStore;
        
        Text = "Cell Value";
        Width = 900;
        Height = 620;
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        ShowInTaskbar = false;

        // CreateContent reads _uiStateStore, which is why the store is assigned before this call.
        _contentControl = CreateContent(value, displayFont);
        _contentControl.Dock = DockStyle.Fill;
        Controls.Add(_contentControl);

        KeyPreview = true;
        // For text values a hidden button with DialogResult.Cancel becomes the CancelButton; the
        // hex view gets none.
        if (value is not byte[])
        {
            CancelButton = new Button { Visible = false, DialogResult = DialogResult.Cancel, Parent = this };
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is consumed here for either content type, before the child control receives it.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        // Both copy shortcuts are consumed even when the content is the hex view, where
        // CopyContentToClipboard does nothing because the content is not a RichTextBox.
        if (keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.Insert))
        {
            CopyContentToClipboard();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _tempFilePath is not null)
        {
            // Only IOException is caught here.
            try { File.Delete(_tempFilePath); } catch (IOException) { /* best-effort cleanup */ }
        }

        base.Dispose(disposing);
    }

    private void CopyContentToClipboard()
    {
        if (_contentControl is RichTextBox richText)
        {
            var text = richText.SelectedText;
            // Copies the selection if there is one, otherwise the whole text; when both are empty
            // the clipboard is left unchanged.
            if (string.IsNullOrEmpty(text))
            {
                text = richText.Text;
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            Clipboard.SetText(text);
        }
    }

    private Control CreateContent(object? value, Font displayFont)
    {
        if (value is byte[] bytes)
        {
            // The GUID in "N" format gives each viewer its own file name, so concurrent viewers do
            // not overwrite each other.
            _tempFilePath = Path.Combine(Path.GetTempPath(), $"pelvazo-blob-{Guid.NewGuid():N}.bin");
            File.WriteAllBytes(_tempFilePath, bytes);

            var hexSettings = new HexPreviewSettings
            {
                FontFamily = displayFont.FontFamily.Name,
                FontSizeInPoints = displayFont.SizeInPoints,
                InspectorVisible = _uiStateStore.GetInspectorVisible(INSPECTOR_VISIBILITY_CONTEXT) ?? false
            };

            var hexControl = new HexPreviewControl(_tempFilePath, hexSettings)
            {
                Dock = DockStyle.Fill
            };

            var inspectorPanel = new HexInspectorPanel
            {
                Dock = DockStyle.Fill,
                Settings = hexSettings.Inspector
            };

            var container = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                FixedPanel = FixedPanel.Panel2,
                Panel2Collapsed = hexSettings.InspectorVisible != true
            };

            // Unhooks itself so the split is placed only on the first layout; at width 900 the
            // splitter goes to 650, leaving the inspector 250 pixels, while widths of 350 or less
            // keep the defaults.
            void OnInitialLayout(object? sender, LayoutEventArgs e)
            {
                container.Layout -= OnInitialLayout;
                if (container.Width > 350)
                {
                    container.Panel2MinSize = 150;
                    container.SplitterDistance = container.Width - 250;
                }
            }

            container.Layout += OnInitialLayout;

            container.Panel1.Controls.Add(hexControl);
            container.Panel2.Controls.Add(inspectorPanel);

            var inspectorUpdateTimer = new System.Windows.Forms.Timer { Interval = INSPECTOR_DRAG_DEBOUNCE_MS };
            inspectorUpdateTimer.Tick += (_, _) =>
            {
                inspectorUpdateTimer.Stop();
                UpdateInspectorFromSelection();
            };

            // Ties the timer's lifetime to the container, which is disposed with the form.
            container.Disposed += (_, _) => inspectorUpdateTimer.Dispose();

            void UpdateInspectorFromSelection()
            {
                if (container.Panel2Collapsed)
                {
                    return;
                }

                var selectionLength = hexControl.GetSelectionLength();
                // A zero or negative length clears the inspector instead of sampling.
                if (selectionLength <= 0)
                {
                    inspectorPanel.ClearSelection();
                    return;
                }

                inspectorPanel.UpdateSelection(
                    hexControl.GetSelectionSample(INSPECTOR_SAMPLE_BYTE_COUNT),
                    selectionLength);
            }

            hexControl.SelectionChanged += (_, _) =>
            {
                if (container.Panel2Collapsed)
                {
                    return;
                }

                // Restarting the timer on each change during a drag means the update fires only
                // once changes pause for 250 ms.
                if (hexControl.IsSelectionDragActive)
                {
                    inspectorUpdateTimer.Stop();
                    inspectorUpdateTimer.Start();
                    return;
                }

                inspectorUpdateTimer.Stop();
                UpdateInspectorFromSelection();
            };

            // Ending the drag cancels any pending tick and updates at once, so the final selection
            // is shown without waiting.
            hexControl.SelectionDragCompleted += (_, _) =>
            {
                inspectorUpdateTimer.Stop();
                UpdateInspectorFromSelection();
            };

            var toggleItem = new ToolStripMenuItem(container.Panel2Collapsed ? "Show Inspector" : "Hide Inspector");
            toggleItem.Click += (_, _) =>
            {
                // A pending tick is cancelled first; the new state is persisted, the label
                // flipped, and the inspector refreshed only when it becomes visible.
                inspectorUpdateTimer.Stop();
                container.Panel2Collapsed = !container.Panel2Collapsed;
                _uiStateStore.SetInspectorVisible(INSPECTOR_VISIBILITY_CONTEXT, !container.Panel2Collapsed);
                toggleItem.Text = container.Panel2Collapsed ? "Show Inspector" : "Hide Inspector";
                if (!container.Panel2Collapsed)
                {
                    UpdateInspectorFromSelection();
                }
            };

            // Appends to the hex control's own menu when it has one, adding a separator only if
            // that menu already has items.
            var existingStrip = hexControl.ContextMenuStrip ?? new ContextMenuStrip();
            if (existingStrip.Items.Count > 0)
            {
                existingStrip.Items.Add(new ToolStripSeparator());
            }
            existingStrip.Items.Add(toggleItem);
            hexControl.ContextMenuStrip = existingStrip;

            return container;
        }

        // Null and DBNull display as "(null)"; other values use the current culture, so 1.5 may
        // appear as "1,5" under some cultures.
        var text = value is null or DBNull ? "(null)" : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        
        return new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            Font = displayFont,
            WordWrap = false,
            Text = text
        };
    }
}
