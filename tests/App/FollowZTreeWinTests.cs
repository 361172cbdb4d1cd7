/*
 * Drives the main window the way the external program would, through AppHost's Select, Key and
 * Command helpers. Each test checks the preview, the status bar, the file label and the handshake
 * character written back to the sentinel directory. Files come from a TestFiles field. Steps run
 * on the UI thread inside Ui.Run and poll with Ui.WaitFor, because selections load asynchronously.
 * The freeze and minimize tests check that selections arriving while paused are answered but not
 * shown, and that the latest one loads on resume.
 */
using Pelvazo.ZPreview;
using Xunit;

namespace ZPreview.Tests.App;

public sealed class FollowZTreeWinTests
{
    /// <summary>
    /// A fresh instance per test, since xUnit creates a new class instance for every test method.
    /// </summary>
    private readonly TestFiles _files = new();

    [Fact]
    public void StartsWaitingAndShowsASelectedFileWithTheTextHandler()
    {
        var path = _files.Write("notes.txt", "one\ntwo\n");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            // Before any selection, the preview shows the waiting message.
            Assert.Equal("Waiting for a selected file from ZTreeWin.", app.Preview!.Text);
            app.Select(path);
            app.WaitForPreview(path, "Text");
            Ui.WaitFor(() => app.Status.EndsWith("Text | 3 lines"), "the text status");
            // The size is 8 bytes: "one", a newline, "two" and a newline, that is 3 + 1 + 3 + 1.
            Assert.Equal("Handler: Text | Size: 8 bytes | Encoding: utf-8 | Text | 3 lines", app.Status);
            Assert.Equal("Text", app.SelectedHandler);
            Assert.Equal("ZPreview", app.Form.Text.Split(' ').Last());

            File.Delete(path);
            // Once the key is forwarded, the status must report that the file is gone while still
            // naming the Text handler.
            app.Key(0x72);
            Ui.WaitFor(() => app.Status.StartsWith("Handler: Text | The file no longer exists |"), "the status of a deleted file", () => app.Status);
        });
    }

    [Fact]
    public void WithoutASentinelDirectoryTheFormSaysHowToSetIt()
    {
        // The variable is process-wide. It is cleared for this test and restored in finally, so
        // later tests see the previous value even if an assertion fails.
        var previous = Environment.GetEnvironmentVariable("Z_SentinelDirectory");
        Environment.SetEnvironmentVariable("Z_SentinelDirectory", null);
        try
        {
            // The real host builder is used instead of AppHost, so startup finds no sentinel
            // directory.
            var host = Program.CreateHostBuilder([]).Build();
            Ui.Run(() =>
            {
                using var form = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<MainForm>(host.Services);
                form.Show();
                Application.DoEvents();
                // The first control in the form's panel must name the command-line option, and the
                // first status item reports that monitoring failed.
                Assert.Contains("--SentinelDirectory", Ui.Find<Panel>(form).Controls[0].Text);
                Assert.Equal("Could not start ZTreeWin monitoring.", Ui.Find<StatusStrip>(form).Items[0].Text);
                host.Dispose();
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("Z_SentinelDirectory", previous);
        }
    }

    [Fact]
    public void HoldReleasesTheFileAndARepeatedSelectionLoadsItAgain()
    {
        var path = _files.Write("edit.txt", "x");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(path);
            app.WaitForPreview(path, "Text");
            // HOLD releases the preview for editing, and the handshake file must then hold 'k'.
            app.Command("HOLD");
            Ui.WaitFor(() => app.Preview!.Text == "File is being edited by ZTreeWin...", "the hold");
            Assert.Equal("Preview temporarily released for file editing.", app.Status);
            Assert.Equal('k', SentinelRecord.ReadHandshake(app.SentinelDirectory));

            // Selecting the same path again after a hold must load it again rather than being
            // ignored.
            app.Select(path);
            app.WaitForPreview(path, "Text");
            // An unrecognised command makes the handshake answer 's'.
            app.Command("FROB");
            Ui.WaitFor(() => SentinelRecord.ReadHandshake(app.SentinelDirectory) == 's', "the syntax error answer");
        });
    }

    [Fact]
    public void QuitKeepsZPreviewOpenUnlessConfiguredToExit()
    {
        using var app = new AppHost();

        Ui.Run(() =>
        {
            // By default QUIT only updates the status and leaves the window visible.
            app.Command("QUIT");
            Ui.WaitFor(() => app.Status == "ZTreeWin quit; ZPreview remains open.", "the quit status");
            Assert.True(app.Form.Visible);

            // The setting takes effect at run time without a restart. The lowercase quit shows
            // that commands are matched without regard to case.
            app.Get<PreviewSettingsService>().UpdateGeneralSettings(new GeneralSettings { ExitWhenZTreeWinQuits = true });
            app.Command("quit");
            Ui.WaitFor(() => app.Form.IsDisposed, "the form to close");
        });
    }

    [Fact]
    public void AForwardedKeyRunsTheActiveHandlersCommand()
    {
        // The image is 60 by 20, so after a 90° rotation the status reports the swapped size
        // 20x60.
        var path = _files.Png("wide.png", 60, 20);
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(path);
            app.WaitForPreview(path, "Image");
            app.Key(0x52);
            Ui.WaitFor(() => app.Status.Contains("Image 20x60") && app.Status.Contains("Rotation 90°"), "the rotation");
        });
    }

    [Fact]
    public void FreezeHoldsChangesAndResumeLoadsTheLast()
    {
        var first = _files.Write("first.txt", "1");
        var second = _files.Write("second.txt", "2");
        var third = _files.Write("third.txt", "3");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(first);
            app.WaitForPreview(first, "Text");
            // The text loads after it is shown; its status would replace the frozen one.
            Ui.WaitFor(() => app.Status.EndsWith("1 lines"), "the text load");
            app.RunCommand("Toggle Freeze");
            // While frozen, the toolbar button reads Resume Following, and both the file label and
            // the window title carry the [Frozen] mark.
            Assert.Equal("Resume Following", app.Button("Resume Following").Text);
            Assert.Equal(first + " [Frozen]", app.FileLabel.Text);
            Assert.StartsWith("[Frozen]", app.Form.Text);

            app.Select(second);
            // The second selection is held rather than shown. The third must still be answered
            // with 'k' while the label keeps the first path.
            Ui.WaitFor(() => app.Status == "Preview is frozen; changes are being held.", "the held change");
            app.Select(third);
            Ui.WaitFor(() => SentinelRecord.ReadHandshake(app.SentinelDirectory) == 'k', "the answer");
            // DoEvents lets pending UI updates run before the label is checked, so any late switch
            // away from the first file would show.
            Application.DoEvents();
            Assert.StartsWith(first, app.FileLabel.Text);

            ((ToolStripButton)app.Button("Resume Following")).PerformClick();
            // Resuming loads the last held selection, third, and never shows second.
            app.WaitForPreview(third, "Text");
        });
    }

    [Fact]
    public void ToggleMinimizePausesAndResumes()
    {
        var first = _files.Write("first.txt", "1");
        var second = _files.Write("second.txt", "2");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            app.Select(first);
            app.WaitForPreview(first, "Text");
            // Minimizing pauses the preview, and the label gains the [Paused] mark.
            app.RunCommand("Toggle Minimize");
            Ui.WaitFor(() => app.Form.WindowState == FormWindowState.Minimized, "the minimized window");
            Assert.Equal("Preview is paused because the window is minimized.", app.Preview!.Text);
            Assert.Equal(first + " [Paused]", app.FileLabel.Text);

            app.Select(second);
            // A selection made while minimized is answered, but the preview keeps the paused
            // message.
            Ui.WaitFor(() => SentinelRecord.ReadHandshake(app.SentinelDirectory) == 'k', "the answer");
            Application.DoEvents();
            Assert.Equal("Preview is paused because the window is minimized.", app.Preview!.Text);

            app.RunCommand("Toggle Minimize");
            Ui.WaitFor(() => app.Form.WindowState == FormWindowState.Normal, "the restored window");
            // Restoring the window loads the selection that arrived while it was paused.
            app.WaitForPreview(second, "Text");

            // Frozen: restoring shows the frozen file, and unfreezing while minimized waits for
            // the restore.
            app.RunCommand("Toggle Freeze");
            // The view is now frozen on second, so selecting first is held.
            app.Select(first);
            Ui.WaitFor(() => app.Status == "Preview is frozen; changes are being held.", "the held change");
            app.RunCommand("Toggle Minimize");
            Ui.WaitFor(() => app.Form.WindowState == FormWindowState.Minimized, "the minimized window");
            app.RunCommand("Toggle Minimize");
            Ui.WaitFor(() => app.Form.WindowState == FormWindowState.Normal, "the restored window");
            // After a minimize and restore cycle while frozen, the frozen file second is shown
            // again rather than the held first.
            Ui.WaitFor(() => app.FileLabel.Text == second + " [Frozen]" && app.Status.StartsWith("Handler: Text |"), "the frozen file again", () => app.FileLabel.Text);

            app.RunCommand("Toggle Minimize");
            Ui.WaitFor(() => app.Form.WindowState == FormWindowState.Minimized, "the minimized window");
            // Unfreezing while minimized loads nothing yet. The held first loads only after the
            // window is restored.
            app.RunCommand("Toggle Freeze");
            Assert.Equal("Preview is paused because the window is minimized.", app.Preview!.Text);
            app.RunCommand("Toggle Minimize");
            app.WaitForPreview(first, "Text");
        });
    }

    [Fact]
    public void ClickingTheLabelCopiesThePath()
    {
        var path = _files.Write("copy me.txt", "c");
        using var app = new AppHost();

        Ui.Run(() =>
        {
            // OnClick is protected, so the click is raised through Ui.Raise by name.
            void ClickLabel() => Ui.Raise(app.FileLabel, "OnClick", EventArgs.Empty);

            ClickLabel();
            // With no file selected there is no path, so nothing is copied and the status says so.
            Assert.Equal("No path available to copy.", app.Status);

            app.Select(path);
            app.WaitForPreview(path, "Text");
            ClickLabel();
            // The path contains a space and must be copied as it is, without quotes.
            Assert.Equal(path, Clipboard.GetText());
            Assert.Equal("Copied path: " + path, app.Status);
        });
    }
}
