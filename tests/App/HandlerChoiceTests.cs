/*
 * Tests how a preview handler is chosen and used. It covers stepping through handlers with
 * commands and storing a per-extension choice, and offering shell preview handlers registered for
 * the current user. It also covers listing commands with their shortcuts, routing hex commands to
 * the nested byte view, and previewing archive entries through the other handlers. Most tests
 * select a file through AppHost and wait for the named handler. The first test then opens a second
 * host on the same settings directory, to show that a stored choice survives a restart.
 */
using Pelvazo.ZPreview;
using Pelvazo.ZPreview.Abstractions;
using Xunit;

namespace ZPreview.Tests.App;

public sealed class HandlerChoiceTests
{
    private readonly TestFiles _files = new();

    [Fact]
    public void HandlerCommandsSwitchAndUseFirstForExtensionIsFollowedNextTime()
    {
        var path = _files.Write("choice.txt", "abc");
        string settingsDirectory;
        // The settings directory is kept so that a second host can reuse it after this one is
        // disposed.
        using (var app = new AppHost())
        {
            settingsDirectory = app.SettingsDirectory;
            Ui.Run(() =>
            {
                app.Select(path);
                app.WaitForPreview(path, "Text");
                // The first item is a placeholder prompt, and the three real handlers for a .txt
                // file follow it.
                Assert.Equal(
                    new[] { "Please select a preview handler", "Text", "Thumbnail/Icon", "Hex" },
                    app.HandlerComboBox.Items.Cast<object>().Select(item => item.ToString()));

                // Next moves from Text to Thumbnail/Icon. The two Previous steps reach Text and
                // then stay there, so stepping stops at the first handler instead of wrapping
                // round to Hex.
                app.RunCommand("Next Handler");
                Assert.Equal("Thumbnail/Icon", app.SelectedHandler);
                app.RunCommand("Previous Handler");
                app.RunCommand("Previous Handler");
                Assert.Equal("Text", app.SelectedHandler);
                // Handler 9 is past the three real handlers and changes nothing, while Handler 3
                // picks Hex, the third.
                app.RunCommand("Select Handler 9");
                Assert.Equal("Text", app.SelectedHandler);
                app.RunCommand("Select Handler 3");
                app.WaitForPreview(path, "Hex");
                app.RunCommand("Autoselect Handler");
                app.WaitForPreview(path, "Hex");

                // Stores the current Hex choice as the first handler for .txt. The settings are
                // read back after the host is disposed.
                app.RunCommand("Use Handler As First For Extension");
            });
        }

        var stored = new SettingsStore(settingsDirectory).Load().ExtensionOverrides[".txt"];
        Assert.Equal("builtin.hex", stored[0].Id);
        // Automatic mode lets the next start pick Hex by itself for the same file.
        Assert.Equal(PreviewHandlerMode.Automatic, stored[0].Mode);

        using var next = new AppHost(settingsDirectory);
        Ui.Run(() =>
        {
            next.Select(path);
            next.WaitForPreview(path, "Hex");
        });
    }

    [Fact]
    public void RegisteredShellPreviewHandlersAreOfferedAndMalformedEntriesSkipped()
    {
        // The key is under the current user's hive and is deleted in finally with everything below
        // it.
        const string keyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PreviewHandlers";
        const string clsid = "{0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9}";
        var path = _files.Write("shell.txt", "s");
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
        {
            key.SetValue(clsid, "Sample Shell Preview");
            // A value whose name is not a braced CLSID must be skipped without stopping discovery
            // of the valid one.
            key.SetValue("not-a-clsid", "Broken Entry");
        }

        try
        {
            using var app = new AppHost(show: false);
            var catalog = app.Get<PreviewHandlerCatalog>();
            Assert.Contains(catalog.ConfigurableHandlers, handler => handler.DisplayName == "Sample Shell Preview");
            // The shell handler's id is builtin.shell. followed by the CLSID value name, and it is
            // offered for a .txt file.
            Assert.Contains(catalog.GetSupportedHandlers(path), handler => handler.Id == "builtin.shell." + clsid);
        }
        finally
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath);
        }
    }

    [Fact]
    public void CommandsMenuListsAppAndActiveHandlerCommandsWithShortcuts()
    {
        var path = _files.Write("menu.txt", "m");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(path);
            app.WaitForPreview(path, "Text");
            // Items are keyed by their text, and ToDictionary throws on a duplicate, so every menu
            // text must be unique.
            var items = app.OpenCommandsMenu().ToDictionary(item => item.Text, item => item.ShortcutKeyDisplayString);

            Assert.Equal("Ctrl+Shift+F", items["Toggle Freeze"]);
            Assert.Equal("Ctrl+Shift+Alt+H", items["Previous Handler"]);
            Assert.Equal("F3", items["Text: Find Next"]);
            // Only the active Text handler's commands appear, and the last item in the menu is one
            // of them.
            Assert.DoesNotContain(items.Keys, name => name.StartsWith("Image:") || name.StartsWith("Hex:"));
            Assert.StartsWith("Text:", app.OpenCommandsMenu().Last().Text);
        });
    }

    [Fact]
    public void HexCommandsReachTheByteViewInsideItsContainer()
    {
        var path = _files.Write("bytes.bin", new byte[] { 0, 1, 2, 3, 4, 5 });
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(path);
            app.WaitForPreview(path, "Hex");
            // The hex control is searched for inside the preview, because it sits in a container
            // rather than being the preview control itself.
            var hex = Ui.Find<Pelvazo.ZPreview.PreviewHandlers.HexPreviewControl>(app.Preview!);
            Ui.WaitFor(() => hex.StatusText.StartsWith("Hex |"), "the hex load");
            // The main status ends with the hex view's own status, appended after a separator.
            Assert.EndsWith(" | " + hex.StatusText, app.Status);
            app.RunCommand("Hex: Extend Right");
            app.RunCommand("Hex: Extend Right");
            // Two Extend Right steps select the first two bytes, 0 and 1.
            Assert.Equal(new byte[] { 0, 1 }, hex.GetSelectionSample(8));
            app.RunCommand("Hex: Select All");
            // Select All covers all six bytes of the file.
            Assert.Equal(6, hex.GetSelectionLength());
        });
    }

    [Fact]
    public void ArchiveEntriesArePreviewedByTheOtherHandlers()
    {
        // Each archive holds an inner.txt. The zip has it under docs/ along with a directory
        // entry, which is why entries are matched by suffix.
        var archives = new[]
        {
            _files.Zip("bundle.zip", ("docs/", ""), ("docs/inner.txt", "zip text")),
            _files.GZip("inner.txt.gz", "gzip text"),
            _files.Tar("bundle.tar", ("inner.txt", "tar text"))
        };
        using var app = new AppHost(show: false);
        var catalog = app.Get<PreviewHandlerCatalog>();

        foreach (var archive in archives)
        {
            Ui.Run(() =>
            {
                // The archive handler must come first among the supported handlers for every
                // format.
                var handler = catalog.GetSupportedHandlers(archive)[0];
                Assert.Equal("Archive", handler.DisplayName);
                var control = handler.CreatePreviewControl(archive);
                using var form = Ui.Host(control);
                var entries = Ui.Find<ListView>(control);
                var textEntry = entries.Items.Cast<ListViewItem>().Single(item => item.Text.EndsWith("inner.txt"));
                Assert.Contains("entries", ((IPreviewStatusSource)control).StatusText);

                // Temporary files with the prefix are listed before the entry is selected, so the
                // one file it creates can be isolated by set difference.
                var temporaryFilesBefore = Directory.GetFiles(Path.GetTempPath(), "pelvazo-zpreview-*");
                textEntry.Selected = true;
                // Selecting the entry previews it with the Text handler inside the archive
                // control, and the control's status ends with that handler's text status.
                Ui.WaitFor(() => ((IPreviewStatusSource)control).StatusText.EndsWith("| Text | 1 lines"), "the entry's text preview");
                Assert.EndsWith("text", Ui.Find<RichTextBox>(control).Text);
                Assert.Contains(Ui.FindAll<ComboBox>(control), comboBox => comboBox.Text == "Text");
                var temporaryFile = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "pelvazo-zpreview-*").Except(temporaryFilesBefore));

                ((IFileResourcePreview)control).ReleaseFileResources();
                // Releasing the control's file resources must delete the extracted temporary file.
                Assert.False(File.Exists(temporaryFile));
            });
        }
    }
}
