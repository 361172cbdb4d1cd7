/*
 * Tests the configuration dialog through its real controls. One test opens it from the toolbar and
 * closes it from a timer. The other makes a change on every tab, cancels, then repeats the changes
 * and confirms. OpenDialog builds the form from the host's services and shows it without a modal
 * loop, and Select switches tabs and pumps messages before a page is used. After OK, the settings
 * file, the command service and the settings service are each checked for the changes.
 */
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview;
using Pelvazo.ZPreview.PreviewHandlers;
using Xunit;

namespace ZPreview.Tests.App;

public sealed class ConfigurationDialogTests
{
    [Fact]
    public void TheConfigurationButtonOpensTheDialog()
    {
        using var app = new AppHost();

        Ui.Run(() =>
        {
            var opened = false;
            // Ticks run on the UI thread's message loop, so they can find and dismiss the dialog
            // even when the click shows it modally and does not return until it closes.
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // Polls every 100 ms until a ConfigurationForm is open. Visible is recorded before
                // the Cancel result is set, because setting DialogResult closes a modal form.
                if (Application.OpenForms.OfType<ConfigurationForm>().FirstOrDefault() is { } dialog)
                {
                    timer.Stop();
                    opened = dialog.Visible;
                    dialog.DialogResult = DialogResult.Cancel;
                }
            };
            timer.Start();
            ((ToolStripButton)app.Button("Configuration")).PerformClick();
            // Passes only after the timer has seen the dialog visible and no ConfigurationForm
            // remains open, which proves both the open and the close.
            Ui.WaitFor(() => opened && !Application.OpenForms.OfType<ConfigurationForm>().Any(), "the dialog to open and close");
        });
    }

    [Fact]
    public void OkSavesEveryKindOfChangeAndCancelDropsThem()
    {
        using var app = new AppHost(show: false);
        var settings = app.Get<PreviewSettingsService>();
        // A separate store on the same directory reads only what reached the disk, independent of
        // the in-memory settings service.
        var store = new SettingsStore(app.SettingsDirectory);

        Ui.Run(() =>
        {
            using (var dialog = OpenDialog(app))
            {
                MakeChanges(dialog);
                Button(dialog, "Cancel").PerformClick();
                // ShowDialog's loop would close the dialog on the Cancel button's result.
                dialog.Close();
            }

            // Cancel must write no settings file and must leave the text handler's word wrap off,
            // even though MakeChanges ticked it.
            Assert.False(File.Exists(store.SettingsPath));
            Assert.False(TextHandler(app).ConfigurationValues.WordWrap);

            // The second round repeats the same changes and then adds a shortcut that cannot be
            // parsed, to check that the error is shown and does not block OK.
            using (var dialog = OpenDialog(app))
            {
                MakeChanges(dialog);
                var shortcutPage = Select(dialog, "Shortcuts");
                Ui.Find<TextBox>(shortcutPage).Text = "Ctrl+Nope";
                Button(shortcutPage, "Set").PerformClick();
                // The error label is found as the only non-empty label on the page, and only the
                // start of its message is checked.
                Assert.StartsWith("'Ctrl+Nope' is not a shortcut.", shortcutPage.Controls.Cast<Control>().SelectMany(Ui.FindAll<Label>).Single(label => label.Text.Length > 0).Text);
                Button(dialog, "OK").PerformClick();
                // OK still sets its result after the refused shortcut; the earlier valid
                // Ctrl+Shift+G binding is the one saved.
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
        });

        // Each assertion below matches one tab touched by MakeChanges: Handlers, Extensions, Text,
        // Shortcuts and General.
        var saved = store.Load();
        Assert.Equal(PreviewHandlerMode.Disabled, saved.DefaultHandlerOrder.Single(preference => preference.Id == "builtin.hex").Mode);
        // The extension typed as MD is stored under the key .md, with Text as its only handler.
        Assert.Equal("builtin.text", Assert.Single(saved.ExtensionOverrides[".md"]).Id);
        Assert.True((bool)saved.HandlerConfigurations["builtin.text"]!["wordWrap"]!);
        // The lowercase ctrl+shift+g typed in MakeChanges is saved in its formatted form.
        Assert.Equal(new[] { "Ctrl+Shift+G" }, saved.CommandBindings.Single(binding => binding.CommandId == "app.toggleFreeze").Shortcuts);
        Assert.True(saved.General.ExitWhenZTreeWinQuits);
        // The new binding is live in the command service right after OK, not only in the file.
        Assert.True(app.Get<PreviewCommandService>().TryResolve(Keys.Control | Keys.Shift | Keys.G, "builtin.text", out var command));
        Assert.Equal("app.toggleFreeze", command!.Id);
        Assert.True(settings.Current.General.ExitWhenZTreeWinQuits);
    }

    private static ConfigurationForm OpenDialog(AppHost app)
    {
        // Created as MainForm creates it, and shown without a modal loop so the test can use it.
        var dialog = new ConfigurationForm(
            app.Get<ILoggerFactory>().CreateLogger<ConfigurationForm>(),
            app.Get<PreviewHandlerCatalog>(),
            app.Get<PreviewCommandService>(),
            app.Get<PreviewSettingsService>());
        // Show followed by DoEvents lets the form create its controls and handle pending messages
        // before the test searches them.
        dialog.Show();
        Application.DoEvents();
        return dialog;
    }

    private static void MakeChanges(ConfigurationForm dialog)
    {
        var handlersPage = Select(dialog, "Handlers");
        Ui.Find<ListView>(handlersPage).Items.Cast<ListViewItem>().Single(item => item.Text == "Hex").Selected = true;
        // The mode picked in the combo box applies to the selected Hex item, and the list's second
        // column must show it immediately.
        Ui.Find<ComboBox>(handlersPage).SelectedItem = PreviewHandlerMode.Disabled;
        Assert.Equal("Disabled", Ui.Find<ListView>(handlersPage).Items.Cast<ListViewItem>().Single(item => item.Text == "Hex").SubItems[1].Text);

        var extensionsPage = Select(dialog, "Extensions");
        var split = Ui.Find<SplitContainer>(extensionsPage);
        // The extension is typed in upper case. The Add in the left panel creates it, and the Add
        // in the right panel attaches the chosen handler.
        Ui.Find<TextBox>(split.Panel1).Text = "MD";
        Button(split.Panel1, "Add").PerformClick();
        // The last combo box in the right panel is the one used to pick a handler; its item is
        // matched by display text.
        var handlerChoice = Ui.FindAll<ComboBox>(split.Panel2).Last();
        handlerChoice.SelectedItem = handlerChoice.Items.Cast<object>().Single(item => item.ToString() == "Text");
        Button(split.Panel2, "Add").PerformClick();
        Assert.Equal("Text", Ui.Find<ListView>(split.Panel2).Items[0].Text);

        Ui.FindAll<CheckBox>(Select(dialog, "Text")).Single(box => box.Text == "Use word wrap").Checked = true;

        var shortcutsPage = Select(dialog, "Shortcuts");
        Ui.Find<ListView>(shortcutsPage).Items.Cast<ListViewItem>().Single(item => item.Text == "Toggle Freeze").Selected = true;
        // The default is checked before it is changed, so this helper expects the dialog to start
        // from unmodified bindings.
        Assert.Equal("Ctrl+Shift+F", Ui.Find<TextBox>(shortcutsPage).Text);
        Ui.Find<TextBox>(shortcutsPage).Text = "ctrl+shift+g";
        Button(shortcutsPage, "Set").PerformClick();

        Ui.FindAll<CheckBox>(Select(dialog, "General")).Single(box => box.Text == "Exit when ZTreeWin quits").Checked = true;
    }

    /// <summary>
    /// Single throws when no tab or more than one tab has the title.
    /// </summary>
    private static TabPage Page(ConfigurationForm dialog, string title) =>
        Ui.Find<TabControl>(dialog).TabPages.Cast<TabPage>().Single(page => page.Text == title);

    private static TabPage Select(ConfigurationForm dialog, string title)
    {
        var page = Page(dialog, title);
        Ui.Find<TabControl>(dialog).SelectedTab = page;
        Application.DoEvents();
        return page;
    }

    /// <summary>
    /// Single throws unless exactly one button under the root has the given text.
    /// </summary>
    private static Button Button(Control root, string text) => Ui.FindAll<Button>(root).Single(button => button.Text == text);

    /// <summary>
    /// Single requires the catalog to hold exactly one TextPreviewHandler.
    /// </summary>
    private static TextPreviewHandler TextHandler(AppHost app) =>
        app.Get<PreviewHandlerCatalog>().Handlers.OfType<TextPreviewHandler>().Single();
}
