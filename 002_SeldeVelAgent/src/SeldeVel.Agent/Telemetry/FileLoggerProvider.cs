/*
 * Writes log entries to a file. Each call is formatted into one timestamped text entry and queued
 * on a LogFileWriter that every logger from this provider shares. The provider creates that writer
 * from the options and disposes it. The options set the file path, size limit, retained file count
 * and queue length.
 */
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly LogFileWriter _writer;

    public FileLoggerProvider(FileLoggerOptions options)
    {
        _writer = new LogFileWriter(options);
    }

    public LogFileWriter Writer => _writer;

    public ILogger CreateLogger(string categoryName)
    {
        // Each category gets its own lightweight logger, but all of them enqueue into the same
        // writer.
        return new FileLogger(_writer, categoryName);
    }

    public void Dispose()
    {
        _writer.Dispose();
    }
}

public sealed class FileLogger : ILogger
{
    private readonly LogFileWriter _writer;
    private readonly string _categoryName;

    public FileLogger(LogFileWriter writer, string categoryName)
    {
        _writer = writer;
        _categoryName = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        // Scopes are not supported, so scope data never appears in entries.
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // No level is filtered here; every call reaches Log.
        return true;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // While the writer is reporting a failure, nothing is queued, not even a formatting-error
        // entry.
        if (LogFileWriter.IsReportingFailure)
        {
            return;
        }

        var timestampLocal = DateTime.Now;
        string entry;
        try
        {
            entry = FormatLine(timestampLocal, logLevel, _categoryName, formatter(state, exception), exception);
        }
        catch (Exception failure)
        {
            // A throwing formatter is replaced by an Error entry carrying the formatter's
            // exception. The caller's original exception is left out.
            entry = FormatLine(
                timestampLocal,
                LogLevel.Error,
                _categoryName,
                "A log entry could not be formatted.",
                failure);
        }

        _writer.Enqueue(entry);
    }

    internal static string FormatLine(DateTime timestampLocal, LogLevel level, string category, string message, Exception? exception)
    {
        // For example, a Warning from category Agent at 14:03:07.042 gives "[yyyy-MM-dd
        // 14:03:07.042] [Warning] [Agent] message", with the date filled in. An exception follows
        // on new lines as its ToString text.
        var text = $"[{timestampLocal:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{category}] {message}";
        if (exception is not null)
        {
            text += Environment.NewLine + exception;
        }
        return text;
    }
}

public sealed class FileLoggerOptions
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public const int DefaultMaxFileBytes = 5 * 1024 * 1024;
    public const int DefaultRetainedFileCount = 3;
    public const int DefaultMaxQueuedEntries = 10000;

    /// <summary>
    /// FilePath defaults to empty and is handed to LogFileWriter without being checked here.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    public int MaxFileBytes { get; init; } = DefaultMaxFileBytes;
    public int RetainedFileCount { get; init; } = DefaultRetainedFileCount;
    public int MaxQueuedEntries { get; init; } = DefaultMaxQueuedEntries;
}
