using System.IO;
using System.Text;

namespace ZPreview.Tests;

/// <summary>
/// Writes sentinel records the way ZTreeWin does, and reads the answer back.
/// </summary>
internal static class SentinelRecord
{
    public static string PathIn(string directory) => Path.Combine(directory, "sentinel.dat");

    public static void Write(string directory, ushort sequence, char command, string thisPath = "", string otherPath = "", string entryLine = "", byte commandChar = 0, char page = ' ', byte blockSize = 8, uint hwnd = 0)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(sequence);
        writer.Write(hwnd);
        writer.Write((byte)'W');
        writer.Write((byte)'n');
        writer.Write((byte)command);
        writer.Write(commandChar);
        writer.Write((byte)page);
        writer.Write(blockSize);
        writer.Write((byte)1);
        writer.Write((byte)0);
        writer.Write(new byte[5]);
        foreach (var text in new[] { thisPath, otherPath, entryLine })
        {
            writer.Write(Encoding.UTF8.GetBytes(text));
            writer.Write((byte)0);
        }

        writer.Flush();
        // Shared as ZTreeWin shares it, so ZPreview may read it and write its answer meanwhile.
        using var file = new FileStream(PathIn(directory), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        file.Write(stream.ToArray(), 0, (int)stream.Length);
    }

    /// <summary>
    /// The handshake byte, offset 6: 'W' while no answer has been written.
    /// </summary>
    public static char ReadHandshake(string directory)
    {
        // Shared for writing, as ZTreeWin reads it, so ZPreview can write its answer meanwhile.
        using var stream = new FileStream(PathIn(directory), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Position = 6;
        return (char)stream.ReadByte();
    }

    public static string NewDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "zpreview-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
