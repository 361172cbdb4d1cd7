/*
 * Adds SQLite support to the preview host. A file qualifies when it exists and its first 16 bytes
 * equal the SQLite header text. A qualifying file gets a SqlitePreviewControl built from the
 * configured settings and the UI state store. The settings page is built on the same
 * ConfigurationValues. One run/stop command, bound to F5 and F9, is declared under this handler's
 * Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.SQLitePreview;

public sealed class SqlitePreviewHandler : ConfigurablePreviewHandler<SqlitePreviewSettings>, IPreviewCommandDefinitionProvider
{
    private readonly IPreviewUiStateStore _uiStateStore;

    public SqlitePreviewHandler(IPreviewUiStateStore uiStateStore)
    {
        _uiStateStore = uiStateStore;
    }

    public override string Id => "builtin.sqlite";

    public override string DisplayName => "SQLite";

    public override int DefaultPriority => 220;

    public override bool CanPreview(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        return LooksLikeSqliteFile(filePath);
    }

    public override Control CreatePreviewControl(string filePath)
    {
        return new SqlitePreviewControl(filePath, ConfigurationValues, _uiStateStore);
    }

    public override Control CreateConfigControl()
    {
        return new SqlitePreviewSettingsControl(ConfigurationValues);
    }

    public IReadOnlyList<PreviewCommandDefinition> GetCommandDefinitions()
    {
        return
        [
            new PreviewCommandDefinition(
                "builtin.sqlite.toggleRun",
                "SQLite: Run/Stop Query",
                "Run or stop the current SQLite query.",
                Id,
                [Keys.F5, Keys.F9])
        ];
    }

    private static bool LooksLikeSqliteFile(string filePath)
    {
        try
        {
            byte[] header = new byte[16];
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            int bytesRead = stream.Read(header, 0, header.Length);
            // If the read returns fewer than 16 bytes, as with a shorter file, the file counts as
            // not SQLite.
            if (bytesRead < header.Length)
            {
                return false;
            }

            // The header text includes its terminating NUL, so it is exactly 16 bytes and matches
            // the buffer length.
            byte[] expectedHeader = "SQLite format 3\0"u8.ToArray();
            return header.AsSpan().SequenceEqual(expectedHeader);
        }
        catch (IOException)
        {
            // Unreadable or locked files count as non-SQLite instead of failing the check, while
            // other exceptions still propagate.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
