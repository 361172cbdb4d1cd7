/*
 * Browses a SQLite file: the constructor builds the UI and lists the tables and views on the UI
 * thread, selecting one fills the editor from the settings template and runs it, and Run/Stop or
 * the toggleRun command start or interrupt a query. Each query gets its own connection and
 * CancellationTokenSource; ReadRows runs on the thread pool and disposes its connection in a
 * finally block, while ShowResultAsync resumes on the UI thread to show the rows or an error
 * unless that query was stopped. StopQuery cancels the token, interrupts SQLite under
 * _connectionLock and clears the current-query fields, so a new query can start at once. Column
 * clicks sort the results and a double click opens a cell viewer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.SQLitePreview;

/// <summary>
/// SQLite browser: the database's tables and views on the left, a query editor with Run/Stop, and
/// the result rows below it. The file is opened read-only, and queries run off the UI thread.
/// </summary>
internal sealed class SqlitePreviewControl : UserControl, IPreviewStatusSource, IPreviewCommandHandler, IFileResourcePreview
{
    /// <summary>
    /// Text in DefaultQueryTemplate that OnObjectSelected replaces with the selected object's
    /// quoted name.
    /// </summary>
    private const string OBJECT_NAME_PLACEHOLDER = "{{object_name}}";

    private readonly string _connectionString;
    private readonly SqlitePreviewSettings _settings;
    private readonly IPreviewUiStateStore _uiStateStore;
    private readonly ListBox _objectListBox;
    private readonly TextBox _queryTextBox;
    private readonly Button _runButton;
    private readonly ListView _resultListView;
    /// <summary>
    /// One font shared by the object list, the result list and the cell viewer; the editor gets its
    /// own font.
    /// </summary>
    private readonly Font _gridFont;
    private string _statusText = string.Empty;
    /// <summary>
    /// Kept from LoadObjects so each later query status can repeat the count.
    /// </summary>
    private int _objectCount;
    /// <summary>
    /// Non-null exactly while a query is current; IsQueryRunning and the Run/Stop button text
    /// follow it.
    /// </summary>
    private CancellationTokenSource? _queryCts;
    private SqliteConnection? _queryConnection;
    /// <summary>
    /// Kept after the query is stopped, so ReleaseFileResources can still wait for its worker to
    /// close the file.
    /// </summary>
    private Task<QueryResult>? _queryTask;
    // Held while a query's connection is interrupted or closed, so an interrupt never meets a
    // connection that its worker thread is closing.
    private readonly object _connectionLock = new();
    /// <summary>
    /// -1 means the results are unsorted; set again by each column click and reset by ShowRows.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortAscending;

    public SqlitePreviewControl(string filePath, SqlitePreviewSettings settings, IPreviewUiStateStore uiStateStore)
    {
        _settings = settings;
        _uiStateStore = uiStateStore;
        // Pooling is off, so closing a connection releases the file at once.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();
        // A font that cannot be built from the settings falls back to Consolas in CreateFont.
        _gridFont = CreateFont(settings.GridFontFamily, settings.GridFontSizeInPoints, settings.GridFontStyle);

        _objectListBox = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            Font = _gridFont
        };
        _objectListBox.SelectedIndexChanged += (_, _) => OnObjectSelected();

        _queryTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            AcceptsReturn = true,
            AcceptsTab = true,
            Font = CreateFont(settings.EditorFontFamily, settings.EditorFontSizeInPoints, settings.EditorFontStyle)
        };
        _runButton = new Button
        {
            Text = "Run",
            Dock = DockStyle.Right,
            Width = 80
        };
        _runButton.Click += (_, _) => ToggleRun();
        var editorPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        editorPanel.Controls.Add(_queryTextBox);
        editorPanel.Controls.Add(_runButton);

        _resultListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            Font = _gridFont
        };
        _resultListView.ColumnClick += (_, e) => SortByColumn(e.Column);
        _resultListView.MouseDoubleClick += (_, e) => ShowCell(e.Location);

        // Each size is set first, so the distance fits before the container is docked.
        var querySplit = new SplitContainer
        {
            Size = new Size(800, 600),
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 120
        };
        querySplit.Panel1.Controls.Add(editorPanel);
        querySplit.Panel2.Controls.Add(_resultListView);

        var mainSplit = new SplitContainer
        {
            Size = new Size(1000, 600),
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 220
        };
        mainSplit.Panel1.Controls.Add(_objectListBox);
        mainSplit.Panel2.Controls.Add(querySplit);
        Controls.Add(mainSplit);

        // The object list loads synchronously here, before the control is shown.
        LoadObjects();
    }

    public string StatusText => _statusText;

    public event EventHandler? StatusTextChanged;

    public bool IsQueryRunning => _queryCts is not null;

    public bool TryExecuteCommand(string commandId)
    {
        // Only this one command id is handled; any other returns false so the host can route it
        // elsewhere.
        if (commandId != "builtin.sqlite.toggleRun")
        {
            return false;
        }

        ToggleRun();
        return true;
    }

    /// <summary>
    /// Stops a running query and closes every connection, so the file is free to change.
    /// </summary>
    public void ReleaseFileResources()
    {
        // StopQuery returns without waiting; the wait below is at most 5 seconds, after which this
        // returns even if the worker still holds the connection. A faulted or cancelled task
        // throws AggregateException from Wait, which is ignored here.
        StopQuery();
        // The stopped query closes its connection on its own thread; waiting for it means the
        // file is closed when this returns.
        try
        {
            _queryTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseFileResources();
        }

        base.Dispose(disposing);
    }

    private void LoadObjects()
    {
        try
        {
            // A short-lived connection of its own, closed when this method ends, so no query
            // connection is involved.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // Ordering by type puts all tables before all views, because "table" sorts before
            // "view".
            command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ($table, $view) AND name NOT LIKE $internal ORDER BY type, name";
            command.Parameters.AddWithValue("$table", "table");
            command.Parameters.AddWithValue("$view", "view");
            command.Parameters.AddWithValue("$internal", "sqlite[_]%");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                _objectListBox.Items.Add(reader.GetString(0));
            }

            // The count is taken from the list, so it matches the rows shown.
            _objectCount = _objectListBox.Items.Count;
            SetStatus($"SQLite | {_objectCount:N0} tables and views");
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught; the list then stays empty or partly filled and the
            // status shows the message.
            SetStatus("SQLite | Error: " + ex.Message);
        }
    }

    private void OnObjectSelected()
    {
        // A cleared selection gives no string and changes nothing.
        if (_objectListBox.SelectedItem is not string objectName)
        {
            return;
        }

        // The template is the user's SQL; only the object name is put into it, quoted as an
        // identifier.
        _queryTextBox.Text = _settings.DefaultQueryTemplate.Replace(OBJECT_NAME_PLACEHOLDER, QuoteIdentifier(objectName));
        // Any running query is stopped first, so its result is dropped and only the new template's
        // rows are shown.
        StopQuery();
        StartQuery();
    }

    private void ToggleRun()
    {
        if (IsQueryRunning)
        {
            StopQuery();
            SetStatus("SQLite | Query stopped");
            return;
        }

        StartQuery();
    }

    private void StartQuery()
    {
        var sql = _queryTextBox.Text;
        // An empty or blank editor starts nothing and leaves the state as it was.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return;
        }

        // Locals are captured by the worker and by ShowResultAsync, so both keep referring to this
        // query after the fields move on to a newer one.
        var cts = new CancellationTokenSource();
        var connection = new SqliteConnection(_connectionString);
        _queryCts = cts;
        _queryConnection = connection;
        _runButton.Text = "Stop";
        SetStatus("SQLite | Running...");
        _queryTask = Task.Run(() => ReadRows(connection, sql, cts.Token));
        // The task is not awaited; ShowResultAsync handles the outcome on its own.
        _ = ShowResultAsync(_queryTask, cts);
    }

    /// <summary>
    /// Interrupts the statement that SQLite is stepping; the query's worker then closes its
    /// connection.
    /// </summary>
    private void StopQuery()
    {
        // Nothing is running, so there is no token to cancel and no status change.
        if (_queryCts is null)
        {
            return;
        }

        // Cancelling first makes ShowResultAsync leave the UI alone, and ReadRows stops at its
        // next row check.
        _queryCts.Cancel();
        lock (_connectionLock)
        {
            if (_queryConnection is { State: System.Data.ConnectionState.Open } connection)
            {
                // sqlite3_interrupt aborts a statement that is still being stepped, which surfaces
                // in the worker as a SqliteException; a connection not yet opened is skipped.
                SQLitePCL.raw.sqlite3_interrupt(connection.Handle);
            }
        }

        // The fields are cleared at once without waiting for the worker, so the UI can start
        // another query right away.
        _queryCts = null;
        _queryConnection = null;
        _runButton.Text = "Run";
    }

    private async Task ShowResultAsync(Task<QueryResult> query, CancellationTokenSource cts)
    {
        QueryResult? result = null;
        string? error = null;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the code below may touch controls.
            result = await query.ConfigureAwait(true);
        }
        catch (SqliteException ex)
        {
            error = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }

        // A stopped or replaced query leaves the grid and the status to whoever stopped it.
        if (cts.IsCancellationRequested || IsDisposed)
        {
            return;
        }

        // The query finished on its own, so it is no longer current and the button goes back to
        // Run.
        _queryCts = null;
        _queryConnection = null;
        _runButton.Text = "Run";
        if (error is not null)
        {
            SetStatus("SQLite | Error: " + error);
            return;
        }

        // result is set here: a caught OperationCanceledException only comes from a cancelled
        // token, which returned above.
        ShowRows(result!);
        // For 12 objects and 3,500 rows: "SQLite | 12 tables and views | 3,500 rows returned".
        SetStatus($"SQLite | {_objectCount:N0} tables and views | {result!.Rows.Count:N0} rows returned");
    }

    /// <summary>
    /// Runs on the thread pool. All rows are held in memory before anything is shown; cancellation
    /// is checked before each row is stored. Disposal under _connectionLock means StopQuery's state
    /// check and interrupt never overlap with closing this connection.
    /// </summary>
    private QueryResult ReadRows(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var columns = new List<string>();
            for (var index = 0; index < reader.FieldCount; index++)
            {
                columns.Add(reader.GetName(index));
            }

            var rows = new List<object?[]>();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var values = new object?[reader.FieldCount];
                // GetValues fills SQL NULL as DBNull, which FormatCell shows as "(null)".
                reader.GetValues(values!);
                rows.Add(values);
            }

            return new QueryResult(columns, rows);
        }
        finally
        {
            lock (_connectionLock)
            {
                connection.Dispose();
            }
        }
    }

    private void ShowRows(QueryResult result)
    {
        _resultListView.BeginUpdate();
        try
        {
            // The sorter is removed before new rows go in, so they keep the query's order and are
            // not sorted by an old column.
            _resultListView.ListViewItemSorter = null;
            _sortColumn = -1;
            _resultListView.Items.Clear();
            _resultListView.Columns.Clear();
            foreach (var column in result.Columns)
            {
                _resultListView.Columns.Add(column, 120);
            }

            foreach (var values in result.Rows)
            {
                // Raw values go into Tag for the cell viewer; a row with no columns gets "(null)"
                // as its text.
                var item = new ListViewItem(FormatCell(values.Length > 0 ? values[0] : null)) { Tag = values };
                for (var index = 1; index < values.Length; index++)
                {
                    item.SubItems.Add(FormatCell(values[index]));
                }

                _resultListView.Items.Add(item);
            }
        }
        finally
        {
            _resultListView.EndUpdate();
        }
    }

    /// <summary>
    /// A second click on the same column reverses the order.
    /// </summary>
    private void SortByColumn(int column)
    {
        // First click on column 2: it differs from -1, so ascending; a second click on 2 gives
        // !true, so descending; then a click on column 3 is ascending again.
        _sortAscending = column != _sortColumn || !_sortAscending;
        _sortColumn = column;
        _resultListView.ListViewItemSorter = new ListViewColumnComparer(column, _sortAscending);
    }

    private void ShowCell(Point location)
    {
        var hit = _resultListView.HitTest(location);
        if (hit.Item?.Tag is not object?[] values || hit.SubItem is null)
        {
            return;
        }

        // The first subitem is the item's own text, so the subitem index equals the column index
        // in values.
        var column = hit.Item.SubItems.IndexOf(hit.SubItem);
        if (column < 0 || column >= values.Length)
        {
            return;
        }

        // The viewer is modal and disposed when it closes.
        using var viewer = new SqliteCellViewerForm(values[column], _gridFont, _uiStateStore);
        viewer.ShowDialog(FindForm());
    }

    private void SetStatus(string text)
    {
        _statusText = text;
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A 2048-byte blob shows as "(blob, 2,048 bytes)" in an English culture; other values use the
    /// current culture.
    /// </summary>
    private static string FormatCell(object? value) => value switch
    {
        null or DBNull => "(null)",
        byte[] bytes => $"(blob, {bytes.Length:N0} bytes)",
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
    };

    /// <summary>
    /// Doubles embedded quotes, so my"tab becomes "my""tab".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// A family that cannot be built falls back to Consolas at the same size.
    /// </summary>
    private static Font CreateFont(string family, float size, string styleName)
    {
        // Only ArgumentException falls back; the fallback font also drops the chosen style.
        try
        {
            return SqlitePreviewSettingsControl.CreateFont(family, size, styleName);
        }
        catch (ArgumentException)
        {
            return new Font("Consolas", size, FontStyle.Regular);
        }
    }

    /// <summary>
    /// Column names and all row values, built on the worker thread and passed to the UI thread.
    /// </summary>
    private sealed record QueryResult(IReadOnlyList<string> Columns, IReadOnlyList<object?[]> Rows);
}
