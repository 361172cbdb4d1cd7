/*
 * Holds the on/off flags that decide which interpretation rows the hex inspector panel adds, one
 * per type and byte order, all enabled by default. The panel reads them at each rebuild, so a
 * change shows after the next selection update.
 */
namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Настройки отображения строк в панели интерпретации (Data Inspector).
/// </summary>
public sealed class HexInspectorSettings
{
    public bool ShowUInt8 { get; set; } = true;
    public bool ShowSInt8 { get; set; } = true;
    public bool ShowUInt16LE { get; set; } = true;
    public bool ShowUInt16BE { get; set; } = true;
    public bool ShowSInt16LE { get; set; } = true;
    public bool ShowSInt16BE { get; set; } = true;
    public bool ShowUInt32LE { get; set; } = true;
    public bool ShowUInt32BE { get; set; } = true;
    public bool ShowSInt32LE { get; set; } = true;
    public bool ShowSInt32BE { get; set; } = true;
    public bool ShowUInt64LE { get; set; } = true;
    public bool ShowUInt64BE { get; set; } = true;
    public bool ShowSInt64LE { get; set; } = true;
    public bool ShowSInt64BE { get; set; } = true;

    /// <summary>
    /// A row still appears only if the variable-length decode succeeds.
    /// </summary>
    public bool Show7BitInt32 { get; set; } = true;
    public bool Show7BitInt64 { get; set; } = true;

    public bool ShowGuid { get; set; } = true;

    public bool ShowFloat { get; set; } = true;
    public bool ShowDouble { get; set; } = true;
    public bool ShowDecimal { get; set; } = true;

    /// <summary>
    /// SYSTEMTIME needs 16 bytes, FILETIME and DateTime need 8, DateTimeOffset needs 10, and each
    /// has its own range checks.
    /// </summary>
    public bool ShowSystemTime { get; set; } = true;
    public bool ShowFileTime { get; set; } = true;
    public bool ShowDateTime { get; set; } = true;
    public bool ShowDateTimeOffset { get; set; } = true;

    /// <summary>
    /// Every text row decodes at most the first 32 bytes of the selection.
    /// </summary>
    public bool ShowCharAnsi { get; set; } = true;
    public bool ShowCharOem { get; set; } = true;
    public bool ShowCharUtf8 { get; set; } = true;
    public bool ShowCharUtf16LE { get; set; } = true;
    public bool ShowCharUtf16BE { get; set; } = true;
    public bool ShowCharUtf32 { get; set; } = true;
}
