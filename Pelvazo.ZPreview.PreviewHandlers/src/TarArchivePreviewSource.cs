/*
 * Lists and extracts the entries of an uncompressed TAR file with System.Formats.Tar. It reads the
 * file from the start on every call and holds no handle between calls. Entry names are normalized
 * to forward slashes, with a trailing slash on directories. Extraction finds an entry by comparing
 * that normalized name with the listed FullName, so both methods must normalize in the same way.
 * CompressedLength stays null because TAR keeps no compressed size.
 */
using System.Formats.Tar;
using System.IO;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal sealed class TarArchivePreviewSource(string filePath) : ArchivePreviewSource(filePath)
{
    public override string FormatDisplayName => "Archive (TAR)";

    public override IReadOnlyList<ArchiveEntryInfo> GetEntries()
    {
        var entries = new List<ArchiveEntryInfo>();

        using var stream = new FileStream(
            FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new TarReader(stream, leaveOpen: false);
        while (reader.GetNextEntry() is { } entry)
        {
            // Entries with blank names are left out of the listing.
            if (string.IsNullOrWhiteSpace(entry.Name))
                continue;

            var isDirectory = entry.EntryType == TarEntryType.Directory;
            entries.Add(new ArchiveEntryInfo
            {
                FullName = NormalizeEntryName(entry.Name, isDirectory),
                CompressedLength = null,
                Length = entry.DataStream?.Length ?? entry.Length,
                LastWriteTime = entry.ModificationTime,
                IsDirectory = isDirectory
            });
        }

        return entries;
    }

    public override void ExtractEntryToFile(ArchiveEntryInfo entry, string destinationPath)
    {
        using var stream = new FileStream(
            FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new TarReader(stream, leaveOpen: false);
        while (reader.GetNextEntry() is { } tarEntry)
        {
            var isDirectory = tarEntry.EntryType == TarEntryType.Directory;
            var normalizedName = NormalizeEntryName(tarEntry.Name, isDirectory);
            // The comparison is ordinal and case-sensitive, and the first match wins, so with
            // duplicate names the earlier entry is extracted.
            if (!string.Equals(normalizedName, entry.FullName, StringComparison.Ordinal))
                continue;

            // Directories, and entries that have no data stream, cannot be written out as files.
            if (entry.IsDirectory || tarEntry.DataStream == null)
            {
                throw new InvalidDataException($"Archive entry '{entry.FullName}' cannot be extracted as a file.");
            }

            using var destination = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            tarEntry.DataStream.CopyTo(destination);
            // Closed before the timestamp is set, so a final flush cannot change the write time.
            destination.Close();
            File.SetLastWriteTime(destinationPath, entry.LastWriteTime.LocalDateTime);
            return;
        }

        // Reached after the whole archive has been scanned with no entry matching.
        throw new InvalidDataException($"Archive entry '{entry.FullName}' was not found.");
    }

    /// <summary>
    /// Examples: the directory "dir\sub" becomes "dir/sub/", and the file "a\b.txt" becomes
    /// "a/b.txt".
    /// </summary>
    private static string NormalizeEntryName(string name, bool isDirectory)
    {
        var normalized = name.Replace('\\', '/');
        if (isDirectory && !normalized.EndsWith('/'))
            normalized += "/";

        return normalized;
    }
}
