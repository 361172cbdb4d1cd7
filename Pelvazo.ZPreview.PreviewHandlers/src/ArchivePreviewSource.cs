/*
 * Base for archive preview sources: it keeps the archive path, leaves format name, entry listing
 * and extraction to subclasses, and by default extracts an entry to a uniquely named temporary
 * file.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal abstract class ArchivePreviewSource : IArchivePreviewSource, IDisposable
{
    protected ArchivePreviewSource(string filePath)
    {
        FilePath = filePath;
    }

    protected string FilePath { get; }

    public abstract string FormatDisplayName { get; }

    public abstract IReadOnlyList<ArchiveEntryInfo> GetEntries();

    public abstract void ExtractEntryToFile(ArchiveEntryInfo entry, string destinationPath);

    public virtual string ExtractEntryToTemporaryFile(ArchiveEntryInfo entry)
    {
        // The name joins a hyphen-free GUID with the entry's extension, so "docs/a.txt" yields a
        // name ending in ".txt".
        var tempPath = Path.Combine(Path.GetTempPath(), $"pelvazo-zpreview-{Guid.NewGuid():N}{Path.GetExtension(entry.FullName)}");
        ExtractEntryToFile(entry, tempPath);
        // Nothing here deletes the file.
        return tempPath;
    }

    /// <summary>
    /// Does nothing by default.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
