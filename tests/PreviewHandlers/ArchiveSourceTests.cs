/*
 * Checks that the archive factory recognises ZIP, GZip and TAR by their content rather than their
 * file name, and that each resulting source lists and extracts its entries. Every archive is built
 * fresh by the TestFiles helper. Each source is disposed through using.
 */
using System.IO;
using Pelvazo.ZPreview.PreviewHandlers;
using Xunit;

namespace ZPreview.Tests.PreviewHandlers;

public sealed class ArchiveSourceTests
{
    private readonly TestFiles _files = new();

    [Fact]
    public void FormatsAreSniffedByMagicNotName()
    {
        // The .dat names carry no format hint, so these three can only pass if detection reads the
        // bytes.
        Assert.True(ArchivePreviewSourceFactory.CanPreview(_files.Zip("a.dat", ("x.txt", "x"))));
        Assert.True(ArchivePreviewSourceFactory.CanPreview(_files.GZip("b.dat", "y")));
        Assert.True(ArchivePreviewSourceFactory.CanPreview(_files.Tar("c.dat", ("z.txt", "z"))));
        // A .zip name and text that begins with the right letters are still not enough to be
        // claimed.
        Assert.False(ArchivePreviewSourceFactory.CanPreview(_files.Write("fake.zip", "PK not really")));
        // A two-byte file is too short to be claimed, even when it is named .zip.
        Assert.False(ArchivePreviewSourceFactory.CanPreview(_files.Write("short.zip", new byte[] { 0x50, 0x4B })));
        // The 600 bytes are longer than one 512-byte tar header block but hold no valid header, so
        // Create throws instead of returning a source.
        Assert.Throws<InvalidDataException>(() => ArchivePreviewSourceFactory.Create(_files.Write("plain.tar", new string('x', 600))));
    }

    [Fact]
    public void EachFormatListsAndExtractsItsEntries()
    {
        using var zip = ArchivePreviewSourceFactory.Create(_files.Zip("a.zip", ("dir/", ""), ("dir/one.txt", "one")));
        Assert.Equal("Archive (ZIP)", zip.FormatDisplayName);
        // Entries come back in archive order, and the directory entry keeps its trailing slash.
        Assert.Equal(new[] { "dir/", "dir/one.txt" }, zip.GetEntries().Select(entry => entry.FullName));
        Assert.True(zip.GetEntries()[0].IsDirectory);
        Assert.Equal("one", File.ReadAllText(zip.ExtractEntryToTemporaryFile(zip.GetEntries()[1])));

        using var gzip = ArchivePreviewSourceFactory.Create(_files.GZip("notes.txt.gz", "zipped text"));
        var gzipEntry = Assert.Single(gzip.GetEntries());
        // A GZip holds one stream, so the single entry is named after the file with ".gz" removed,
        // and its Length of 11 is the length of "zipped text".
        Assert.Equal("notes.txt", gzipEntry.FullName);
        Assert.Equal(11, gzipEntry.Length);
        Assert.Equal("zipped text", File.ReadAllText(gzip.ExtractEntryToTemporaryFile(gzipEntry)));

        using var tar = ArchivePreviewSourceFactory.Create(_files.Tar("t.tar", ("a.txt", "first"), ("b.txt", "second")));
        Assert.Equal("Archive (TAR)", tar.FormatDisplayName);
        var tarEntries = tar.GetEntries();
        Assert.Equal(new[] { "a.txt", "b.txt" }, tarEntries.Select(entry => entry.FullName));
        // TAR stores its entries uncompressed, so no compressed length is reported, while Length
        // is the 6 bytes of "second".
        Assert.Null(tarEntries[1].CompressedLength);
        Assert.Equal(6, tarEntries[1].Length);
        var extracted = tar.ExtractEntryToTemporaryFile(tarEntries[1]);
        // The temporary file keeps the entry's extension.
        Assert.EndsWith(".txt", extracted);
        Assert.Equal("second", File.ReadAllText(extracted));
    }
}
