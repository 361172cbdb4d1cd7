/*
 * Holds the user-editable fonts for the query editor and the result grid, plus the default query
 * text. Style names are stored as text and parsed by CreateFont, which falls back to Regular.
 */
namespace Pelvazo.ZPreview.SQLitePreview;

public sealed class SqlitePreviewSettings
{
    public string EditorFontFamily { get; set; } = "Consolas";

    public float EditorFontSizeInPoints { get; set; } = 10f;

    public string EditorFontStyle { get; set; } = "Regular";

    public string GridFontFamily { get; set; } = "Consolas";

    public float GridFontSizeInPoints { get; set; } = 10f;

    public string GridFontStyle { get; set; } = "Regular";

    public string DefaultQueryTemplate { get; set; } = "SELECT * FROM {{object_name}} LIMIT 100 OFFSET 0;";
}
