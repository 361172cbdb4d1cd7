/*
 * Presents a GZip file as an archive with exactly one entry. The entry is built once in the
 * constructor, and its uncompressed length comes from decompressing the whole stream, so
 * construction costs a full pass over the data. The entry takes its name from the outer file name,
 * its compressed length from the file size and its time from the file's write time. Extraction
 * decompresses the file again into the destination and stamps that time on it.
 */
using System.IO;
using System.IO.Compression;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal sealed class GZipArchivePreviewSource : ArchivePreviewSource
{
    /// <summary>
    /// Built in the constructor, so every GetEntries call returns this same object without reading
    /// the file again.
    /// </summary>
    private readonly ArchiveEntryInfo _entry;

    public GZipArchivePreviewSource(string filePath) : base(filePath)
    {
        _entry = CreateEntryInfo(filePath);
    }

    public override string FormatDisplayName => "Archive (GZip)";

    public override IReadOnlyList<ArchiveEntryInfo> GetEntries()
    {
        return [_entry];
    }

    public override void ExtractEntryToFile(ArchiveEntryInfo entry, string destinationPath)
    {
        using var source = new FileStream(
            FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        using var destination = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        gzip.CopyTo(destination);
        // Closed before the timestamp is set, so a final flush cannot change the write time.
        destination.Close();
        // The entry holds a UTC time, converted here to the local time that SetLastWriteTime
        // expects.
        File.SetLastWriteTime(destinationPath, entry.LastWriteTime.LocalDateTime);
    }

    private static ArchiveEntryInfo CreateEntryInfo(string filePath)
    {
        var info = new FileInfo(filePath);
        return new ArchiveEntryInfo
        {
            FullName = GetInnerFileName(filePath),
            CompressedLength = info.Length,
            Length = GetDecompressedLength(filePath),
            LastWriteTime = info.LastWriteTimeUtc,
            IsDirectory = false
        };
    }

    /// <summary>
    /// Counts the bytes by reading the decompressed stream to the end in 8 KB blocks; a corrupt
    /// stream throws from here and so from the constructor.
    /// </summary>
    private static long GetDecompressedLength(string filePath)
    {
        using var source = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        var buffer = new byte[8192];
        long total = 0;
        int read;
        while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
        }

        return total;
    }

    /// <summary>
    /// Examples: "logs.tar.gz" gives "logs.tar", "data.tgz" gives "data.tar", "x.gzip" gives "x"
    /// and "a.gz" gives "a".
    /// </summary>
    private static string GetInnerFileName(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
            return fileName[..^3];
        if (fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
            return Path.ChangeExtension(fileName, ".tar");
        if (fileName.EndsWith(".gzip", StringComparison.OrdinalIgnoreCase))
            return fileName[..^5];
        if (fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            return fileName[..^3];

        // A file found by its signature but without a known suffix, such as "file", becomes
        // "file.bin".
        return fileName + ".bin";
    }
}
