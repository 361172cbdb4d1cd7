/*
 * Writes Microsoft.Extensions.Logging entries to one text file. The provider owns a single writer
 * that every logger it creates shares, so the writer's lock serializes entries across categories.
 * After each append, a size check rewrites the file past the limit and keeps only its newest
 * lines.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Pelvazo.ZPreview;

internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLogWriter _writer;

    public FileLoggerProvider(string logPath)
    {
        _writer = new FileLogWriter(logPath);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(categoryName, _writer);
    }

    /// <summary>
    /// Nothing is released here; the writer keeps no file open between appends.
    /// </summary>
    public void Dispose()
    {
    }
}

internal sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly FileLogWriter _writer;

    public FileLogger(string categoryName, FileLogWriter writer)
    {
        _categoryName = categoryName;
        _writer = writer;
    }

    public IDisposable? BeginScope<TState>(TState state)
    {
        // Scopes are not supported, so scope state never appears in the output.
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var message = formatter(state, exception);
        var builder = new System.Text.StringBuilder();
        // Each entry starts with a local timestamp and offset, then the level in brackets and the
        // category; a blank message leaves just that header line.
        builder.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
        builder.Append(" [");
        builder.Append(logLevel);
        builder.Append("] ");
        builder.Append(_categoryName);

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.Append(": ");
            builder.AppendLine(message);
        }
        else
        {
            builder.AppendLine();
        }

        if (exception is not null)
        {
            builder.AppendLine(exception.ToString());
        }

        // A trailing empty line separates entries, which span several lines when an exception is
        // included.
        builder.AppendLine();
        _writer.Append(builder.ToString());
    }
}

internal sealed class FileLogWriter
{
    internal const int MAX_LOG_SIZE_BYTES = 52428800; // 50MB

    private readonly string _logPath;
    private readonly object _lock = new();

    public FileLogWriter(string logPath)
    {
        _logPath = logPath;
        // The directory is created up front; a path with no directory part falls back to the
        // default settings directory.
        Directory.CreateDirectory(Path.GetDirectoryName(logPath) ?? SettingsStore.DefaultSettingsDirectory);
    }

    public void Append(string entry)
    {
        lock (_lock)
        {
            File.AppendAllText(_logPath, entry, System.Text.Encoding.UTF8);
            // Trimming runs under the same lock, so no other append can interleave with the
            // rewrite.
            TrimIfNeeded();
        }
    }

    internal void TrimIfNeeded()
    {
        var file = new FileInfo(_logPath);
        if (!file.Exists || file.Length <= MAX_LOG_SIZE_BYTES)
        {
            return;
        }

        var lines = File.ReadAllLines(_logPath, System.Text.Encoding.UTF8);
        // The cut falls on a line boundary, not an entry boundary, so the oldest kept entry may be
        // partial.
        var retained = RetainTailLines(lines, MAX_LOG_SIZE_BYTES);
        File.WriteAllLines(_logPath, retained, System.Text.Encoding.UTF8);
    }

    internal static IReadOnlyList<string> RetainTailLines(IReadOnlyList<string> lines, int maxBytes)
    {
        var retainedLines = new LinkedList<string>();
        var retainedBytes = 0;

        for (var index = lines.Count - 1; index >= 0; index--)
        {
            var line = lines[index];
            var lineBytes = System.Text.Encoding.UTF8.GetByteCount(line + Environment.NewLine);
            // The newest line is always kept, even if it alone exceeds maxBytes. Example with a
            // one-byte newline and maxBytes 10: lines aaaa, bbbb and cc cost 5, 5 and 3 bytes.
            // Walking back gives totals of 3 and then 8, and adding aaaa would reach 13, so the
            // walk breaks and leaves bbbb and cc.
            if (retainedLines.Count > 0 && retainedBytes + lineBytes > maxBytes)
            {
                break;
            }

            retainedLines.AddFirst(line);
            retainedBytes += lineBytes;
        }

        return retainedLines.ToArray();
    }
}
