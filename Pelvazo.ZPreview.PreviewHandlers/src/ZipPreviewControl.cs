/*
 * Lists an archive's entries and previews the selected file entry by extracting it to a temporary
 * file and asking the embedded preview provider for a control that shows it. Selecting an entry
 * releases the old entry preview, extracts the new one, fills the handler combo box with the
 * provider's handlers for that file and shows the provider's default choice. Picking another
 * handler in the combo rebuilds the preview for the same temporary file. The status text joins the
 * archive summary with the entry preview's status, and changes from a nested status source are
 * passed on through StatusTextChanged. Extracted paths are kept until ReleaseFileResources, which
 * disposes the archive source and tries to delete them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Archive preview: the entry list on the left; the chosen file entry is extracted to a temporary
/// file and shown on the right by the host's other handlers.
/// </summary>
internal sealed class ZipPreviewControl : UserControl, IPreviewStatusSource, IFileResourcePreview
{
    private readonly IEmbeddedPreviewProvider _embeddedPreviewProvider;
    private readonly ListView _entryListView;
    private readonly ComboBox _handlerComboBox;
    private readonly Panel _entryPreviewPanel;
    /// <summary>
    /// Paths of all successful extractions; they are kept while the control lives and deleted
    /// together in ReleaseFileResources.
    /// </summary>
    private readonly List<string> _temporaryFiles = [];
    /// <summary>
    /// Null when opening the archive failed or after ReleaseFileResources; selecting a file entry
    /// then shows "The archive is closed."
    /// </summary>
    private IArchivePreviewSource? _source;
    private IReadOnlyList<ArchiveEntryInfo> _entries = [];
    private string _archiveStatusText;
    /// <summary>
    /// Temporary path of the selected file entry; null before any extraction, after a failed one
    /// and after release, and OnHandlerSelectionChanged does nothing while it is null.
    /// </summary>
    private string? _entryPath;
    /// <summary>
    /// The provider's result for the current entry, holding its control and handler; it is null
    /// whenever a message label is shown, because each message is shown after the preview is
    /// released.
    /// </summary>
    private EmbeddedPreviewResult? _entryPreview;
    /// <summary>
    /// True while this code changes the combo box items or selection, so OnHandlerSelectionChanged
    /// ignores those changes and does not rebuild the preview.
    /// </summary>
    private bool _loadingHandlerSelection;

    public ZipPreviewControl(string filePath, IEmbeddedPreviewProvider embeddedPreviewProvider)
    {
        _embeddedPreviewProvider = embeddedPreviewProvider;

        _entryListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false
        };
        _entryListView.Columns.Add("Name", 260);
        _entryListView.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _entryListView.Columns.Add("Compressed", 90, HorizontalAlignment.Right);
        _entryListView.Columns.Add("Modified", 140);
        _entryListView.SelectedIndexChanged += (_, _) => OnEntrySelectionChanged();

        _handlerComboBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        _handlerComboBox.SelectedIndexChanged += (_, _) => OnHandlerSelectionChanged();
        var handlerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 30,
            Padding = new Padding(4)
        };
        // The Fill control is added before the edge-docked label, because WinForms docks the
        // last-added control first; the label takes the left edge and the combo box fills the
        // rest.
        handlerPanel.Controls.Add(_handlerComboBox);
        handlerPanel.Controls.Add(new Label { Text = "Handler", Dock = DockStyle.Left, Width = 60, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });

        _entryPreviewPanel = new Panel { Dock = DockStyle.Fill };
        // The size is set first, so the distance fits before the container is docked; the list
        // then keeps its width.
        var splitContainer = new SplitContainer
        {
            Size = new Size(1000, 600),
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 420
        };
        splitContainer.Panel1.Controls.Add(_entryListView);
        // Same docking order: the handler bar docks to the top first, and the preview panel fills
        // what is left below it.
        splitContainer.Panel2.Controls.Add(_entryPreviewPanel);
        splitContainer.Panel2.Controls.Add(handlerPanel);
        Controls.Add(splitContainer);

        try
        {
            // Opening or listing may throw; for the four caught types the list stays empty and the
            // error goes into the status text, while other exception types leave the constructor.
            _source = ArchivePreviewSourceFactory.Create(filePath);
            _entries = _source.GetEntries();
            _archiveStatusText = $"{_source.FormatDisplayName} | {_entries.Count:N0} entries";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // _source is already set when GetEntries threw, so it is disposed here and not left
            // open.
            _source?.Dispose();
            _source = null;
            _archiveStatusText = "Archive | Error: " + ex.Message;
        }

        foreach (var entry in _entries)
        {
            var item = new ListViewItem(entry.FullName) { Tag = entry };
            // Directories get an empty size cell, and an unknown compressed length gives an empty
            // cell too.
            item.SubItems.Add(entry.IsDirectory ? string.Empty : entry.Length.ToString("N0", CultureInfo.CurrentCulture));
            item.SubItems.Add(entry.CompressedLength?.ToString("N0", CultureInfo.CurrentCulture) ?? string.Empty);
            // The time is converted to local time first, e.g. shown as "2023-04-05 14:30".
            item.SubItems.Add(entry.LastWriteTime.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture));
            _entryListView.Items.Add(item);
        }

        ShowMessage("Choose an entry to preview it.");
    }

    /// <summary>
    /// With no entry preview this is only the archive text, such as "&lt;format&gt; | 1,234
    /// entries"; otherwise the entry's status is added after another " | ".
    /// </summary>
    public string StatusText => _entryPreview is null
        ? _archiveStatusText
        : $"{_archiveStatusText} | {EntryStatusText}";

    public event EventHandler? StatusTextChanged;

    /// <summary>
    /// A nested status source's text wins when it is not blank; otherwise the provider result's own
    /// StatusText is used, or an empty string.
    /// </summary>
    private string EntryStatusText => FindStatusSource(_entryPreview?.Control) is { } statusSource && !string.IsNullOrWhiteSpace(statusSource.StatusText)
        ? statusSource.StatusText
        : _entryPreview?.StatusText ?? string.Empty;

    /// <summary>
    /// The entry preview is released first so its control lets go of the temporary file before
    /// deletion is tried; clearing _entryPath makes later handler changes do nothing. A second
    /// call, as from Dispose, finds nothing left to release.
    /// </summary>
    public void ReleaseFileResources()
    {
        ReleaseEntryPreview();
        _source?.Dispose();
        _source = null;
        foreach (var temporaryFile in _temporaryFiles)
        {
            TryDelete(temporaryFile);
        }

        _temporaryFiles.Clear();
        _entryPath = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseFileResources();
        }

        base.Dispose(disposing);
    }

    private void OnEntrySelectionChanged()
    {
        // Changes that leave no row selected, such as the deselect step when moving to another
        // row, return at once and keep the current preview.
        if (_entryListView.SelectedItems.Count == 0 || _entryListView.SelectedItems[0].Tag is not ArchiveEntryInfo entry)
        {
            return;
        }

        // The previous preview is released before every outcome below, so the panel never shows an
        // old entry.
        ReleaseEntryPreview();
        if (entry.IsDirectory || _source is null)
        {
            // An empty handler list leaves the combo box blank for directories and for a closed
            // archive.
            PopulateHandlers([]);
            ShowMessage(entry.IsDirectory ? "The selected entry is a directory." : "The archive is closed.");
            return;
        }

        try
        {
            // The path is recorded for deletion as soon as extraction succeeds, whatever happens
            // to the preview later.
            _entryPath = _source.ExtractEntryToTemporaryFile(entry);
            _temporaryFiles.Add(_entryPath);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _entryPath = null;
            PopulateHandlers([]);
            ShowMessage("Cannot extract entry: " + ex.Message);
            return;
        }

        PopulateHandlers(_embeddedPreviewProvider.GetAvailableHandlers(_entryPath));
        // A null id lets the provider pick the handler; ShowEntryPreview then marks that choice in
        // the combo box.
        ShowEntryPreview(preferredHandlerId: null);
    }

    private void OnHandlerSelectionChanged()
    {
        if (_loadingHandlerSelection || _entryPath is null || _handlerComboBox.SelectedItem is not HandlerItem item)
        {
            return;
        }

        // Choosing the handler whose preview is already shown does nothing, so the control is not
        // rebuilt for no change.
        if (ReferenceEquals(item.Handler, _entryPreview?.Handler))
        {
            return;
        }

        ShowEntryPreview(item.Handler.Id);
    }

    /// <summary>
    /// Callers reach this only with a non-null _entryPath. The handler's preview replaces the old
    /// one, its nested status source is subscribed so its updates reach this control's listeners,
    /// and the combo box is synced to the handler actually used.
    /// </summary>
    private void ShowEntryPreview(string? preferredHandlerId)
    {
        ReleaseEntryPreview();
        _entryPreview = _embeddedPreviewProvider.CreatePreview(_entryPath!, preferredHandlerId);
        if (FindStatusSource(_entryPreview.Control) is { } statusSource)
        {
            statusSource.StatusTextChanged += OnEntryStatusTextChanged;
        }

        _entryPreviewPanel.Controls.Add(_entryPreview.Control);
        SyncHandlerSelection(_entryPreview.Handler);
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReleaseEntryPreview()
    {
        // Teardown order: unsubscribe first, then let a file-holding preview release its file,
        // then remove and dispose the control.
        if (_entryPreview is not null)
        {
            if (FindStatusSource(_entryPreview.Control) is { } statusSource)
            {
                statusSource.StatusTextChanged -= OnEntryStatusTextChanged;
            }

            if (_entryPreview.Control is IFileResourcePreview filePreview)
            {
                filePreview.ReleaseFileResources();
            }

            _entryPreviewPanel.Controls.Remove(_entryPreview.Control);
            _entryPreview.Control.Dispose();
            _entryPreview = null;
        }

        // This also removes a message label left by ShowMessage when no preview existed.
        _entryPreviewPanel.Controls.Clear();
    }

    /// <summary>
    /// The entry's control itself, or the first control inside it, that is a status source: the hex
    /// preview holds its byte view in a split container.
    /// </summary>
    private static IPreviewStatusSource? FindStatusSource(Control? control) =>
        control as IPreviewStatusSource
        ?? control?.Controls.Cast<Control>().Select(FindStatusSource).FirstOrDefault(found => found is not null);

    private void OnEntryStatusTextChanged(object? sender, EventArgs e)
    {
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PopulateHandlers(IReadOnlyList<IPreviewHandler> handlers)
    {
        // Clearing and adding items can raise SelectedIndexChanged; the flag makes that a no-op,
        // and finally resets it even if adding throws.
        _loadingHandlerSelection = true;
        try
        {
            _handlerComboBox.Items.Clear();
            foreach (var handler in handlers)
            {
                _handlerComboBox.Items.Add(new HandlerItem(handler));
            }
        }
        finally
        {
            _loadingHandlerSelection = false;
        }
    }

    private void SyncHandlerSelection(IPreviewHandler? handler)
    {
        // FindIndex returns -1 when no item has the id, which clears the selection: for a list of
        // Text and Hex and a handler with another id, nothing stays selected.
        _loadingHandlerSelection = true;
        try
        {
            // Handlers are matched by id, because the list and the preview may hold different
            // instances of an expanded handler.
            _handlerComboBox.SelectedIndex = handler is null
                ? -1
                : _handlerComboBox.Items.Cast<HandlerItem>().ToList().FindIndex(item => item.Handler.Id == handler.Id);
        }
        finally
        {
            _loadingHandlerSelection = false;
        }
    }

    private void ShowMessage(string message)
    {
        // Whatever the panel held is replaced; since callers release the preview first, StatusText
        // falls back to the archive text, which the raised event lets listeners read.
        _entryPreviewPanel.Controls.Clear();
        _entryPreviewPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = message
        });
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A failed delete is ignored so the remaining temporary files are still tried.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still held open by a preview stays in the temporary folder.
        }
    }

    private sealed record HandlerItem(IPreviewHandler Handler)
    {
        /// <summary>
        /// The combo box shows items through ToString, so each entry appears by its handler's
        /// display name.
        /// </summary>
        public override string ToString() => Handler.DisplayName;
    }
}
