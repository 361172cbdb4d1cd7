/*
 * Checks the SQLite preview against a real database file: it is claimed by its header, its tables
 * and views are listed, a SELECT template is run and the rows sorted, a running query is stopped,
 * SQL errors are shown, blob cells open in a hex viewer, and the file is released. Queries run off
 * the UI thread, so the tests wait on status text ending with a row count or an error.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.SQLitePreview;
using Xunit;

namespace ZPreview.Tests.SQLitePreview;

public sealed class SqlitePreviewTests
{
    private readonly TestFiles _files = new();

    /// <summary>
    /// Always reports the inspector state it was built with and ignores writes, so each test fixes
    /// that state.
    /// </summary>
    private sealed class FixedUiState(bool? inspectorVisible = null) : IPreviewUiStateStore
    {
        public bool? GetInspectorVisible(string? previewContextId) => inspectorVisible;

        public void SetInspectorVisible(string? previewContextId, bool isVisible)
        {
        }
    }

    private string CreateDatabase()
    {
        var path = Path.Combine(_files.Directory, "shop.sqlite");
        // Pooling=False lets the file handle close when the connection is disposed, so the file
        // can be deleted later.
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The table name contains a space and double quotes, written by doubling the quotes.
            // The ids are inserted as 2, 10, 9 so that numeric and text sorting give different
            // orders.
            command.CommandText =
                "CREATE TABLE \"odd \"\"name\"\"\" (id INTEGER, label TEXT, data BLOB);" +
                "INSERT INTO \"odd \"\"name\"\"\" VALUES (2, 'b', NULL), (10, 'c', x'0102'), (9, 'a', NULL);" +
                "CREATE VIEW labels AS SELECT label FROM \"odd \"\"name\"\"\";";
            command.ExecuteNonQuery();
        }

        return path;
    }

    [Fact]
    public void ClaimedByHeaderNotByName()
    {
        using var handler = new SqlitePreviewHandler(new FixedUiState());
        Assert.True(handler.CanPreview(CreateDatabase()));
        // The text begins with a different format number than the SQLite 3 header, so the file is
        // rejected despite its .db name.
        Assert.False(handler.CanPreview(_files.Write("fake.db", "SQLite format 2 but text")));
    }

    [Fact]
    public void ListsObjectsRunsTheTemplateAndSortsTheRows()
    {
        var path = CreateDatabase();
        using var handler = new SqlitePreviewHandler(new FixedUiState());

        Ui.Run(() =>
        {
            var control = handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            var status = (IPreviewStatusSource)control;
            Assert.Equal("SQLite | 2 tables and views", status.StatusText);
            var objects = Ui.Find<ListBox>(control);
            // Objects are listed in creation order, and the table name is shown unescaped.
            Assert.Equal(new[] { "odd \"name\"", "labels" }, objects.Items.Cast<string>());

            objects.SelectedIndex = 0;
            // Choosing an object fills the editor with a template that quotes the identifier again
            // by doubling its quotes, and the template runs at once.
            Assert.Equal("SELECT * FROM \"odd \"\"name\"\"\" LIMIT 100 OFFSET 0;", Ui.Find<TextBox>(control).Text);
            Ui.WaitFor(() => status.StatusText.EndsWith("3 rows returned"), "the template's rows");
            var grid = Ui.Find<ListView>(control);
            Assert.Equal(new[] { "id", "label", "data" }, grid.Columns.Cast<ColumnHeader>().Select(column => column.Text));
            // Rows are in insertion order, so row 1 holds the two-byte blob, which is shown as a
            // summary.
            Assert.Equal("(blob, 2 bytes)", grid.Items[1].SubItems[2].Text);

            ClickColumn(grid, 1);
            Assert.Equal(new[] { "a", "b", "c" }, grid.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
            ClickColumn(grid, 0);
            // The id values are sorted as text, so "10" comes before "2". A second click on the
            // same column reverses the order.
            Assert.Equal(new[] { "10", "2", "9" }, grid.Items.Cast<ListViewItem>().Select(item => item.Text));
            ClickColumn(grid, 0);
            Assert.Equal(new[] { "9", "2", "10" }, grid.Items.Cast<ListViewItem>().Select(item => item.Text));
        });
    }

    private static void ClickColumn(ListView grid, int column) => Ui.Raise(grid, "OnColumnClick", new ColumnClickEventArgs(column));

    [Fact]
    public void ToggleStopsALongQueryAndBadSqlShowsItsError()
    {
        var path = CreateDatabase();
        using var handler = new SqlitePreviewHandler(new FixedUiState());

        Ui.Run(() =>
        {
            var control = (SqlitePreviewControl)handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            var editor = Ui.Find<TextBox>(control);

            // A recursive CTE with no stop condition never finishes, so the query can only end
            // when it is stopped.
            editor.Text = "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c) SELECT count(*) FROM c;";
            Assert.True(control.TryExecuteCommand("builtin.sqlite.toggleRun"));
            Assert.True(control.IsQueryRunning);
            // After 200 ms the query is still running, which shows that the second toggle stops it
            // rather than the query finishing on its own.
            Thread.Sleep(200);
            Assert.True(control.IsQueryRunning);
            control.TryExecuteCommand("builtin.sqlite.toggleRun");
            Assert.False(control.IsQueryRunning);
            Assert.Equal("SQLite | Query stopped", control.StatusText);

            editor.Text = "SELEC nonsense";
            control.TryExecuteCommand("builtin.sqlite.toggleRun");
            Ui.WaitFor(() => control.StatusText.StartsWith("SQLite | Error:"), "the SQL error");
            Assert.Contains("syntax error", control.StatusText);
        });
    }

    [Fact]
    public void BlobCellsOpenInHexWithTheRememberedInspector()
    {
        Ui.Run(() =>
        {
            using var font = new Font(FontFamily.GenericMonospace, 9f);
            using var viewer = new SqliteCellViewerForm(new byte[] { 1, 2 }, font, new FixedUiState(inspectorVisible: true));
            // The remembered visible state opens the inspector, so the menu offers to hide it.
            Assert.False(Ui.Find<SplitContainer>(viewer).Panel2Collapsed);
            var hex = Ui.Find<Pelvazo.ZPreview.PreviewHandlers.HexPreviewControl>(viewer);
            Assert.Equal("Hide Inspector", hex.ContextMenuStrip!.Items[0].Text);
        });
    }

    [Fact]
    public void ReleasingFreesTheFile()
    {
        var path = CreateDatabase();
        using var handler = new SqlitePreviewHandler(new FixedUiState());

        Ui.Run(() =>
        {
            var control = (SqlitePreviewControl)handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            // Selecting the view runs its template before the release, so the file is open when it
            // is deleted.
            Ui.Find<ListBox>(control).SelectedIndex = 1;
            control.ReleaseFileResources();
            File.Delete(path);
            Assert.False(File.Exists(path));
        });
    }
}
