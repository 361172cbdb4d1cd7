/*
 * Drives the hex preview through its command ids, keyboard, mouse and context menu, and checks the
 * status text, the selection, the clipboard and the inspector rows. It also calls the navigation
 * and windowing logic directly. The hex view loads data in windows rather than the whole file, so
 * the tests wait for the "Hex |" status before acting. An in-memory store stands in for persisted
 * inspector visibility, so the hide state can be seen to carry over to the next preview.
 */
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.PreviewHandlers;
using Xunit;

namespace ZPreview.Tests.PreviewHandlers;

public sealed class HexPreviewTests
{
    private readonly TestFiles _files = new();

    /// <summary>
    /// Keeps the inspector state in memory, as the settings service would.
    /// </summary>
    private sealed class MemoryUiStateStore : IPreviewUiStateStore
    {
        public Dictionary<string, bool> Values { get; } = [];

        /// <summary>
        /// Returns null for a null or unseen id, which is how a fresh store lets the handler show
        /// its default inspector state.
        /// </summary>
        public bool? GetInspectorVisible(string? previewContextId) =>
            previewContextId is not null && Values.TryGetValue(previewContextId, out var visible) ? visible : null;

        public void SetInspectorVisible(string? previewContextId, bool isVisible) => Values[previewContextId!] = isVisible;
    }

    [Fact]
    public void CommandsMoveExtendCopyAndFillTheInspector()
    {
        // 64 bytes where the byte at offset i is i + 0x10, so offsets 1 to 4 hold 0x11 to 0x14.
        var path = _files.Write("data.bin", Enumerable.Range(0, 64).Select(i => (byte)(i + 0x10)).ToArray());
        using var handler = new HexPreviewHandler(new MemoryUiStateStore());

        Ui.Run(() =>
        {
            var container = handler.CreatePreviewControl(path);
            using var form = ShowHex(container, out var hex);
            Assert.EndsWith("full file", hex.StatusText);

            // The cursor moves from offset 0 to 1. Then four extensions leave the cursor at 5 and
            // select offsets 1 to 4, which gives the length of 4 below.
            hex.TryExecuteCommand("builtin.hex.moveRight");
            for (var i = 0; i < 4; i++)
                hex.TryExecuteCommand("builtin.hex.extendRight");

            Assert.Equal(4, hex.GetSelectionLength());
            Assert.Equal(new byte[] { 0x11, 0x12, 0x13, 0x14 }, hex.GetSelectionSample(32));

            Assert.True(hex.TryHandleCommand(Keys.Control | Keys.C));
            // Copying writes the selected bytes as uppercase hex pairs separated by single spaces.
            Assert.Equal("11 12 13 14", Clipboard.GetText());

            var rows = Ui.Find<DataGridView>(Ui.Find<HexInspectorPanel>(container)).Rows.Cast<DataGridViewRow>()
                .ToDictionary(row => (string)row.Cells[0].Value, row => (string)row.Cells[1].Value);
            Assert.Equal("4 bytes", rows["Selection length"]);
            // Little-endian reads 11 12 13 14 as 0x14131211, and big-endian reads it as
            // 0x11121314.
            Assert.Equal(0x14131211u.ToString(), rows["UInt32 LE"]);
            Assert.Equal(0x11121314u.ToString(), rows["UInt32 BE"]);
            // With only four bytes selected, no 64-bit rows are shown.
            Assert.False(rows.ContainsKey("UInt64 LE"));

            hex.TryExecuteCommand("builtin.hex.clearSelection");
            Assert.Equal(0, hex.GetSelectionLength());
            hex.TryExecuteCommand("builtin.hex.selectAll");
            Assert.Equal(64, hex.GetSelectionLength());
        });
    }

    /// <summary>
    /// On the UI thread: shows the preview and waits until its hex view has loaded.
    /// </summary>
    private static Form ShowHex(Control preview, out HexPreviewControl hex)
    {
        var form = Ui.Host(preview);
        // The preview may be the hex control itself or a container that holds it. The result is
        // copied into a local because a lambda cannot capture an out parameter.
        var loaded = hex = preview as HexPreviewControl ?? Ui.Find<HexPreviewControl>(preview);
        Ui.WaitFor(() => loaded.StatusText.StartsWith("Hex |"), "the hex load");
        return form;
    }

    private static void MouseDownAt(HexPreviewControl hex, string columnField)
    {
        // Reads a private float field that holds the x position of a column. If that field is
        // renamed or changes type, this line throws.
        var x = (float)typeof(HexPreviewControl).GetField(columnField, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(hex)!;
        // Clicks one pixel to the right of the column start on the top row, which hits the first
        // visible byte of that column.
        Ui.Raise(hex, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)x + 1, 1, 0));
    }

    [Fact]
    public void BytesPastTwoGibibytesCanBeClickedAndCopyingStopsAfterOneWindow()
    {
        var path = Path.Combine(_files.Directory, "sparse.bin");
        // The file gets a length of 3 GiB without any data being written. The 3L keeps the product
        // in long range, since 3 * 1024^3 does not fit in an int.
        using (var stream = File.Create(path))
            stream.SetLength(3L * 1024 * 1024 * 1024);
        using var handler = new HexPreviewHandler(new MemoryUiStateStore());

        Ui.Run(() =>
        {
            using var form = ShowHex(handler.CreatePreviewControl(path), out var hex);
            hex.TryExecuteCommand("builtin.hex.scrollToEnd");
            // After scrolling to the end, the clicked byte lies beyond 2 GiB, and a one-byte
            // selection proves the offset was resolved.
            MouseDownAt(hex, "_hexColumnX");
            Assert.Equal(1, hex.GetSelectionLength());

            using var fiveForm = ShowHex(handler.CreatePreviewControl(_files.Write("five.bin", new byte[5 * 1024 * 1024])), out var five);
            five.TryExecuteCommand("builtin.hex.selectAll");
            five.TryExecuteCommand("builtin.hex.copySelection");
            // Each byte is copied as two hex digits with a space between bytes, so n bytes become
            // 3n - 1 characters. The 5 MiB selection is larger than one window, yet the copy holds
            // exactly one window.
            Assert.Equal(HexPreviewLogic.WINDOW_SIZE_BYTES * 3 - 1, Clipboard.GetText().Length);
        });
    }

    [Theory]
    [InlineData(HexAsciiMode.Oem, "\u0398")]
    [InlineData(HexAsciiMode.Ansi, "\u00e9")]
    public void TheAsciiColumnDecodesWithTheChosenCodePage(HexAsciiMode mode, string expected)
    {
        var path = _files.Write("high.bin", new byte[] { 0xE9 });

        Ui.Run(() =>
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The culture is pinned to en-US for this case and restored in finally, so other code
            // on this thread keeps its culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try
            {
                using var form = ShowHex(new HexPreviewControl(path, new HexPreviewSettings { AsciiMode = mode }), out var hex);
                // Clicking the single byte in the character column and then copying gives the
                // decoded character instead of its hex.
                MouseDownAt(hex, "_asciiColumnX");
                Assert.True(hex.TryHandleCommand(Keys.Control | Keys.C));
                Assert.Equal(expected, Clipboard.GetText());
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        });
    }

    [Fact]
    public void InspectorToggleIsRememberedForTheNextPreview()
    {
        var path = _files.Write("small.bin", new byte[] { 1, 2, 3 });
        var store = new MemoryUiStateStore();
        using var handler = new HexPreviewHandler(store);

        Ui.Run(() =>
        {
            // The handler wraps the hex view in a split container, and Panel2 holds the inspector.
            // With an empty store, the inspector starts visible.
            var container = (SplitContainer)handler.CreatePreviewControl(path);
            Assert.False(container.Panel2Collapsed);
            var hex = Ui.Find<HexPreviewControl>(container);
            hex.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Hide Inspector").PerformClick();

            Assert.True(container.Panel2Collapsed);
            // The hidden state is stored under the handler's context id, and the next preview
            // created from the same store starts collapsed.
            Assert.False(store.Values["builtin.hex"]);
            Assert.True(((SplitContainer)handler.CreatePreviewControl(path)).Panel2Collapsed);
        });
    }

    [Fact]
    public void NavigationClampsAndExtendsFromTheAnchor()
    {
        // Moving down from offset 10 by a 16-byte line would reach 26. It is clamped to 19, the
        // last byte of the 20-byte file, and a move without Shift does not extend.
        Assert.True(HexNavigationLogic.TryResolveMove(Keys.Down, 10, 20, 16, 4, out var down, out var extendDown));
        Assert.Equal(19, down);
        Assert.False(extendDown);
        // Page up from offset 10 would go below zero, so it clamps to 0, and Shift marks the move
        // as an extension.
        Assert.True(HexNavigationLogic.TryResolveMove(Keys.Shift | Keys.PageUp, 10, 100, 8, 4, out var pageUp, out var extendPageUp));
        Assert.Equal(0, pageUp);
        Assert.True(extendPageUp);
        Assert.False(HexNavigationLogic.TryResolveMove(Keys.Control | Keys.Left, 10, 20, 16, 4, out _, out _));
        // In an empty file there is no byte to move to, so no move is resolved.
        Assert.False(HexNavigationLogic.TryResolveMove(Keys.Left, 0, 0, 16, 4, out _, out _));

        // With no selection (-1, -1), extending from 10 to 14 anchors at 10 and selects 10 to 13,
        // the bytes that were passed over.
        Assert.Equal(new HexCursorMove(14, 10, 13), HexNavigationLogic.ApplyMove(10, 14, true, -1, -1));
        // The anchor stays at 10 while the other end follows the cursor back, to 7.
        Assert.Equal(new HexCursorMove(6, 10, 7), HexNavigationLogic.ApplyMove(14, 6, true, 10, 13));
        // Extending back onto the anchor itself clears the selection, and a move without extend
        // clears it as well.
        Assert.Equal(new HexCursorMove(10, -1, -1), HexNavigationLogic.ApplyMove(14, 10, true, 10, 13));
        Assert.Equal(new HexCursorMove(3, -1, -1), HexNavigationLogic.ApplyMove(14, 3, false, 10, 13));
    }

    [Fact]
    public void WindowsAreClampedAndReloadNearTheirEdges()
    {
        const long mib = 1024 * 1024;
        // A file smaller than the window is loaded whole. A 10 MiB file is capped at a 4 MiB
        // window.
        Assert.Equal(1000, HexPreviewLogic.GetWindowByteCount(1000));
        Assert.Equal(4 * mib, HexPreviewLogic.GetWindowByteCount(10 * mib));
        // A window around offset 9.5 MiB would run past the end of the file, so its start is
        // pulled back to 10 - 4 = 6 MiB.
        Assert.Equal(6 * mib, HexPreviewLogic.GetWindowStart(10 * mib, 9 * mib + mib / 2));
        Assert.Equal(0, HexPreviewLogic.GetWindowStart(10 * mib, 100));

        Assert.False(HexPreviewLogic.ShouldReloadWindow(10, 0, 1000, 1000));
        // An offset 10 bytes before the end of the window needs a reload when the file goes on
        // past the window. The cases that follow do not reload: an offset in the middle of the
        // window, an offset near a window edge that is also the start of the file, and an offset
        // near the end of a window that already reaches the end of the file.
        Assert.True(HexPreviewLogic.ShouldReloadWindow(4 * mib - 10, 0, (int)(4 * mib), 10 * mib));
        Assert.False(HexPreviewLogic.ShouldReloadWindow(2 * mib, 0, (int)(4 * mib), 10 * mib));
        Assert.False(HexPreviewLogic.ShouldReloadWindow(10, 0, (int)(4 * mib), 10 * mib));
        Assert.False(HexPreviewLogic.ShouldReloadWindow(10 * mib - 10, 6 * mib, (int)(4 * mib), 10 * mib));
        // A viewport that starts at 5 MiB lies outside the 0 to 4 MiB window and forces a reload.
        // The reversed range 200 to 100 does not.
        Assert.True(HexPreviewLogic.DoesViewportRequireWindowReload(5 * mib, 5 * mib + 100, 0, (int)(4 * mib), 10 * mib));
        Assert.False(HexPreviewLogic.DoesViewportRequireWindowReload(200, 100, 0, (int)(4 * mib), 10 * mib));
        Assert.Equal("Hex | 16 bytes/line | virtualized window 4 MiB", HexPreviewLogic.BuildLoadedStatus(16, 10 * mib, (int)(4 * mib)));
    }
}
