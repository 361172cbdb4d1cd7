/*
 * Lists the integer readings of a byte selection in the hex inspector. AddIntegerRows reads each
 * width from the start of the span with BinaryPrimitives and adds one row per reading through
 * AddRow. Each row appears only when its Show flag on Settings is set and the span is long enough.
 */
namespace Pelvazo.ZPreview.PreviewHandlers;

using System;
using System.Buffers.Binary;

public sealed partial class HexInspectorPanel
{
    /// <summary>
    /// One row per enabled integer type that the selection holds enough bytes for, read from its
    /// first bytes.
    /// </summary>
    private void AddIntegerRows(ReadOnlySpan<byte> data)
    {
        // Each threshold is the byte width of the types inside it, so a short span drops only the
        // wider rows. A 3-byte span gets the 8-bit and 16-bit rows and nothing more. Bytes past a
        // type's width are ignored.
        if (data.Length >= 1)
        {
            if (Settings.ShowUInt8) AddRow("UInt8", data[0].ToString());
            // The cast reads the same bit pattern as signed, so byte FF shows as 255 in the UInt8
            // row and -1 in the Int8 row.
            if (Settings.ShowSInt8) AddRow("Int8", ((sbyte)data[0]).ToString());
        }

        if (data.Length >= 2)
        {
            // Byte order decides the value. Bytes 01 02 read as 513 little-endian (0x0201) and 258
            // big-endian (0x0102).
            if (Settings.ShowUInt16LE) AddRow("UInt16 LE", BinaryPrimitives.ReadUInt16LittleEndian(data).ToString());
            if (Settings.ShowUInt16BE) AddRow("UInt16 BE", BinaryPrimitives.ReadUInt16BigEndian(data).ToString());
            if (Settings.ShowSInt16LE) AddRow("Int16 LE", BinaryPrimitives.ReadInt16LittleEndian(data).ToString());
            if (Settings.ShowSInt16BE) AddRow("Int16 BE", BinaryPrimitives.ReadInt16BigEndian(data).ToString());
        }

        if (data.Length >= 4)
        {
            if (Settings.ShowUInt32LE) AddRow("UInt32 LE", BinaryPrimitives.ReadUInt32LittleEndian(data).ToString());
            if (Settings.ShowUInt32BE) AddRow("UInt32 BE", BinaryPrimitives.ReadUInt32BigEndian(data).ToString());
            if (Settings.ShowSInt32LE) AddRow("Int32 LE", BinaryPrimitives.ReadInt32LittleEndian(data).ToString());
            if (Settings.ShowSInt32BE) AddRow("Int32 BE", BinaryPrimitives.ReadInt32BigEndian(data).ToString());
        }

        if (data.Length >= 8)
        {
            if (Settings.ShowUInt64LE) AddRow("UInt64 LE", BinaryPrimitives.ReadUInt64LittleEndian(data).ToString());
            if (Settings.ShowUInt64BE) AddRow("UInt64 BE", BinaryPrimitives.ReadUInt64BigEndian(data).ToString());
            if (Settings.ShowSInt64LE) AddRow("Int64 LE", BinaryPrimitives.ReadInt64LittleEndian(data).ToString());
            if (Settings.ShowSInt64BE) AddRow("Int64 BE", BinaryPrimitives.ReadInt64BigEndian(data).ToString());
        }
    }
}
