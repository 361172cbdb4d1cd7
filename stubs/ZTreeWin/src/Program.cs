// Stand-in for ZTreeWin, the Windows file manager that ZPreview follows. It is not rebuilt: this
// console program only writes one sentinel record the way ZTreeWin does and waits for the answer.
//
//   ZTreeWin DIR select PATH [OTHER]   the highlighted entry (and the other pane's)
//   ZTreeWin DIR key VK [alt]          a forwarded key: Windows virtual-key code, decimal or 0x hex
//   ZTreeWin DIR command LINE [tagged] a command line for the highlighted (or the tagged) entries
using System.Globalization;
using System.IO;
using System.Text;

namespace ZTreeWinStandIn;

internal static class Program
{
    private const int HEADER_LENGTH = 19;
    private const int HANDSHAKE_OFFSET = 6;
    private const byte WAITING = (byte)'W';

    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ZTreeWin DIR select PATH [OTHER] | DIR key VK [alt] | DIR command LINE [tagged]");
            return 2;
        }

        var sentinelPath = Path.Combine(args[0], "sentinel.dat");
        var optional = args.Length > 3 ? args[3] : string.Empty;
        byte command;
        byte keyCode = 0;
        var page = (byte)' ';
        string thisPath = string.Empty, otherPath = string.Empty, entryLine = string.Empty;
        switch (args[1])
        {
            case "select":
                command = (byte)'S';
                thisPath = args[2];
                otherPath = optional;
                break;
            case "key":
                command = (byte)'K';
                keyCode = args[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? byte.Parse(args[2].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : byte.Parse(args[2], CultureInfo.InvariantCulture);
                page = optional == "alt" ? (byte)'A' : (byte)' ';
                break;
            case "command":
                command = optional == "tagged" ? (byte)'M' : (byte)'C';
                entryLine = args[2];
                break;
            default:
                Console.Error.WriteLine($"unknown record kind '{args[1]}'");
                return 2;
        }

        var sequence = (ushort)(ReadLastSequence(sentinelPath) + 1);
        var record = new List<byte>();
        record.AddRange(BitConverter.GetBytes(sequence));
        record.AddRange(BitConverter.GetBytes(0u));
        record.Add(WAITING);
        record.Add((byte)'n');
        record.Add(command);
        record.Add(keyCode);
        record.Add(page);
        record.Add(8);
        record.Add(1);
        record.Add(0);
        record.AddRange(new byte[5]);
        foreach (var text in new[] { thisPath, otherPath, entryLine })
        {
            record.AddRange(Encoding.UTF8.GetBytes(text));
            record.Add(0);
        }

        // Shared for reading and writing, so ZPreview can read the record and write its answer
        // while this handle is still open.
        using (var stream = new FileStream(sentinelPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            stream.Write(record.ToArray(), 0, record.Count);
        }

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
            var answer = ReadHandshake(sentinelPath);
            if (answer is not null && answer != WAITING)
            {
                Console.WriteLine($"answer {(char)answer.Value} ({answer.Value}) for record {sequence}");
                return 0;
            }
        }

        Console.Error.WriteLine($"no answer for record {sequence} within 5 s");
        return 1;
    }

    private static int ReadLastSequence(string sentinelPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(sentinelPath);
            return bytes.Length >= HEADER_LENGTH ? BitConverter.ToUInt16(bytes, 0) : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static byte? ReadHandshake(string sentinelPath)
    {
        try
        {
            using var stream = new FileStream(sentinelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var header = new byte[HEADER_LENGTH];
            return stream.Read(header, 0, header.Length) == header.Length ? header[HANDSHAKE_OFFSET] : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
