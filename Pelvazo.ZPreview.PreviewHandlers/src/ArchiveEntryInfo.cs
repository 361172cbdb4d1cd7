/*
 * Holds one archive entry in a single shape that the ZIP, TAR and GZip sources all fill in and
 * later extract from.
 */
using System.IO;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal sealed class ArchiveEntryInfo
{
    public string FullName { get; init; } = string.Empty;
    /// <summary>
    /// Null when the format keeps no separate compressed size, as the TAR source sets it.
    /// </summary>
    public long? CompressedLength { get; init; }
    public long Length { get; init; }
    public DateTimeOffset LastWriteTime { get; init; }
    public bool IsDirectory { get; init; }
    public string Extension => Path.GetExtension(FullName);
}
