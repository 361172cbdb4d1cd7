/*
 * A settings dialog that loads the default handler order and the per-extension overrides from the
 * settings service once, when it is built, and lets its tabs edit those in-memory lists directly.
 * Shortcut edits are held apart in a dictionary until OK. ApplyAndClose then passes every edit to
 * the service and saves once. It sets DialogResult to OK before closing, so the FormClosed handler
 * can tell a save from any other close and reload the handlers' live settings only in the second
 * case.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

/// <summary>
/// The configuration dialog: default handler order and modes, per-extension overrides, each
/// handler's settings page, command shortcuts and general settings. Edits are kept in the dialog
/// until OK, which hands them to the settings service and saves; Cancel puts the handler settings
/// back as they were stored.
/// </summary>
public sealed class ConfigurationForm : Form
{
    private readonly ILogger<ConfigurationForm> _logger;
    private readonly PreviewHandlerCatalog _catalog;
    private readonly PreviewSettingsService _settingsService;
    private readonly IReadOnlyList<IPreviewHandler> _orderHandlers;
    private readonly IReadOnlyList<IPreviewHandler> _configurableHandlers;
    /// <summary>
    /// The same list instance is handed to _defaultOrderEditor, so its moves and mode changes land
    /// here, and this is what ApplyAndClose passes to UpdateDefaultOrder.
    /// </summary>
    private readonly List<PreviewHandlerPreference> _defaultOrder;
    /// <summary>
    /// Each value is the list _overrideEditor edits while that extension is selected. Keys are
    /// added and removed together with the items of _extensionListBox.
    /// </summary>
    private readonly Dictionary<string, List<PreviewHandlerPreference>> _extensionOverrides;
    /// <summary>
    /// Holds only commands whose Set succeeded, with the latest list winning; an empty list means
    /// the user cleared the command's shortcuts.
    /// </summary>
    private readonly Dictionary<string, List<string>> _editedShortcuts = new(StringComparer.Ordinal);
    /// <summary>
    /// Only handlers that produced a settings page are captured on OK and reloaded on any other
    /// close.
    /// </summary>
    private readonly List<IPreviewHandler> _pagedHandlers = [];
    private readonly PreferenceListEditor _defaultOrderEditor;
    private readonly PreferenceListEditor _overrideEditor;
    private readonly ListBox _extensionListBox;
    private readonly ListView _shortcutListView;
    private readonly TextBox _shortcutTextBox;
    private readonly Label _shortcutErrorLabel;
    private readonly CheckBox _exitWhenZTreeWinQuitsCheckBox;

    public ConfigurationForm(
        ILogger<ConfigurationForm> logger,
        PreviewHandlerCatalog catalog,
        PreviewCommandService commandService,
        PreviewSettingsService settingsService)
    {
        _logger = logger;
        _catalog = catalog;
        _settingsService = settingsService;
        _orderHandlers = catalog.DefaultOrderHandlers;
        _configurableHandlers = catalog.ConfigurableHandlers;
        // These two reads happen once per dialog; nothing edited here reaches the service until
        // ApplyAndClose.
        _defaultOrder = settingsService.GetDefaultOrderSnapshot(_orderHandlers).ToList();
        _extensionOverrides = settingsService.GetExtensionOverrideSnapshots(_configurableHandlers);

        Text = "ZPreview Configuration";
        Width = 820;
        Height = 600;
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var tabs = new TabControl { Dock = DockStyle.Fill };

        // With no addable handlers the default order can only be reordered and have its modes
        // changed, not grown or shrunk.
        _defaultOrderEditor = new PreferenceListEditor(DisplayNameOf, addableHandlers: null) { Preferences = _defaultOrder };
        tabs.TabPages.Add(CreatePage("Handlers", _defaultOrderEditor));

        // Sorted keeps the extensions alphabetical, including those that AddExtension appends
        // later.
        _extensionListBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Sorted = true };
        _extensionListBox.Items.AddRange(_extensionOverrides.Keys.Cast<object>().ToArray());
        // The null-forgiving operator is needed because _overrideEditor is assigned just below.
        // Losing the selection sets Preferences to null, which empties and disables the editor.
        _extensionListBox.SelectedIndexChanged += (_, _) => _overrideEditor!.Preferences =
            _extensionListBox.SelectedItem is string extension ? _extensionOverrides[extension] : null;
        _overrideEditor = new PreferenceListEditor(DisplayNameOf, _configurableHandlers) { Dock = DockStyle.Fill };
        tabs.TabPages.Add(CreatePage("Extensions", CreateExtensionsLayout()));

        foreach (var handler in _configurableHandlers)
        {
            // A handler gets a tab only if it implements IPreviewHandlerConfig and returns a
            // control. Its tabs follow the order of _configurableHandlers.
            if (handler is IPreviewHandlerConfig configurableHandler && configurableHandler.CreateConfigControl() is { } settingsControl)
            {
                _pagedHandlers.Add(handler);
                tabs.TabPages.Add(CreatePage(handler.DisplayName, settingsControl));
            }
        }

        _shortcutListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false
        };
        _shortcutListView.Columns.Add("Command", 260);
        _shortcutListView.Columns.Add("Source", 120);
        _shortcutListView.Columns.Add("Shortcuts", 280);
        foreach (var definition in commandService.GetAllDefinitions())
        {
            var item = new ListViewItem(definition.DisplayName) { Tag = definition, ToolTipText = definition.Description };
            item.SubItems.Add(definition.CommandSource);
            // The third column holds the shortcuts currently in effect.
            // SetShortcutsOfSelectedCommand rewrites this same cell after a Set.
            item.SubItems.Add(string.Join(", ", commandService.GetShortcuts(definition.Id).Select(ShortcutDisplay.Format)));
            _shortcutListView.Items.Add(item);
        }

        _shortcutListView.SelectedIndexChanged += (_, _) =>
        {
            // Copying the shown list into the box lets the user edit the current shortcuts instead
            // of retyping them; any earlier error is cleared with it.
            _shortcutTextBox!.Text = _shortcutListView.SelectedItems.Count == 0 ? string.Empty : _shortcutListView.SelectedItems[0].SubItems[2].Text;
            _shortcutErrorLabel!.Text = string.Empty;
        };
        _shortcutTextBox = new TextBox { Dock = DockStyle.Fill };
        _shortcutErrorLabel = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.Firebrick };
        tabs.TabPages.Add(CreatePage("Shortcuts", CreateShortcutsLayout()));

        _exitWhenZTreeWinQuitsCheckBox = new CheckBox
        {
            Text = "Exit when ZTreeWin quits",
            Checked = settingsService.Current.General.ExitWhenZTreeWinQuits,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        tabs.TabPages.Add(CreatePage("General", CreateGeneralLayout()));

        // DialogResult None keeps a click on OK from closing the form before ApplyAndClose has
        // saved; ApplyAndClose sets OK itself.
        var okButton = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.None };
        okButton.Click += (_, _) => ApplyAndClose();
        var cancelButton = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 40,
            Padding = new Padding(6)
        };
        // With right-to-left flow, the first control added sits rightmost, so Cancel ends up to
        // the right of OK.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // Docking lays out the last-added control first, so the bottom button strip claims its
        // height and the tabs fill what remains. The same ordering is used in every layout below.
        Controls.Add(tabs);
        Controls.Add(buttons);
        // FormClosed runs for every way of closing: OK, Cancel, Escape and the title bar.
        FormClosed += (_, _) => RestoreHandlerSettingsUnlessSaved();
    }

    private void ApplyAndClose()
    {
        // The service is updated before Save, so that one Save writes all tabs together.
        _settingsService.UpdateDefaultOrder(_defaultOrder);
        _settingsService.ReplaceExtensionOverrides(_extensionOverrides);
        foreach (var handler in _pagedHandlers)
        {
            _settingsService.CaptureHandlerConfiguration(handler);
        }

        _settingsService.ReplaceCommandBindings(BuildCommandBindings());
        // Only the check box's value goes into a fresh GeneralSettings.
        _settingsService.UpdateGeneralSettings(new GeneralSettings { ExitWhenZTreeWinQuits = _exitWhenZTreeWinQuitsCheckBox.Checked });
        _settingsService.Save();
        _logger.LogInformation("Configuration saved.");
        // This must come before Close so that RestoreHandlerSettingsUnlessSaved sees OK and keeps
        // the captured settings.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The settings pages edit the handlers' live settings objects, so anything but OK reloads
    /// them from the stored configuration.
    /// </summary>
    private void RestoreHandlerSettingsUnlessSaved()
    {
        if (DialogResult == DialogResult.OK)
        {
            return;
        }

        foreach (var handler in _pagedHandlers)
        {
            _settingsService.ApplyConfiguration(handler);
        }
    }

    /// <summary>
    /// Stored bindings are kept, except for the commands edited here: an edited list replaces the
    /// binding, and an emptied one removes it so the defaults apply again.
    /// </summary>
    private List<PreviewCommandBinding> BuildCommandBindings()
    {
        // Worked example: stored bindings {a: [X], b: [Y]} and edits {b: [], c: [Z]} give a: [X]
        // and c: [Z]. b is removed, so its defaults apply again.
        var bindings = _settingsService.GetCommandBindings().ToDictionary(binding => binding.CommandId, StringComparer.Ordinal);
        foreach (var (commandId, shortcuts) in _editedShortcuts)
        {
            // Removing first means an emptied list leaves no binding at all, not one with an empty
            // list.
            bindings.Remove(commandId);
            if (shortcuts.Count > 0)
            {
                bindings[commandId] = new PreviewCommandBinding { CommandId = commandId, Shortcuts = shortcuts };
            }
        }

        return bindings.Values.ToList();
    }

    private void SetShortcutsOfSelectedCommand()
    {
        if (_shortcutListView.SelectedItems.Count == 0 || _shortcutListView.SelectedItems[0].Tag is not PreviewCommandDefinition definition)
        {
            return;
        }

        var shortcuts = new List<string>();
        // The text is split on commas, each part is trimmed and blanks are dropped, so "Ctrl+F4, ,
        // F5" gives two parts and an empty box gives none.
        foreach (var text in _shortcutTextBox.Text.Split([','], StringSplitOptions.RemoveEmptyEntries).Select(text => text.Trim()).Where(text => text.Length > 0))
        {
            // One bad part aborts the whole Set. Nothing is stored, the row keeps its old text,
            // and any earlier edit for the command stands.
            if (!PreviewCommandResolver.TryParseShortcut(text, out var keyData))
            {
                _shortcutErrorLabel.Text = $"'{text}' is not a shortcut. Write one such as Ctrl+Shift+F4.";
                return;
            }

            // The shortcut is stored in the form ShortcutDisplay.Format writes, not as typed.
            shortcuts.Add(ShortcutDisplay.Format(keyData));
        }

        // This replaces any earlier edit for the command; it takes effect only on OK.
        _editedShortcuts[definition.Id] = shortcuts;
        _shortcutErrorLabel.Text = string.Empty;
        // An empty list shows the command's defaults, deduplicated, because BuildCommandBindings
        // drops the binding and the defaults then apply.
        _shortcutListView.SelectedItems[0].SubItems[2].Text = shortcuts.Count > 0
            ? string.Join(", ", shortcuts)
            : string.Join(", ", definition.DefaultShortcuts.Distinct().Select(ShortcutDisplay.Format));
    }

    private void AddExtension(string text)
    {
        // Text that normalizes to nothing is ignored. An extension that already exists is only
        // selected, which keeps its entries.
        var extension = PreviewSettingsService.NormalizeExtension(text.Trim());
        if (extension.Length == 0)
        {
            return;
        }

        if (!_extensionOverrides.ContainsKey(extension))
        {
            // A new extension starts with an empty list, which the override editor shows enabled
            // but empty.
            _extensionOverrides[extension] = [];
            _extensionListBox.Items.Add(extension);
        }

        // Setting SelectedItem raises SelectedIndexChanged, which loads this extension's list into
        // _overrideEditor.
        _extensionListBox.SelectedItem = extension;
    }

    private void RemoveSelectedExtension()
    {
        if (_extensionListBox.SelectedItem is string extension)
        {
            _extensionOverrides.Remove(extension);
            _extensionListBox.Items.Remove(extension);
            // Removing the item may leave no selection, so the editor is cleared and disabled here
            // explicitly.
            _overrideEditor.Preferences = null;
        }
    }

    private string DisplayNameOf(string handlerId) =>
        _orderHandlers.FirstOrDefault(handler => handler.Id == handlerId)?.DisplayName ?? handlerId;

    private Control CreateExtensionsLayout()
    {
        var extensionTextBox = new TextBox { Dock = DockStyle.Fill };
        var addButton = new Button { Text = "Add", Dock = DockStyle.Right, Width = 60 };
        addButton.Click += (_, _) => AddExtension(extensionTextBox.Text);
        var removeButton = new Button { Text = "Remove", Dock = DockStyle.Bottom, Height = 28 };
        removeButton.Click += (_, _) => RemoveSelectedExtension();
        var addPanel = new Panel { Dock = DockStyle.Top, Height = 28 };
        addPanel.Controls.Add(extensionTextBox);
        addPanel.Controls.Add(addButton);

        // Size comes before SplitterDistance in the initializer because a distance of 200 does not
        // fit the container's default size. FixedPanel keeps the list column at 200 when the
        // dialog is resized.
        var split = new SplitContainer { Size = new Size(800, 400), Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 200 };
        split.Panel1.Controls.Add(_extensionListBox);
        split.Panel1.Controls.Add(addPanel);
        split.Panel1.Controls.Add(removeButton);
        split.Panel2.Controls.Add(_overrideEditor);
        return split;
    }

    private Control CreateShortcutsLayout()
    {
        var setButton = new Button { Text = "Set", Dock = DockStyle.Right, Width = 60 };
        setButton.Click += (_, _) => SetShortcutsOfSelectedCommand();
        // Its 56 pixels hold the 26-pixel text row at the top, the 24-pixel error label at the
        // bottom and the 4-pixel top padding.
        var editPanel = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(0, 4, 0, 0) };
        var textPanel = new Panel { Dock = DockStyle.Top, Height = 26 };
        textPanel.Controls.Add(_shortcutTextBox);
        textPanel.Controls.Add(setButton);
        editPanel.Controls.Add(_shortcutErrorLabel);
        editPanel.Controls.Add(textPanel);

        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(_shortcutListView);
        panel.Controls.Add(editPanel);
        return panel;
    }

    private Control CreateGeneralLayout()
    {
        var pluginListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true
        };
        pluginListView.Columns.Add("Plugin", 320);
        pluginListView.Columns.Add("Loaded", 70);
        pluginListView.Columns.Add("Error", 300);
        foreach (var result in _catalog.PluginLoadResults)
        {
            var item = new ListViewItem(result.AssemblyPath);
            item.SubItems.Add(result.Loaded ? "Yes" : "No");
            item.SubItems.Add(result.ErrorMessage ?? string.Empty);
            pluginListView.Items.Add(item);
        }

        // Build info fields can be null when the resources are absent; interpolation then writes
        // nothing after the label.
        var buildInfo = FossilBuildInfoProvider.Load();
        var buildLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            Text = $"Revision: {buildInfo.Revision}\r\nTimestamp: {buildInfo.Timestamp}\r\nTags: {buildInfo.Tags}"
        };
        var revisionLink = new LinkLabel { Dock = DockStyle.Bottom, Height = 24, Text = buildInfo.RevisionUrl };
        // Only the three listed exception types are caught and logged; any other propagates from
        // the click handler.
        revisionLink.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(buildInfo.RevisionUrl);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                _logger.LogWarning(exception, "Could not open {RevisionUrl}.", buildInfo.RevisionUrl);
            }
        };

        // From the last-added control: the link docks at the very bottom, the build label above
        // it, and the check box at the top with the "Plugins" label below it. The list fills the
        // rest.
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(pluginListView);
        panel.Controls.Add(new Label { Text = "Plugins", Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.BottomLeft });
        panel.Controls.Add(_exitWhenZTreeWinQuitsCheckBox);
        panel.Controls.Add(buildLabel);
        panel.Controls.Add(revisionLink);
        return panel;
    }

    private static TabPage CreatePage(string title, Control content)
    {
        var page = new TabPage(title) { Padding = new Padding(8) };
        // The content is forced to Fill, whatever Dock it came with, so each tab is filled by its
        // one control.
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }

    /// <summary>
    /// Edits one ordered list of handler preferences in place: order, the mode of the selected
    /// entry, and, when handlers to add are given, adding and removing entries.
    /// </summary>
    private sealed class PreferenceListEditor : UserControl
    {
        /// <summary>
        /// This maps a preference's handler id to its row text.
        /// </summary>
        private readonly Func<string, string> _displayNameOf;
        private readonly ListView _listView;
        private readonly ComboBox _modeComboBox;
        /// <summary>
        /// The list is edited in place and is the caller's own instance, so changes need no copying
        /// back.
        /// </summary>
        private List<PreviewHandlerPreference>? _preferences;
        /// <summary>
        /// This is set while code moves the combo selection, so SetSelectedMode does not treat that
        /// change as a user edit.
        /// </summary>
        private bool _loadingSelection;

        public PreferenceListEditor(Func<string, string> displayNameOf, IReadOnlyList<IPreviewHandler>? addableHandlers)
        {
            _displayNameOf = displayNameOf;
            _listView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            _listView.Columns.Add("Handler", 360);
            _listView.Columns.Add("Mode", 120);
            _listView.SelectedIndexChanged += (_, _) => SyncModeSelection();

            _modeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            // The items are boxed enum values. SyncModeSelection assigns a mode directly, and
            // SetSelectedMode pattern-matches it back.
            _modeComboBox.Items.AddRange(Enum.GetValues(typeof(PreviewHandlerMode)).Cast<object>().ToArray());
            _modeComboBox.SelectedIndexChanged += (_, _) => SetSelectedMode();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
            buttons.Controls.Add(CreateButton("Up", () => MoveSelected(-1)));
            buttons.Controls.Add(CreateButton("Down", () => MoveSelected(1)));
            buttons.Controls.Add(new Label { Text = "Mode", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            buttons.Controls.Add(_modeComboBox);
            // Only the override editor gets Add and Remove.
            if (addableHandlers is not null)
            {
                var handlerComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
                // HandlerChoice makes the combo show each handler's DisplayName through ToString.
                handlerComboBox.Items.AddRange(addableHandlers.Select(handler => new HandlerChoice(handler)).Cast<object>().ToArray());
                buttons.Controls.Add(handlerComboBox);
                // With nothing chosen, AddHandler receives null and does nothing.
                buttons.Controls.Add(CreateButton("Add", () => AddHandler((handlerComboBox.SelectedItem as HandlerChoice)?.Handler)));
                buttons.Controls.Add(CreateButton("Remove", RemoveSelected));
            }

            Controls.Add(_listView);
            Controls.Add(buttons);
        }

        /// <summary>
        /// The list being edited; null shows nothing and disables editing.
        /// </summary>
        public List<PreviewHandlerPreference>? Preferences
        {
            get => _preferences;
            set
            {
                _preferences = value;
                Enabled = value is not null;
                // Each new list opens with its first entry selected, if it has one.
                Reload(selectedIndex: 0);
            }
        }

        /// <summary>
        /// All rows are rebuilt from the list. An index outside the rows, such as -1 after removing
        /// the only entry, leaves nothing selected. The final sync then clears the combo.
        /// </summary>
        private void Reload(int selectedIndex)
        {
            _listView.Items.Clear();
            foreach (var preference in _preferences ?? [])
            {
                var item = new ListViewItem(_displayNameOf(preference.Id));
                item.SubItems.Add(preference.Mode.ToString());
                _listView.Items.Add(item);
            }

            if (selectedIndex >= 0 && selectedIndex < _listView.Items.Count)
            {
                _listView.Items[selectedIndex].Selected = true;
            }

            SyncModeSelection();
        }

        /// <summary>
        /// The value is -1 with no selection. MultiSelect is off, so at most one row is selected.
        /// </summary>
        private int SelectedIndex => _listView.SelectedIndices.Count == 0 ? -1 : _listView.SelectedIndices[0];

        private void SyncModeSelection()
        {
            _loadingSelection = true;
            try
            {
                // A null list or no selection clears the combo.
                _modeComboBox.SelectedItem = _preferences is not null && SelectedIndex >= 0 ? _preferences[SelectedIndex].Mode : null;
            }
            finally
            {
                _loadingSelection = false;
            }
        }

        private void SetSelectedMode()
        {
            if (_loadingSelection || _preferences is null || SelectedIndex < 0 || _modeComboBox.SelectedItem is not PreviewHandlerMode mode)
            {
                return;
            }

            // The mode is written into the shared preference object, so the caller's list sees it
            // at once. Only this cell is updated, which keeps the selection.
            _preferences[SelectedIndex].Mode = mode;
            _listView.Items[SelectedIndex].SubItems[1].Text = mode.ToString();
        }

        private void MoveSelected(int offset)
        {
            var index = SelectedIndex;
            // Moves past either end are ignored.
            if (_preferences is null || index < 0 || index + offset < 0 || index + offset >= _preferences.Count)
            {
                return;
            }

            var preference = _preferences[index];
            // Worked example: with [a, b, c] and b at index 1, Up removes b to give [a, c],
            // inserts it at 0 to give [b, a, c], and reselects row 0.
            _preferences.RemoveAt(index);
            _preferences.Insert(index + offset, preference);
            Reload(index + offset);
        }

        private void AddHandler(IPreviewHandler? handler)
        {
            // A handler already in the list is not added twice. A new entry is Automatic and is
            // selected at the end.
            if (_preferences is null || handler is null || _preferences.Any(preference => preference.Id == handler.Id))
            {
                return;
            }

            _preferences.Add(new PreviewHandlerPreference { Id = handler.Id, Mode = PreviewHandlerMode.Automatic });
            Reload(_preferences.Count - 1);
        }

        private void RemoveSelected()
        {
            var index = SelectedIndex;
            if (_preferences is null || index < 0)
            {
                return;
            }

            _preferences.RemoveAt(index);
            // Removing the last of [a, b, c] gives [a, b] and selects Math.Min(2, 1) = 1, which is
            // b. Removing the only entry gives -1, so nothing is selected.
            Reload(Math.Min(index, _preferences.Count - 1));
        }

        private static Button CreateButton(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            return button;
        }

        private sealed record HandlerChoice(IPreviewHandler Handler)
        {
            public override string ToString() => Handler.DisplayName;
        }
    }
}
