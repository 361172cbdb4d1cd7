/*
 * Turns the current hex-editor selection into a two-column grid of type and value rows, each
 * showing how the leading bytes read as a number, Guid, date or text. Callers push bytes in
 * through UpdateSelection, which copies them and rebuilds every row from scratch, while
 * ClearSelection just empties the grid. The Guid, floating-point, date, 7-bit and text decoders
 * all start at offset 0. Each row is added only when its HexInspectorSettings flag is on, enough
 * bytes exist and the decoded value passes range checks, so the set of rows varies with the data.
 * Code pages 1252 and 437 depend on the encoding provider registered in the static constructor.
 */
namespace Pelvazo.ZPreview.PreviewHandlers;

using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Панель интерпретации данных для hex-редактора. Отображает то, как выделенные байты выглядят в формате разных типов
/// (целые, float, дата/время, строки).
/// </summary>
public sealed partial class HexInspectorPanel : UserControl
{
    /// <summary>
    /// Holds only display text; rows are rebuilt wholesale on each refresh rather than updated in
    /// place.
    /// </summary>
    private readonly DataGridView _grid;
    /// <summary>
    /// Private copy of the selection, so the caller may reuse its buffer after UpdateSelection
    /// returns; an empty array means no rows are shown.
    /// </summary>
    private byte[] _selectedBytes = [];
    /// <summary>
    /// Can exceed _selectedBytes.Length when the caller passes only a prefix; it feeds only the
    /// first row, and every decoder works from _selectedBytes.
    /// </summary>
    private long _selectionLength;

    /// <summary>
    /// Настройки отображения интерпретаций.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public HexInspectorSettings Settings { get; set; } = new();

    public HexInspectorPanel()
    {
        // Read-only mode, single full-row selection and fill-mode columns make this a static
        // table; FillWeight splits the width 40 to 60 between Type and Value.
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Type",
            FillWeight = 40
        });

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Value",
            FillWeight = 60
        });

        // Only column 1 (Value) is affected; the Type column and non-empty values keep the default
        // formatting.
        _grid.CellFormatting += (_, e) =>
        {
            // Пустые строки выделяем серым цветом и заменяем на прочерк
            if (e.ColumnIndex == 1 && e.Value is string text && text.Length == 0)
            {
                e.CellStyle!.ForeColor = SystemColors.GrayText;
                e.Value = "—";
                // Tells the grid the value is already formatted, so it shows the dash as given.
                e.FormattingApplied = true;
            }
        };

        Controls.Add(_grid);
    }

    /// <summary>
    /// Обновляет интерпретацию по выделенным байтам.
    /// </summary>
    /// <param name="bytes">Выделенные байты.</param>
    public void UpdateSelection(ReadOnlySpan<byte> bytes)
    {
        // For the case where the whole selection was passed in, so the reported length equals the
        // byte count.
        UpdateSelection(bytes, bytes.Length);
    }

    /// <summary>
    /// Обновляет интерпретацию по выделенным байтам и общей длине выделения.
    /// </summary>
    /// <param name="bytes">Выделенные байты.</param>
    /// <param name="selectionLength">Длина выделения в байтах (может быть больше длины массива).</param>
    public void UpdateSelection(ReadOnlySpan<byte> bytes, long selectionLength)
    {
        // A span cannot be stored in a field, and the caller's memory may change later, so the
        // bytes are copied into an owned array.
        _selectedBytes = bytes.ToArray();
        _selectionLength = selectionLength;
        // Rebuilds the grid at once, reading the Settings flags as they are at this moment.
        RefreshInterpretations();
    }

    /// <summary>
    /// Очищает выделение.
    /// </summary>
    public void ClearSelection()
    {
        _selectedBytes = [];
        _selectionLength = 0;
        // Clears the rows directly; the result matches RefreshInterpretations on an empty array.
        _grid.Rows.Clear();
    }

    private void RefreshInterpretations()
    {
        // Every refresh starts from an empty grid, so no rows from a previous selection remain.
        _grid.Rows.Clear();

        // With no bytes there is no length row either, even when a nonzero selectionLength was
        // passed.
        if (_selectedBytes.Length == 0)
        {
            return;
        }

        // The order of the calls below fixes the top-to-bottom order of rows in the grid.
        var data = _selectedBytes.AsSpan();

        // Длина выделения: всегда первая строка
        AddRow("Selection length", FormatByteCount(_selectionLength));

        // Целочисленные типы
        AddIntegerRows(data);

        // Компактное int (7-bit) — переменной длины, поэтому отдельно
        Add7BitEncodedRows(data);

        // GUID
        if (Settings.ShowGuid && data.Length >= 16)
        {
            // The Guid(byte[]) constructor reads the first four bytes as a little-endian int and
            // the next two pairs as little-endian shorts, so bytes 01 02 03 04 make the text start
            // 04030201 rather than matching the hex dump.
            var guid = new Guid(data[..16].ToArray());
            AddRow("Guid", guid.ToString());
        }

        // Чисел с плавающей точкой
        AddFloatingPointRows(data);

        // Дата/время
        AddDateTimeRows(data);

        // Строки (ограничиваем объём, чтобы таблица не раздулась)
        AddCharRows(data);
    }

    /// <summary>
    /// Компактное представление целых (7-bit encoding, как BinaryWriter.Write7BitEncodedInt).
    /// </summary>
    private void Add7BitEncodedRows(ReadOnlySpan<byte> data)
    {
        // Both rows decode the same leading bytes independently, and the label shows how many were
        // consumed, e.g. 0xAC 0x02 gives "7-bit Int32 (2B)" with value 300.
        if (Settings.Show7BitInt32 && TryRead7BitEncodedInt32(data, out var i32, out var len32))
        {
            AddRow($"7-bit Int32 ({len32}B)", i32.ToString());
        }

        if (Settings.Show7BitInt64 && TryRead7BitEncodedInt64(data, out var i64, out var len64))
        {
            AddRow($"7-bit Int64 ({len64}B)", i64.ToString());
        }
    }

    private void AddFloatingPointRows(ReadOnlySpan<byte> data)
    {
        if (Settings.ShowFloat && data.Length >= sizeof(float))
        {
            // "G9" prints enough significant digits to round-trip any float, as "G17" does for
            // double.
            var value = BinaryPrimitives.ReadSingleLittleEndian(data);
            AddRow("Float", value.ToString("G9"));
        }

        if (Settings.ShowDouble && data.Length >= sizeof(double))
        {
            var value = BinaryPrimitives.ReadDoubleLittleEndian(data);
            AddRow("Double", value.ToString("G17"));
        }

        if (Settings.ShowDecimal && data.Length >= 16)
        {
            try
            {
                // The 16 bytes are read as the low, middle and high parts of the 96-bit integer,
                // followed by the flags word, in decimal.GetBits order.
                var lo = BinaryPrimitives.ReadInt32LittleEndian(data);
                var mid = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
                var hi = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
                var flags = BinaryPrimitives.ReadInt32LittleEndian(data[12..]);
                // Bit 31 is the sign and bits 16–22 the scale; other flag bits are ignored. E.g.
                // lo = 12345 with flags 0x00020000 gives scale 2 and 123.45.
                var isNegative = (flags & int.MinValue) != 0;
                var scale = (byte)((flags >> 16) & 0x7F);
                // The decimal constructor rejects a scale above 28, so such bytes give no row
                // instead of an exception.
                if (scale <= 28)
                {
                    var dec = new decimal(lo, mid, hi, isNegative, scale);
                    AddRow("Decimal", dec.ToString());
                }
            }
            catch
            {
                // невалидный decimal — пропускаем
            }
        }
    }

    private void AddDateTimeRows(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 16 && Settings.ShowSystemTime)
        {
            try
            {
                // Follows the Win32 SYSTEMTIME layout of eight little-endian 16-bit words; bytes
                // 4–5, the day-of-week word, are not read.
                var year = BinaryPrimitives.ReadUInt16LittleEndian(data);
                var month = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
                var day = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
                var hour = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
                var minute = BinaryPrimitives.ReadUInt16LittleEndian(data[10..]);
                var second = BinaryPrimitives.ReadUInt16LittleEndian(data[12..]);
                var millisecond = BinaryPrimitives.ReadUInt16LittleEndian(data[14..]);

                // Day is not checked against month, so month 2 day 30 passes here; the DateTime
                // constructor then throws and the catch drops the row.
                if (year is >= 1601 and <= 9999 && month is >= 1 and <= 12 && day >= 1 && day <= 31 &&
                    hour <= 23 && minute <= 59 && second <= 59 && millisecond <= 999)
                {
                    var st = new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
                    AddRow("SYSTEMTIME", st.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }
            }
            catch
            {
                // невалидный SYSTEMTIME — пропускаем
            }
        }

        if (data.Length >= 8 && Settings.ShowFileTime)
        {
            // The same first 8 bytes as the DateTime row, read here as 100-nanosecond intervals
            // since 1601-01-01 UTC.
            var fileTime = BinaryPrimitives.ReadInt64LittleEndian(data);
            // Zero, negative values and anything at or above the bound are skipped; the try covers
            // whatever FromFileTimeUtc still rejects.
            if (fileTime > 0 && fileTime < 2650467743990000000L)
            {
                try
                {
                    var ft = DateTime.FromFileTimeUtc(fileTime);
                    AddRow("FILETIME", ft.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + " UTC");
                }
                catch
                {
                    // невалидный FILETIME — пропускаем
                }
            }
        }

        if (data.Length >= 8 && Settings.ShowDateTime)
        {
            // Taken as DateTime ticks with Unspecified kind, so no time-zone conversion is
            // applied.
            var dt = BinaryPrimitives.ReadInt64LittleEndian(data);
            if (dt >= DateTime.MinValue.Ticks && dt <= DateTime.MaxValue.Ticks)
            {
                try
                {
                    var d = new DateTime(dt, DateTimeKind.Unspecified);
                    AddRow("DateTime", d.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                }
                catch
                {
                    // невалидный DateTime — пропускаем
                }
            }
        }

        if (data.Length >= 10 && Settings.ShowDateTimeOffset)
        {
            // DateTimeOffset: 8 байт тики + 2 байта смещение
            var ticks = BinaryPrimitives.ReadInt64LittleEndian(data);
            // A signed count of minutes; ±14 * 60 = ±840 minutes is the ±14-hour range
            // DateTimeOffset accepts.
            var offset = BinaryPrimitives.ReadInt16LittleEndian(data[8..]);
            if (ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks &&
                offset >= -14 * 60 && offset <= 14 * 60)
            {
                try
                {
                    var ts = TimeSpan.FromMinutes((long)offset);
                    // The constructor also needs the UTC instant (ticks minus offset) in range.
                    // Ticks 0 with offset +60 falls an hour before DateTime.MinValue, so it throws
                    // and the row is skipped.
                    var dto = new DateTimeOffset(ticks, ts);
                    AddRow("DateTimeOffset", dto.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz"));
                }
                catch
                {
                    // невалидный DateTimeOffset — пропускаем
                }
            }
        }
    }

    /// <summary>
    /// Limits the bytes decoded for text rows only; the numeric, Guid and date rows read from the
    /// full data.
    /// </summary>
    private const int MAX_CHAR_BYTES = 32;

    private void AddCharRows(ReadOnlySpan<byte> data)
    {
        // A 100-byte selection yields bytes 0..31; a 5-byte one yields all 5.
        var slice = data[..Math.Min(data.Length, MAX_CHAR_BYTES)];

        // data is never empty here because RefreshInterpretations returns early on no bytes, so
        // the >= 1 checks always pass.
        if (Settings.ShowCharAnsi && data.Length >= 1)
        {
            var ansi = Encoding.GetEncoding(1252).GetString(slice);
            AddRow("ANSI", FormatCharString(ansi));
        }

        if (Settings.ShowCharOem && data.Length >= 1)
        {
            var oem = Encoding.GetEncoding(437).GetString(slice);
            AddRow("OEM (CP437)", FormatCharString(oem));
        }

        if (Settings.ShowCharUtf8 && data.Length >= 1)
        {
            try
            {
                var utf8 = Encoding.UTF8.GetString(slice);
                AddRow("UTF-8", FormatCharString(utf8));
            }
            catch
            {
                // не UTF-8 строка — пропускаем
            }
        }

        if (Settings.ShowCharUtf16LE && data.Length >= 2)
        {
            var bytes = slice.ToArray();
            // An odd trailing byte cannot form a UTF-16 code unit and is dropped; 5 bytes decode
            // as 4, giving 2 characters.
            var utf16le = Encoding.Unicode.GetString(bytes, 0, bytes.Length - (bytes.Length % 2));
            AddRow("UTF-16 LE", FormatCharString(utf16le));
        }

        if (Settings.ShowCharUtf16BE && data.Length >= 2)
        {
            var bytes = slice.ToArray();
            // Same trimming as the LE row with each pair read high byte first: 41 00 is "A" in LE
            // but U+4100 here.
            var utf16be = Encoding.BigEndianUnicode.GetString(bytes, 0, bytes.Length - (bytes.Length % 2));
            AddRow("UTF-16 BE", FormatCharString(utf16be));
        }

        if (Settings.ShowCharUtf32 && data.Length >= 4)
        {
            try
            {
                var bytes = slice.ToArray();
                // Length is cut to a multiple of 4, so 7 bytes decode as the first 4, one code
                // point.
                var utf32 = Encoding.UTF32.GetString(bytes, 0, bytes.Length - (bytes.Length % 4));
                AddRow("UTF-32", FormatCharString(utf32));
            }
            catch
            {
                // не UTF-32 строка — пропускаем
            }
        }
    }

    /// <summary>
    /// Cuts strings longer than 256 characters to 256 plus an ellipsis; shorter ones, including
    /// empty strings the grid shows as a dash, pass through unchanged.
    /// </summary>
    private static string FormatCharString(string s)
    {
        if (s.Length > 256)
        {
            s = s[..256] + "…";
        }
        return s;
    }

    private static string FormatByteCount(long length)
    {
        // Singular only for exactly 1; otherwise N0 adds culture-specific group separators, e.g.
        // 1536 gives "1,536 bytes" under en-US, and 0 gives "0 bytes".
        return length == 1 ? "1 byte" : $"{length:N0} bytes";
    }

    private void AddRow(string type, string value)
    {
        // Arguments map to the Type and Value columns in that order.
        _grid.Rows.Add(type, value);
    }

    /// <summary>
    /// 7-bit encoded Int32 (переменная длина 1..5 байт) — как BinaryReader.Read7BitEncodedInt.
    /// </summary>
    private static bool TryRead7BitEncodedInt32(ReadOnlySpan<byte> data, out int result, out int bytesConsumed)
    {
        // Each byte adds its low 7 bits at shifts 0, 7, 14, 21 and 28, and a clear high bit ends
        // the number, so at most five bytes are read. E.g. 0xAC 0x02 gives 0x2C | (0x02 << 7) = 44
        // + 256 = 300, consuming 2 bytes.
        result = 0;
        bytesConsumed = 0;

        for (var shift = 0; shift < 35; shift += 7)
        {
            // Data ended while the continuation bit was still set; outputs are reset so a false
            // return never leaves a partial value.
            if (bytesConsumed >= data.Length)
            {
                result = 0;
                bytesConsumed = 0;
                return false;
            }

            var b = data[bytesConsumed++];
            result |= (b & 0x7F) << shift;

            if ((b & 0x80) == 0)
            {
                return true;
            }
        }

        // Reached when the fifth byte still has its continuation bit set.
        result = 0;
        bytesConsumed = 0;
        return false;
    }

    /// <summary>
    /// 7-bit encoded Int64 (переменная длина 1..10 байт).
    /// </summary>
    private static bool TryRead7BitEncodedInt64(ReadOnlySpan<byte> data, out long result, out int bytesConsumed)
    {
        result = 0;
        bytesConsumed = 0;

        // Same scheme for up to ten bytes, shifts 0 through 63.
        for (var shift = 0; shift < 70; shift += 7)
        {
            if (bytesConsumed >= data.Length)
            {
                result = 0;
                bytesConsumed = 0;
                return false;
            }

            var b = data[bytesConsumed++];
            // Casting to long before shifting matters, because an int shift masks the count to 5
            // bits and would wrap values past bit 31.
            result |= (long)(b & 0x7F) << shift;

            if ((b & 0x80) == 0)
            {
                return true;
            }
        }

        // Reached when the tenth byte still has its continuation bit set.
        result = 0;
        bytesConsumed = 0;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the grid built in the constructor before the base control cleans up.
            _grid.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Регистрирует CodePage-провайдер для Encoding.GetEncoding(1252) и т.п.
    /// </summary>
    static HexInspectorPanel()
    {
        // Runs once before the first instance is created, so code pages 1252 and 437 resolve in
        // AddCharRows.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
