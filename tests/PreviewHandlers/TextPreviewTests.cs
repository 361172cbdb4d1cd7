/*
 * Checks how the text handler decides what to claim and how the text control loads a file in the
 * background, reloads it in another encoding and reports errors. It also covers find, scrolling,
 * and the pure helpers for line counts, truncation and key mapping. The UI tests wait on the
 * status text because loading is asynchronous.
 */
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.PreviewHandlers;
using Xunit;

namespace ZPreview.Tests.PreviewHandlers;

public sealed class TextPreviewTests
{
    private readonly TestFiles _files = new();

    [Fact]
    public void ClaimsTextByExtensionOrContentAndRejectsBinary()
    {
        using var handler = new TextPreviewHandler();

        // The .txt extension wins, even though the content holds a NUL byte.
        Assert.True(handler.CanPreview(_files.Write("notes.txt", "\0binary but named .txt")));
        // A file with no extension is claimed because its content reads as text.
        Assert.True(handler.CanPreview(_files.Write("README", "plain words\r\nand lines\n")));
        // Binary content with a NUL byte and no text extension is rejected.
        Assert.False(handler.CanPreview(_files.Write("blob", new byte[] { 1, 2, 0, 3 })));
    }

    [Fact]
    public void LoadsTextWithLineStatusAndReloadsInAnotherEncoding()
    {
        // The "é" is written as two UTF-8 bytes. Reloading as iso-8859-1 turns each of those bytes
        // into its own character, which gives the two-character result checked below.
        var path = _files.Write("two.txt", "first\nsecond caf\u00e9");
        using var handler = new TextPreviewHandler();

        Ui.Run(() =>
        {
            var control = handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            var status = (IPreviewStatusSource)control;
            Ui.WaitFor(() => status.StatusText == "Text | 2 lines", "the loaded status");
            var textBox = Ui.Find<RichTextBox>(control);
            Assert.EndsWith("second caf\u00e9", textBox.Text);

            var encodingAware = (IEncodingAwarePreview)control;
            Assert.Equal("utf-8", encodingAware.CurrentEncodingWebName);
            Assert.True(((TextPreviewControl)control).SetEncoding("iso-8859-1"));
            Ui.WaitFor(() => encodingAware.CurrentEncodingWebName == "iso-8859-1", "the reload");
            Assert.EndsWith("second caf\u00c3\u00a9", textBox.Text);

            File.Delete(path);
            Assert.True(((TextPreviewControl)control).SetEncoding("utf-8"));
            // Once the file is deleted, the reload fails and the failure is shown in the status
            // rather than thrown.
            Ui.WaitFor(() => status.StatusText.StartsWith("Text | Error:"), "the read error", () => status.StatusText);
        });
    }

    [Fact]
    public void FindNextSelectsMatchesAndWraps()
    {
        var path = _files.Write("find.txt", "alpha beta alpha");
        using var handler = new TextPreviewHandler();

        Ui.Run(() =>
        {
            var control = handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            var status = (IPreviewStatusSource)control;
            // The line count is not made singular, so one line reads "1 lines".
            Ui.WaitFor(() => status.StatusText.StartsWith("Text | 1 lines"), "the load");
            Ui.Find<TextBox>(control).Text = "ALPHA";
            var commands = (IPreviewCommandHandler)control;

            // The search ignores case, so "ALPHA" finds "alpha". The second match is at 11 because
            // "alpha beta " is 11 characters, and the third search wraps back to 0.
            Assert.True(commands.TryExecuteCommand("builtin.text.findNext"));
            Assert.Equal("Text | Match at position 0", status.StatusText);
            commands.TryExecuteCommand("builtin.text.findNext");
            Assert.Equal("Text | Match at position 11", status.StatusText);
            commands.TryExecuteCommand("builtin.text.findNext");
            Assert.Equal("Text | Match at position 0", status.StatusText);

            Ui.Find<TextBox>(control).Text = "gamma";
            commands.TryExecuteCommand("builtin.text.findNext");
            Assert.Equal("Text | No matches for 'gamma'", status.StatusText);
            Assert.True(commands.TryExecuteCommand("builtin.text.scrollBottom"));
        });
    }

    [Fact]
    public void LogicCountsLinesAndReportsTruncation()
    {
        Assert.Equal(0, TextPreviewLogic.CountLines(""));
        // A trailing newline starts an empty last line, so "a\n" counts as 2 lines.
        Assert.Equal(2, TextPreviewLogic.CountLines("a\n"));
        // The preview length is clamped to the range 0 to MAX_PREVIEW_BYTES, so a negative length
        // becomes 0.
        Assert.Equal(TextPreviewLogic.MAX_PREVIEW_BYTES, TextPreviewLogic.GetPreviewByteCount(long.MaxValue));
        Assert.Equal(0, TextPreviewLogic.GetPreviewByteCount(-5));
        // When the preview covers the whole file, no truncation note is added.
        Assert.Equal("Text | 3 lines", TextPreviewLogic.BuildLoadedStatus(3, 10, 10));
        Assert.Contains("previewing first", TextPreviewLogic.BuildLoadedStatus(3, 10_000_000, TextPreviewLogic.MAX_PREVIEW_BYTES));
        Assert.Equal("Text | Loading...", TextPreviewLogic.BuildLoadingStatus(10, 10));

        // Left scrolls sideways only without word wrap. With wrap on there is nothing to scroll to
        // the side, and Shift+Up is left unmapped.
        Assert.True(TextPreviewCommandLogic.TryMapScrollCommand(Keys.Left, wordWrap: false, out var left));
        Assert.Equal(TextScrollCommand.LineLeft, left);
        Assert.False(TextPreviewCommandLogic.TryMapScrollCommand(Keys.Left, wordWrap: true, out _));
        Assert.False(TextPreviewCommandLogic.TryMapScrollCommand(Keys.Shift | Keys.Up, wordWrap: false, out _));
    }
}
