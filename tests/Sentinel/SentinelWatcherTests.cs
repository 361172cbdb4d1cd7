/*
 * Checks that the watcher polls a binary record file in its directory, raises one event by command
 * letter, and writes the response into the handshake byte at offset 6. SentinelRecord builds each
 * record and reads that byte back. Poll returns true only when a new, complete record was handled.
 * A record is recognised by its sequence number, so rewriting the same number is not handled
 * again.
 */
using System.IO;
using Pelvazo.Enums;
using Pelvazo.Events;
using Pelvazo.Sentinel;
using Xunit;

namespace ZPreview.Tests.Sentinel;

public sealed class SentinelWatcherTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own temporary
    /// directory.
    /// </summary>
    private readonly string _directory = SentinelRecord.NewDirectory();

    [Fact]
    public void SelectionRaisesBothPathsAndIsAnsweredOk()
    {
        using var watcher = new SentinelWatcher(_directory);
        UnknownEventArgs? raised = null;
        watcher.Selection += (_, e) => raised = e;
        SentinelRecord.Write(_directory, 1, 'S', @"C:\left\a.txt", @"D:\right");

        Assert.True(watcher.Poll());

        Assert.Equal(@"C:\left\a.txt", raised!.ThisPath);
        Assert.Equal(@"D:\right", raised.OtherPath);
        Assert.Equal((char)CommandResponse.OK, SentinelRecord.ReadHandshake(_directory));
    }

    [Fact]
    public void CommandResponseIsWrittenBackAndMFlagsMultiple()
    {
        using var watcher = new SentinelWatcher(_directory);
        CommandEventArgs? raised = null;
        watcher.Command += (_, e) =>
        {
            raised = e;
            // The response set by a handler becomes the handshake byte in the file.
            e.Response = CommandResponse.SyntaxError;
        };
        SentinelRecord.Write(_directory, 7, 'M', entryLine: "BOGUS");

        Assert.True(watcher.Poll());

        Assert.Equal("BOGUS", raised!.EntryLine);
        Assert.True(raised.IsForMultiple);
        Assert.Equal((char)CommandResponse.SyntaxError, SentinelRecord.ReadHandshake(_directory));

        // Sequence 8 is new, so this record is handled. raised then holds the new args, and its
        // flag is false for the 'C' record.
        SentinelRecord.Write(_directory, 8, 'C', entryLine: "HOLD");
        watcher.Poll();
        Assert.False(raised.IsForMultiple);
    }

    [Fact]
    public void KeyCarriesCodeAndAlt()
    {
        using var watcher = new SentinelWatcher(_directory);
        Pelvazo.Events.KeyEventArgs? raised = null;
        watcher.Key += (_, e) => raised = e;
        // The page byte 'A' is what sets HasAlt. The command byte passes through as the key code.
        SentinelRecord.Write(_directory, 3, 'K', commandChar: 0x72, page: 'A');

        watcher.Poll();

        Assert.Equal(0x72, raised!.KeyCode);
        Assert.True(raised.HasAlt);
    }

    [Fact]
    public void WrongBlockSizeReachesTheErrorEventOnce()
    {
        using var watcher = new SentinelWatcher(_directory);
        var errors = new List<Exception>();
        watcher.Error += (_, e) => errors.Add(e.Exception);
        // A block size of 9 instead of the default 8 is rejected. The error is raised only once
        // across two polls, and the handshake stays 'W' because no answer is written.
        SentinelRecord.Write(_directory, 4, 'S', "a", blockSize: 9);

        Assert.False(watcher.Poll());
        watcher.Poll();

        var error = Assert.Single(errors);
        Assert.IsType<Pelvazo.Exceptions.SentinelException>(error);
        Assert.Equal('W', SentinelRecord.ReadHandshake(_directory));
    }

    [Fact]
    public void ARecordStillBeingWrittenWaitsWithoutError()
    {
        using var watcher = new SentinelWatcher(_directory);
        var errors = 0;
        watcher.Error += (_, _) => errors++;
        SentinelRecord.Write(_directory, 4, 'S', "whole.txt");
        var whole = File.ReadAllBytes(SentinelRecord.PathIn(_directory));

        // The empty, 10-byte and one-byte-short copies all count as unfinished, so Poll returns
        // false without raising an error.
        foreach (var length in new[] { 0, 10, whole.Length - 1 })
        {
            File.WriteAllBytes(SentinelRecord.PathIn(_directory), whole.Take(length).ToArray());
            Assert.False(watcher.Poll());
        }

        File.WriteAllBytes(SentinelRecord.PathIn(_directory), whole);
        Assert.True(watcher.Poll());
        Assert.Equal("whole.txt", watcher.ThisPath);
        Assert.Equal(0, errors);
    }

    [Fact]
    public void ThrowingHandlerReachesExceptionEventAndRecordIsStillAnswered()
    {
        using var watcher = new SentinelWatcher(_directory);
        ExceptionEventArgs? raised = null;
        // The exception from the handler is caught, raised through the Exception event together
        // with the record's path, and the record is still answered OK.
        watcher.Selection += (_, _) => throw new InvalidOperationException("boom");
        watcher.Exception += (_, e) => raised = e;
        SentinelRecord.Write(_directory, 5, 'S', "x.txt");

        watcher.Poll();

        Assert.Equal("boom", raised!.Exception.Message);
        Assert.Equal("x.txt", raised.ThisPath);
        Assert.Equal((char)CommandResponse.OK, SentinelRecord.ReadHandshake(_directory));
    }

    [Fact]
    public void RecordIsHandledOnceAndOtherCommandsAreUnknown()
    {
        using var watcher = new SentinelWatcher(_directory);
        var unknown = 0;
        watcher.Unknown += (_, _) => unknown++;
        SentinelRecord.Write(_directory, 6, 'Z', "x");

        Assert.True(watcher.Poll());
        // The same sequence number 6 is treated as already handled, even though the file was
        // rewritten.
        SentinelRecord.Write(_directory, 6, 'Z', "x");
        Assert.False(watcher.Poll());

        Assert.Equal(1, unknown);
    }

    [Fact]
    public void StartedWatcherAnswersARecordWrittenLater()
    {
        using var watcher = new SentinelWatcher(_directory);
        using var raised = new ManualResetEventSlim();
        watcher.Selection += (_, _) => raised.Set();
        // Start polls in the background, and the wait allows up to five seconds for the record to
        // be noticed.
        watcher.Start();

        SentinelRecord.Write(_directory, 9, 'S', "later.txt");

        Assert.True(raised.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("later.txt", watcher.ThisPath);
    }
}
