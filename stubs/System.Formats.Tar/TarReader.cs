// Stand-in for System.Formats.Tar, which net48 lacks: only the members that
// TarArchivePreviewSource calls, reading through SharpZipLib's tar reader.
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

/// <summary>
/// The tar type flag of an entry; other flags keep their byte value.
/// </summary>
internal enum TarEntryType : byte
{
    V7RegularFile = 0,
    RegularFile = (byte)'0',
    HardLink = (byte)'1',
    SymbolicLink = (byte)'2',
    Directory = (byte)'5'
}

internal sealed class TarEntry
{
    internal TarEntry(string name, TarEntryType entryType, long length, DateTimeOffset modificationTime, Stream? dataStream)
    {
        Name = name;
        EntryType = entryType;
        Length = length;
        ModificationTime = modificationTime;
        DataStream = dataStream;
    }

    public string Name { get; }

    public TarEntryType EntryType { get; }

    public long Length { get; }

    public DateTimeOffset ModificationTime { get; }

    /// <summary>
    /// The entry's data, read when the entry is reached; null for entries without data, such as
    /// directories and links.
    /// </summary>
    public Stream? DataStream { get; }
}

internal sealed class TarReader : IDisposable
{
    private readonly TarInputStream _input;

    public TarReader(Stream archiveStream, bool leaveOpen = false)
    {
        _input = new TarInputStream(archiveStream, Encoding.UTF8) { IsStreamOwner = !leaveOpen };
    }

    public TarEntry? GetNextEntry()
    {
        var entry = _input.GetNextEntry();
        if (entry is null)
            return null;

        var entryType = entry.IsDirectory ? TarEntryType.Directory : (TarEntryType)entry.TarHeader.TypeFlag;
        MemoryStream? data = null;
        if (entryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
        {
            data = new MemoryStream();
            _input.CopyEntryContents(data);
            data.Position = 0;
        }

        var modified = new DateTimeOffset(DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc));
        return new TarEntry(entry.Name, entryType, entry.Size, modified, data);
    }

    public void Dispose()
    {
        _input.Dispose();
    }
}
