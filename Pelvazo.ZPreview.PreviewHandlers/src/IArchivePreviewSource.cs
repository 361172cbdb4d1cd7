namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// An opened archive: its entries, and extraction of one entry to a file.
/// </summary>
internal interface IArchivePreviewSource : IDisposable
{
    string FormatDisplayName { get; }

    IReadOnlyList<ArchiveEntryInfo> GetEntries();

    void ExtractEntryToFile(ArchiveEntryInfo entry, string destinationPath);

    /// <summary>
    /// Returns the path of a new temporary file that the caller deletes.
    /// </summary>
    string ExtractEntryToTemporaryFile(ArchiveEntryInfo entry);
}
