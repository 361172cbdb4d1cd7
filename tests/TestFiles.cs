using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZPreview.Tests;

/// <summary>
/// Makes the files that the tests preview, in a temporary folder of each test's own.
/// </summary>
internal sealed class TestFiles
{
    public string Directory { get; } = SentinelRecord.NewDirectory();

    public string Write(string name, string text) => Write(name, Encoding.UTF8.GetBytes(text));

    public string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Directory, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Png(string name, int width, int height)
    {
        var path = Path.Combine(Directory, name);
        using var bitmap = new Bitmap(width, height);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    public string Zip(string name, params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(Directory, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entryName, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
            writer.Write(text);
        }

        return path;
    }

    public string GZip(string name, string text)
    {
        var path = Path.Combine(Directory, name);
        using var output = new GZipStream(File.Create(path), CompressionMode.Compress);
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        return path;
    }

    /// <summary>
    /// A POSIX (ustar) tar file with one regular file per entry.
    /// </summary>
    public string Tar(string name, params (string Name, string Text)[] entries)
    {
        using var output = new MemoryStream();
        foreach (var (entryName, text) in entries)
        {
            var data = Encoding.UTF8.GetBytes(text);
            var header = new byte[512];
            Encoding.ASCII.GetBytes(entryName).CopyTo(header, 0);
            Encoding.ASCII.GetBytes("0000644\0").CopyTo(header, 100);
            Encoding.ASCII.GetBytes("0000000\0").CopyTo(header, 108);
            Encoding.ASCII.GetBytes("0000000\0").CopyTo(header, 116);
            Encoding.ASCII.GetBytes(Convert.ToString(data.Length, 8).PadLeft(11, '0') + "\0").CopyTo(header, 124);
            Encoding.ASCII.GetBytes("14000000000\0").CopyTo(header, 136);
            header[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar\0" + "00").CopyTo(header, 257);
            for (var i = 148; i < 156; i++)
                header[i] = (byte)' ';
            var checksum = header.Sum(b => b);
            Encoding.ASCII.GetBytes(Convert.ToString(checksum, 8).PadLeft(6, '0') + "\0 ").CopyTo(header, 148);
            output.Write(header, 0, header.Length);
            output.Write(data, 0, data.Length);
            output.Write(new byte[(512 - data.Length % 512) % 512], 0, (512 - data.Length % 512) % 512);
        }

        output.Write(new byte[1024], 0, 1024);
        return Write(name, output.ToArray());
    }
}
