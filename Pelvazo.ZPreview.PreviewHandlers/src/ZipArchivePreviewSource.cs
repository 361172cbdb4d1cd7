/*
 * Lists and extracts ZIP entries through ZipFile, opening the archive again for each call so that
 * no handle is kept between calls. Entry names pass through unchanged, and a name ending in '/'
 * counts as a directory. Extraction looks the entry up by that same full name.
 */
using System.IO;
using System.IO.Compression;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal sealed class ZipArchivePreviewSource(string filePath) : ArchivePreviewSource(filePath)
{
    public override string FormatDisplayName => "Archive (ZIP)";

    public override IReadOnlyList<ArchiveEntryInfo> GetEntries()
    {
        var entries = new List<ArchiveEntryInfo>();

        using var archive = ZipFile.OpenRead(FilePath);
        foreach (var entry in archive.Entries)
        {
            entries.Add(new ArchiveEntryInfo
            {
                FullName = entry.FullName,
                CompressedLength = entry.CompressedLength,
                Length = entry.Length,
                LastWriteTime = entry.LastWriteTime,
                IsDirectory = entry.FullName.EndsWith('/')
            });
        }

        return entries;
    }

    public override void ExtractEntryToFile(ArchiveEntryInfo entry, string destinationPath)
    {
        using var archive = ZipFile.OpenRead(FilePath);
        // GetEntry returns null for an unknown name, which is reported as an InvalidDataException
        // like the other sources do.
        var archiveEntry = archive.GetEntry(entry.FullName) ?? throw new InvalidDataException($"Archive entry '{entry.FullName}' was not found.");
        using var source = archiveEntry.Open();
        using var destination = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        source.CopyTo(destination);
        // Closed before the timestamp is set, so a final flush cannot change the write time.
        destination.Close();
        File.SetLastWriteTime(destinationPath, entry.LastWriteTime.LocalDateTime);
    }
}
