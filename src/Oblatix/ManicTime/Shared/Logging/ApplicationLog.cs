/*
 * Writes every log line to one file, Server.log in the configured logs folder; ApplicationLog's
 * static methods and the framework loggers created by FileLoggerProvider both end in
 * FileLoggerWriter.Write. Until ApplicationLog.Initialize is called, its writes are dropped
 * without error.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes the server's log file, one line an entry, in the configured logs folder.
/// </summary>
public class FileLoggerWriter
{
    /// <summary>
    /// The lock is static, so every writer instance shares it and lines from different instances
    /// never interleave in the file.
    /// </summary>
    private static readonly object s_syncRoot = new();
    private readonly GlobalAppSettings _settings;

    public FileLoggerWriter(GlobalAppSettings settings)
    {
        _settings = settings;
    }

    public string FilePath => Path.Combine(_settings.GetSnapshot().LogsDir(), "Server.log");

    public void Write(string level, string category, string message)
    {
        // Each line reads like "yyyy-MM-dd HH:mm:ss.fff [Info] Application: message", with local
        // time formatted in the invariant culture.
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {category}: {message}{Environment.NewLine}";
        lock (s_syncRoot)
        {
            // The path is evaluated again on every write, and its folder is created if missing, so
            // the file follows whatever the settings snapshot gives at that moment.
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, line);
        }
    }
}

public static class ApplicationLog
{
    private static FileLoggerWriter? s_writer;

    public static void Initialize(FileLoggerWriter writer) => s_writer = writer;

    public static void WriteInfo(string message) => s_writer?.Write("Info", "Application", message);

    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));

    public static void WriteInfo(object logEntry) => WriteInfo(logEntry.ToString()!);

    public static void WriteError(Exception exception) => s_writer?.Write("Error", "Application", exception.ToString());
}

/// <summary>Hands the framework's log messages to the server's log file.</summary>
public sealed class FileLoggerProvider(FileLoggerWriter writer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(writer, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace messages are dropped; Information and above are written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // An exception is appended on its own line after the formatted message.
            writer.Write(logLevel.ToString(), category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}
