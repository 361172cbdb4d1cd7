/*
 * Maps a 19-byte binary header to fields and back, one field at a time in order. Each char field
 * travels as one byte. Read and Write each return the number of bytes they moved, measured from
 * the stream position. Read accepts only a block size of 8, and Write always emits 8.
 */
using Pelvazo;
using Pelvazo.Exceptions;

using System.IO;
using System.Runtime.InteropServices;

namespace Pelvazo;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 19)]
public struct SentinelHeader
{
    public ushort Sequence;
    public uint HWnd;

    public char Handshake;
    public char ScreenStatus;
    public char Command;

    public byte CommandChar;

    public char Page;

    public byte BlockSize;

    public byte Revision;
    public char Stats;

    public byte Reserved4;
    public byte Reserved5;
    public byte Reserved6;
    public byte Reserved7;
    public byte Reserved8;

    #region IO

    public int Read(BinaryReader reader)
    {
        var startPos = reader.BaseStream.Position;

        Sequence = reader.ReadUInt16();
        HWnd = reader.ReadUInt32();

        Handshake = (char)reader.ReadByte();
        ScreenStatus = (char)reader.ReadByte();
        Command = (char)reader.ReadByte();
        CommandChar = reader.ReadByte();

        Page = (char)reader.ReadByte();
        BlockSize = reader.ReadByte();

        // The check runs after ten bytes are read, so a failure leaves the stream partway through
        // the header.
        if (BlockSize != 8)
            throw new SentinelException($"Unsupported BlockSize: {BlockSize}.");

        Revision = reader.ReadByte();
        Stats = (char)reader.ReadByte();
        // Skips the trailing bytes: 8 - 3 = 5. Reserved4 through Reserved8 are not filled from
        // them.
        reader.ReadBytes(BlockSize - 3);

        return (int)(reader.BaseStream.Position - startPos);
    }

    internal readonly int Write(BinaryWriter writer)
    {
        var startPos = writer.BaseStream.Position;

        writer.Write(Sequence);
        writer.Write(HWnd);

        // Each char is cast down to its low byte, which matches how Read decodes one byte per
        // char.
        writer.Write((byte)Handshake);
        writer.Write((byte)ScreenStatus);
        writer.Write((byte)Command);
        writer.Write(CommandChar);

        writer.Write((byte)Page);
        // Writes the constant 8, not the BlockSize field, so Read will accept the output.
        writer.Write((byte)8);
        writer.Write(Revision);
        writer.Write((byte)Stats);
        // Writes five zero bytes for the reserved area, whatever the Reserved fields hold.
        writer.Write(new byte[5]);

        return (int)(writer.BaseStream.Position - startPos);
    }

    #endregion
}
