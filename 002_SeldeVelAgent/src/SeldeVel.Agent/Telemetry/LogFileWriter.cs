using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Writes log lines to a bounded file without ever stalling the caller.
///
/// Callers can sit on hot paths, so the file I/O happens on its own thread.
/// Callers push lines onto a bounded queue; when it is full the line is
/// dropped and counted rather than blocking the caller or shutdown.
/// </summary>
public sealed class LogFileWriter : IDisposable
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    private const string WriterCategory = "SeldeVel.Agent.Telemetry.LogFileWriter";

    /// <summary>
    /// True on the writer thread while it reports a write failure. Out of band
    /// reporting itself goes through the file logger; this lets that one extra
    /// logger recognise it and step aside instead of queueing reports about
    /// queueing reports when the file cannot be written.
    /// </summary>
    [ThreadStatic] private static bool _reportingFailure;

    private readonly FileLoggerOptions _options;
    private readonly BlockingCollection<string> _queue;
    private readonly Thread _writerThread;

    // Owned by the writer thread only — never touched from application threads.
    private FileStream? _file;
    private long _fileBytes;
    private bool _isFailing;
    private bool _isRotationFailing;
    private int _droppedByFailure;
    private int _droppedByQueue;
    /// <summary>
    /// Volatile because it is set from the host thread and read on the writer thread.
    /// </summary>
    private volatile ILogger? _failureReporter;

    // Guards the writer's own stream. Disposal runs on the host thread, so it
    // has to take the same lock before it can close the file.
    private readonly object _fileLock = new();
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can guard it.
    /// </summary>
    private int _disposed;

    public LogFileWriter(FileLoggerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));

        if (string.IsNullOrWhiteSpace(options.FilePath))
        {
            throw new ArgumentException("FilePath is required.", nameof(options));
        }
        if (options.MaxFileBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxFileBytes must be greater than zero.");
        }
        if (options.RetainedFileCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "RetainedFileCount cannot be negative.");
        }
        if (options.MaxQueuedEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxQueuedEntries must be greater than zero.");
        }

        // TryAdd with no timeout returns false at once when this capacity is reached, which is
        // what keeps Enqueue from blocking.
        _queue = new BlockingCollection<string>(new ConcurrentQueue<string>(), options.MaxQueuedEntries);
        _writerThread = new Thread(DrainLoop)
        {
            IsBackground = true,
            Name = "SeldeVel.Agent log writer"
        };
        _writerThread.Start();
    }

    /// <summary>
    /// Routes out of band reports about this writer into a real logger. The
    /// writer cannot simply keep its own: it is the logger's first consumer, so
    /// the logger exists only once the writer does. Until this is called reports
    /// go to standard error. If the logger itself fails, the report goes to
    /// standard error as well.
    /// </summary>
    public void SetFailureReporter(ILogger reporter) => _failureReporter = reporter;

    /// <summary>
    /// True while the writer thread is reporting a failure through the logger.
    /// The file logger refuses to queue lines in that state, so a failure to
    /// write cannot recurse.
    /// </summary>
    internal static bool IsReportingFailure => _reportingFailure;

    /// <summary>
    /// Queue a line for writing. Never blocks. A full queue means the disk
    /// cannot keep up and the line is dropped and counted instead.
    /// </summary>
    public void Enqueue(string line)
    {
        try
        {
            if (!_queue.TryAdd(line))
            {
                Interlocked.Increment(ref _droppedByQueue);
            }
        }
        catch (InvalidOperationException)
        {
            // The queue has already been completed by shutdown.
            // Shutdown is already draining; counting the loss is all that is left.
            Interlocked.Increment(ref _droppedByQueue);
        }
    }

    private void DrainLoop()
    {
        try
        {
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                WriteLine(line);
                ReportQueueDropsIfDrained();
            }
        }
        catch (Exception ex)
        {
            ReportOutOfBand(LogLevel.Error, "The Agent log writer thread stopped unexpectedly.", ex);
        }
        finally
        {
            // Catches drops counted after the last line was written, including lines refused once
            // shutdown completed the queue.
            ReportQueueDropsIfDrained();
            lock (_fileLock)
            {
                CloseFile();
            }
        }
    }

    private void WriteLine(string line)
    {
        lock (_fileLock)
        {
            try
            {
                EnsureOpen();

                // The cap is counted in encoded bytes, newline included, so "abc" costs 5 bytes
                // where the newline is two characters and 4 where it is one.
                var bytes = Utf8NoBom.GetBytes(line + Environment.NewLine);

                // Never split an entry across files. A single entry larger than
                // the cap still lands in a file of its own.
                if (_fileBytes > 0 && _fileBytes + bytes.Length > _options.MaxFileBytes)
                {
                    TryRotate();
                }

                // If the reopen inside TryRotate throws, it lands in the catch below and this line
                // is counted as dropped.
                _file!.Write(bytes, 0, bytes.Length);
                // Flushing each entry means a crash loses only what is still queued, not what this
                // stream has buffered.
                _file.Flush();
                _fileBytes += bytes.Length;
                OnWriteSucceeded();
            }
            catch (Exception ex)
            {
                OnWriteFailed(ex);
            }
        }
    }

    private void EnsureOpen()
    {
        if (_file is not null)
        {
            return;
        }

        var directory = Path.GetDirectoryName(_options.FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var info = new FileInfo(_options.FilePath);
        if (info.Exists && info.Length > _options.MaxFileBytes)
        {
            // Carried over from a previous run that exited before it could
            // rotate. Shift it now so a run stuck in a crash loop cannot grow
            // the active file without bound.
            ShiftArchives();
        }

        OpenActiveFile();
    }

    private void OpenActiveFile()
    {
        // A UTF-8 BOM is deliberately not written: a BOM at the start of the
        // active file would be the first bytes of a merged read of that file
        // and several archives.
        _file = new FileStream(
            _options.FilePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite);

        // Append mode resumes after the previous run's bytes, so the size cap applies across
        // restarts.
        _fileBytes = _file.Length;
    }

    private void TryRotate()
    {
        try
        {
            // The active file is moved by the shift, so the stream on it has to be closed first.
            CloseFile();
            ShiftArchives();
            OpenActiveFile();
            // Cleared on success so that a later rotation failure is reported again.
            _isRotationFailing = false;
        }
        catch (Exception ex)
        {
            if (!_isRotationFailing)
            {
                _isRotationFailing = true;
                ReportOutOfBand(
                    LogLevel.Error,
                    $"Cannot rotate the Agent log at {_options.FilePath}. Entries keep going to the active file.",
                    ex);
            }

            // _file is null only when the close succeeded but the shift or the open did not.
            if (_file is null)
            {
                // Rotation did not complete. Reopen in append mode rather than
                // truncating, so a failed shift cannot lose the active file.
                OpenActiveFile();
            }
        }
    }

    /// <summary>
    /// Hands the active file over to archive 1, pushing older archives up one
    /// slot and discarding the oldest once the retention count is reached.
    /// Every step ends with the path that the next open will use holding no
    /// existing file.
    /// </summary>
    private void ShiftArchives()
    {
        // With no retained archives, rotation simply deletes the active file.
        if (_options.RetainedFileCount == 0)
        {
            File.Delete(_options.FilePath);
            return;
        }

        var oldest = ArchivePath(_options.RetainedFileCount);
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }

        // Moving from the highest slot down fills each slot only after its contents have moved on.
        // With a count of 3: .3 is deleted, .2 goes to .3, .1 to .2, and the active file to .1.
        for (var index = _options.RetainedFileCount - 1; index >= 1; index--)
        {
            var from = ArchivePath(index);
            if (File.Exists(from))
            {
                // overwrite: true cannot hurt, the destination slot is free by
                // the time this runs, and it keeps the step retry safe.
                File.Move(from, ArchivePath(index + 1), overwrite: true);
            }
        }

        if (File.Exists(_options.FilePath))
        {
            File.Move(_options.FilePath, ArchivePath(1), overwrite: true);
        }
    }

    private string ArchivePath(int index)
    {
        var directory = Path.GetDirectoryName(_options.FilePath) ?? string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(_options.FilePath);
        var extension = Path.GetExtension(_options.FilePath);
        // "logs/agent.log" with index 2 gives "logs/agent.2.log".
        return Path.Combine(directory, $"{fileName}.{index}{extension}");
    }

    private void CloseFile()
    {
        if (_file is null)
        {
            return;
        }

        try
        {
            _file.Flush();
            _file.Dispose();
        }
        finally
        {
            // Reset even if Flush or Dispose throws, so the next write reopens instead of reusing
            // a broken stream.
            _file = null;
            _fileBytes = 0L;
        }
    }

    private void OnWriteFailed(Exception ex)
    {
        Interlocked.Increment(ref _droppedByFailure);

        if (_isFailing)
        {
            // Report once per incident. Writing a report would only produce
            // more failed writes to report in turn.
            return;
        }

        _isFailing = true;
        // Closing makes the next write attempt a fresh open through EnsureOpen.
        CloseFile();
        ReportOutOfBand(
            LogLevel.Error,
            $"Cannot write the Agent log at {_options.FilePath}. Entries are being counted until it recovers.",
            ex);
    }

    private void OnWriteSucceeded()
    {
        if (!_isFailing)
        {
            return;
        }

        _isFailing = false;
        var lost = Interlocked.Exchange(ref _droppedByFailure, 0);
        ReportOutOfBand(
            LogLevel.Warning,
            $"The Agent log recovered. {lost} entries were lost while it was unavailable.",
            exception: null);
    }

    /// <summary>
    /// When the queue has run dry after shedding load, report the shed count.
    /// Reporting after the drain keeps the report itself out of the queue that
    /// just overflowed.
    /// </summary>
    private void ReportQueueDropsIfDrained()
    {
        if (_queue.Count > 0)
        {
            return;
        }

        // Exchange reads and clears in one step, so drops counted by Enqueue on other threads in
        // between are not lost.
        var dropped = Interlocked.Exchange(ref _droppedByQueue, 0);
        if (dropped == 0)
        {
            return;
        }

        // Written directly rather than queued, so the report cannot itself be dropped by a full
        // queue.
        WriteLine(FileLogger.FormatLine(
            DateTime.Now,
            LogLevel.Warning,
            WriterCategory,
            $"Dropped {dropped} log entries because the writer queue was full.",
            exception: null));
    }

    private void ReportOutOfBand(LogLevel level, string message, Exception? exception)
    {
        var reporter = _failureReporter;
        if (reporter is null)
        {
            WriteToStandardError(message, exception);
            return;
        }

        // The reporter may route back into this writer's file logger; the thread-static flag lets
        // it recognise this thread and step aside.
        _reportingFailure = true;
        try
        {
            reporter.Log(level, exception, "{Message}", message);
        }
        catch (Exception reportException)
        {
            WriteToStandardError(message, exception);
            WriteToStandardError("Reporting the Agent log failure also failed.", reportException);
        }
        finally
        {
            _reportingFailure = false;
        }
    }

    private static void WriteToStandardError(string message, Exception? exception)
    {
        try
        {
            Console.Error.WriteLine(exception is null ? message : $"{message}{Environment.NewLine}{exception}");
        }
        catch (IOException)
        {
            // No visible channel is usable. Losing this report is preferable to
            // taking the host down with it.
        }
    }

    public void Dispose()
    {
        // Makes Dispose run its body only once, whichever threads call it.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Completing the queue ends GetConsumingEnumerable once it is empty, letting DrainLoop
            // run its finally block and exit.
            _queue.CompleteAdding();

            // The drain is bounded by the queue capacity and a handful of
            // writes. Waiting is what keeps the final shutdown entries instead
            // of losing whatever was still queued.
            if (!_writerThread.Join(TimeSpan.FromSeconds(5)))
            {
                WriteToStandardError("The Agent log writer did not finish draining before shutdown.", exception: null);
            }
        }
        catch (Exception ex)
        {
            WriteToStandardError("Failed to drain the Agent log on shutdown.", ex);
        }
        finally
        {
            // If the join timed out, the writer may still be mid-write; the lock waits for that
            // write before closing.
            lock (_fileLock)
            {
                CloseFile();
            }

            // The queue is disposed only once nothing can still be consuming from it.
            if (!_writerThread.IsAlive)
            {
                _queue.Dispose();
            }
        }
    }
}
