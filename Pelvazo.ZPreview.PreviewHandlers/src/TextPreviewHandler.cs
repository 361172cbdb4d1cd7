/*
 * Decides whether a file can be previewed as text and creates the text preview and settings
 * controls from the handler's configuration values. Listed extensions are accepted at once. Any
 * other file is sniffed by reading up to its first 4096 bytes, and it is rejected if they hold a
 * null byte or too many control characters. TextPreviewSettings holds the configurable defaults,
 * and GetCommandDefinitions lists the commands and default keys offered for text previews.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class TextPreviewHandler : ConfigurablePreviewHandler<TextPreviewSettings>, IPreviewCommandDefinitionProvider
{
    /// <summary>
    /// Case-insensitive; it includes names such as ".gitignore", for which Path.GetExtension
    /// returns the whole file name.
    /// </summary>
    private static readonly HashSet<string> _textExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".csv", ".json", ".xml", ".md", ".ini", ".cfg", ".conf", ".bat", ".cmd",
        ".ps1", ".sh", ".cs", ".vb", ".fs", ".py", ".js", ".ts", ".tsx", ".jsx", ".html", ".htm",
        ".css", ".scss", ".sql", ".yml", ".yaml", ".toml", ".editorconfig", ".gitignore", ".fossil-settings",
        ".csproj", ".props", ".targets", ".sln", ".mdown"
    };

    public override string Id => "builtin.text";
    public override string DisplayName => "Text";
    public override int DefaultPriority => 200;

    public override bool CanPreview(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        if (_textExtensions.Contains(Path.GetExtension(filePath)))
        {
            return true;
        }

        Span<byte> sample = stackalloc byte[4096];
        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A single Read may return fewer than 4096 bytes, and only bytesRead bytes are examined.
        int bytesRead = stream.Read(sample);
        if (bytesRead == 0)
        {
            // An empty file is treated as text.
            return true;
        }

        int nullCount = 0;
        int controlCount = 0;
        for (int index = 0; index < bytesRead; index++)
        {
            byte value = sample[index];
            // Any null byte marks the file as binary, which also rejects UTF-16 text whose
            // extension is not listed.
            if (value == 0)
            {
                nullCount++;
                continue;
            }

            // CR, LF, tab and form feed are allowed; bytes from 0x20 up, including UTF-8 multibyte
            // sequences, never count.
            if (value < 0x20 && value != '\r' && value != '\n' && value != '\t' && value != '\f')
            {
                controlCount++;
            }
        }

        // Tolerance is 5% of the sample with a floor of 8: a full 4096-byte sample allows 204
        // control bytes, while a 100-byte file allows 8.
        return nullCount == 0 && controlCount <= Math.Max(8, bytesRead / 20);
    }

    public override Control CreatePreviewControl(string filePath) => new TextPreviewControl(filePath, ConfigurationValues);

    public override Control CreateConfigControl() => new TextPreviewSettingsControl(ConfigurationValues);

    public IReadOnlyList<PreviewCommandDefinition> GetCommandDefinitions() =>
    [
        new("builtin.text.focusSearch", "Text: Focus Search", "Focus the text search box.", Id, [Keys.Control | Keys.F]),
        new("builtin.text.findNext", "Text: Find Next", "Find the next text match.", Id, [Keys.F3]),
        new("builtin.text.scrollLineLeft", "Text: Scroll Line Left", "Scroll one step left.", Id, [Keys.Left]),
        new("builtin.text.scrollLineRight", "Text: Scroll Line Right", "Scroll one step right.", Id, [Keys.Right]),
        new("builtin.text.scrollLineUp", "Text: Scroll Line Up", "Scroll one line up.", Id, [Keys.Up]),
        new("builtin.text.scrollLineDown", "Text: Scroll Line Down", "Scroll one line down.", Id, [Keys.Down]),
        new("builtin.text.scrollPageUp", "Text: Scroll Page Up", "Scroll one page up.", Id, [Keys.PageUp]),
        new("builtin.text.scrollPageDown", "Text: Scroll Page Down", "Scroll one page down.", Id, [Keys.PageDown]),
        new("builtin.text.scrollTop", "Text: Scroll To Top", "Scroll to the start.", Id, [Keys.Home]),
        new("builtin.text.scrollBottom", "Text: Scroll To Bottom", "Scroll to the end.", Id, [Keys.End])
    ];
}

/// <summary>
/// Property initializers supply the defaults; the encoding and font style are held as name strings
/// rather than as Encoding or FontStyle objects.
/// </summary>
public sealed class TextPreviewSettings
{
    public string DefaultEncoding { get; set; } = "utf-8";
    public string FontFamily { get; set; } = "Consolas";
    public float FontSizeInPoints { get; set; } = 10f;
    public string FontStyle { get; set; } = "Regular";
    public bool WordWrap { get; set; }
}
