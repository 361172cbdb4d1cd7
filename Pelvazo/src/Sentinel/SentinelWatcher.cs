using System;
using System.IO;
using System.Text;
using System.Threading;

using Pelvazo.Enums;
using Pelvazo.Events;

namespace Pelvazo.Sentinel;

/// <summary>
/// Follows ZTreeWin's sentinel file: each new record that waits for an answer (Handshake 'W') is
/// read once, raised as the event for its kind, and answered by writing its header back in place.
/// </summary>
public sealed class SentinelWatcher : IDisposable
{
    public const string SentinelFileName = "sentinel.dat";
    private const char WAITING_HANDSHAKE = 'W';
    private const int POLL_INTERVAL_MS = 250;

    private readonly object _lock = new();
    private FileSystemWatcher? _watcher;
    private Timer? _pollTimer;
    private int _lastHandledSequence = -1;
    private byte[]? _lastFailedRecord;

    public SentinelWatcher(string directory)
    {
        Directory = directory;
        SentinelPath = Path.Combine(directory, SentinelFileName);
    }

    public string Directory { get; }

    public string SentinelPath { get; }

    /// <summary>
    /// The header and paths of the last record handled.
    /// </summary>
    public SentinelHeader Header { get; private set; }

    public string ThisPath { get; private set; } = string.Empty;

    public string OtherPath { get; private set; } = string.Empty;

    /// <summary>
    /// Command 'S': ThisPath is the highlighted entry, OtherPath the other pane's.
    /// </summary>
    public event UnknownEventHandler? Selection;

    public event CommandEventHandler? Command;

    public event KeyEventHandler? Key;

    public event UnknownEventHandler? Unknown;

    /// <summary>
    /// An exception thrown by a handler of this watcher's events.
    /// </summary>
    public event ExceptionEventHandler? Exception;

    /// <summary>
    /// A record that could not be read.
    /// </summary>
    public event EventHandler<SentinelExceptionEventArgs>? Error;

    /// <summary>
    /// Watches the file for changes and polls it beside that, since a change notice can be missed.
    /// </summary>
    public void Start()
    {
        if (_watcher is not null)
            return;

        _watcher = new FileSystemWatcher(Directory, SentinelFileName)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime
        };
        _watcher.Changed += (_, _) => Poll();
        _watcher.Created += (_, _) => Poll();
        _watcher.EnableRaisingEvents = true;
        _pollTimer = new Timer(_ => Poll(), null, 0, POLL_INTERVAL_MS);
    }

    /// <summary>
    /// Reads the file once and handles its record if it is new and waiting. Returns true when a
    /// record was handled.
    /// </summary>
    public bool Poll()
    {
        lock (_lock)
        {
            byte[] record;
            try
            {
                using var stream = new FileStream(SentinelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                record = new byte[stream.Length];
                var total = 0;
                int read;
                while (total < record.Length && (read = stream.Read(record, total, record.Length - total)) > 0)
                    total += read;
            }
            catch (IOException)
            {
                // Not written yet, or held by the writer: the next poll tries again.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            return HandleRecord(record);
        }
    }

    private bool HandleRecord(byte[] record)
    {
        var header = new SentinelHeader();
        string? thisPath, otherPath, entryLine;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(record, writable: false));
            header.Read(reader);
            var position = (int)reader.BaseStream.Position;
            thisPath = ReadString(record, ref position);
            otherPath = ReadString(record, ref position);
            entryLine = ReadString(record, ref position);
        }
        catch (EndOfStreamException)
        {
            // Still being written: the next poll reads it whole.
            return false;
        }
        catch (Exceptions.SentinelException exception)
        {
            // A broken record is reported once, not on every poll that finds it unchanged.
            if (_lastFailedRecord is null || !_lastFailedRecord.AsSpan().SequenceEqual(record))
            {
                _lastFailedRecord = record;
                Error?.Invoke(this, new SentinelExceptionEventArgs(exception));
            }

            return false;
        }

        _lastFailedRecord = null;
        if (thisPath is null || otherPath is null || entryLine is null
            || header.Handshake != WAITING_HANDSHAKE || header.Sequence == _lastHandledSequence)
            return false;

        _lastHandledSequence = header.Sequence;
        Header = header;
        ThisPath = thisPath;
        OtherPath = otherPath;

        var response = CommandResponse.OK;
        try
        {
            switch (header.Command)
            {
                case 'S':
                    Selection?.Invoke(this, new UnknownEventArgs(header, thisPath, otherPath));
                    break;
                case 'K':
                    Key?.Invoke(this, new KeyEventArgs(header.Page == 'A', header.CommandChar));
                    break;
                case 'C':
                case 'M':
                    var commandArgs = new CommandEventArgs(entryLine, header.Command == 'M');
                    try
                    {
                        Command?.Invoke(this, commandArgs);
                    }
                    finally
                    {
                        response = commandArgs.Response;
                    }
                    break;
                default:
                    Unknown?.Invoke(this, new UnknownEventArgs(header, thisPath, otherPath));
                    break;
            }
        }
        catch (System.Exception exception)
        {
            Exception?.Invoke(this, new ExceptionEventArgs(exception, header, thisPath, otherPath));
        }

        WriteAnswer(header, response);
        return true;
    }

    private void WriteAnswer(SentinelHeader header, CommandResponse response)
    {
        header.Handshake = (char)response;
        try
        {
            using var stream = new FileStream(SentinelPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            using var writer = new BinaryWriter(stream);
            header.Write(writer);
        }
        catch (System.Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Error?.Invoke(this, new SentinelExceptionEventArgs(exception));
        }
    }

    /// <summary>
    /// A NUL-terminated UTF-8 string; null when its terminator is not written yet.
    /// </summary>
    private static string? ReadString(byte[] record, ref int position)
    {
        var end = position < record.Length ? Array.IndexOf(record, (byte)0, position) : -1;
        if (end < 0)
            return null;

        var text = Encoding.UTF8.GetString(record, position, end - position);
        position = end + 1;
        return text;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
        _pollTimer?.Dispose();
        _pollTimer = null;
    }
}
