/*
 * Logging provider whose loggers format each message, mask credentials through CredentialRedactor,
 * and queue a timestamped line into a bounded channel. A single background task started in the
 * constructor drains that channel: it echoes each line to optional console writers and appends it
 * to a log file that rotates into numbered archives by size. Loggers only enqueue, so logging
 * never waits on disk. Dispose completes the channel and blocks until the writer has flushed what
 * was queued.
 */
using System.Linq;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ObleFen.Net.Diagnostics;

public sealed class ClientLogProvider : Microsoft.Extensions.Logging.ILoggerProvider, System.IDisposable
{
    /// <summary>
    /// Holds at most 4096 lines; when full, the oldest is discarded, so TryWrite never fails for
    /// lack of room while the channel is open.
    /// </summary>
    private readonly Channel<(Microsoft.Extensions.Logging.LogLevel Level, string Text)> _lines =
        Channel.CreateBounded<(Microsoft.Extensions.Logging.LogLevel Level, string Text)>(
            new BoundedChannelOptions(4096) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    private readonly System.Threading.Tasks.Task _writer;
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _archiveCount;
    private readonly System.IO.TextWriter? _standardOutput;
    private readonly System.IO.TextWriter? _standardError;

    /// <summary>
    /// macOS uses ~/Library/Logs, Windows uses local app data, and others use XDG_STATE_HOME,
    /// falling back to ~/.local/state when that is unset or empty.
    /// </summary>
    public static string DefaultPath
    {
        get
        {
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (System.OperatingSystem.IsMacOS())
                return System.IO.Path.Combine(home, "Library/Logs/FENVOFEN", "client.log");
            if (System.OperatingSystem.IsWindows())
                return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "FENVOFEN", "logs", "client.log");
            var state = System.Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            return System.IO.Path.Combine(string.IsNullOrEmpty(state) ? System.IO.Path.Combine(home, ".local", "state") : state, "FENVOFEN", "logs", "client.log");
        }
    }

    public ClientLogProvider(
        string? path = null,
        long maxBytes = 2 * 1024 * 1024,
        int archiveCount = 3,
        System.IO.TextWriter? standardOutput = null,
        System.IO.TextWriter? standardError = null)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(archiveCount);
        _path = path ?? DefaultPath;
        _maxBytes = maxBytes;
        _archiveCount = archiveCount;
        _standardOutput = standardOutput;
        _standardError = standardError;
        // The writer runs from construction on, so lines logged before any file exists still get
        // written.
        _writer = System.Threading.Tasks.Task.Run(WriteLinesAsync);
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// After completion, ReadAllAsync still yields queued entries before ending; later TryWrite
    /// calls return false and their lines are lost.
    /// </summary>
    public void Dispose()
    {
        _lines.Writer.TryComplete();
        _writer.GetAwaiter().GetResult();
    }

    private async System.Threading.Tasks.Task WriteLinesAsync()
    {
        // One IO or access failure stops file output for the provider's lifetime, while console
        // echo continues.
        var fileAvailable = true;
        await foreach (var entry in _lines.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // Warning and above go to the error writer, everything else to the output writer; a
            // null writer is skipped.
            System.IO.TextWriter? console = entry.Level >= Microsoft.Extensions.Logging.LogLevel.Warning ? _standardError : _standardOutput;
            if (console is not null)
                await console.WriteLineAsync(entry.Text).ConfigureAwait(false);
            if (!fileAvailable) continue;
            try
            {
                // GetFullPath lets a bare file name resolve to the working directory.
                var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!;
                System.IO.Directory.CreateDirectory(directory);
                // Rotation happens before writing when the size plus the entry's UTF-8 bytes
                // (newline excluded) exceeds the limit. With 2 MiB = 2,097,152, a 2,097,100-byte
                // file and a 100-byte entry give 2,097,200, so it rotates. An entry larger than
                // the limit is still appended to the new empty file.
                if (System.IO.File.Exists(_path) &&
                    new System.IO.FileInfo(_path).Length + System.Text.Encoding.UTF8.GetByteCount(entry.Text) > _maxBytes)
                {
                    var oldest = _path + "." + _archiveCount;
                    System.IO.File.Delete(oldest);
                    // With archiveCount 3: delete .3, move .2 to .3, then .1 to .2, then the live
                    // file to .1; with 1 the loop is skipped.
                    for (var i = _archiveCount - 1; i >= 1; i--)
                    {
                        var source = _path + "." + i;
                        if (System.IO.File.Exists(source)) System.IO.File.Move(source, _path + "." + (i + 1), overwrite: true);
                    }
                    System.IO.File.Move(_path, _path + ".1", overwrite: true);
                }
                // The file is opened and closed for each entry.
                await System.IO.File.AppendAllTextAsync(_path, entry.Text + System.Environment.NewLine).ConfigureAwait(false);
            }
            catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
            {
                fileAvailable = false;
                // Only the exception type is printed, keeping paths and messages out of the
                // console.
                await (_standardError ?? System.Console.Error).WriteLineAsync($"Client log unavailable ({error.GetType().Name}).").ConfigureAwait(false);
            }
        }
    }

    private sealed class FileLogger(ClientLogProvider owner, string category) : Microsoft.Extensions.Logging.ILogger
    {
        public System.IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace are dropped here before any formatting work.
        /// </summary>
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => logLevel >= Microsoft.Extensions.Logging.LogLevel.Information;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, System.Exception? exception, System.Func<TState, System.Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var text = CredentialRedactor.Format(state, exception, formatter);
            // The returned bool is ignored, so lines logged after Dispose vanish silently.
            owner._lines.Writer.TryWrite((logLevel, $"{System.DateTimeOffset.UtcNow:O} {logLevel} {category}: {text}"));
        }
    }
}

public static partial class CredentialRedactor
{
    /// <summary>
    /// Structured state carries its template as a final "{OriginalFormat}" pair. When any other key
    /// matches a credential name, the remaining values are copied, with matches replaced, and the
    /// template is re-rendered through MessageRenderer. For example, "Login {User} {Password}" with
    /// ("u1", "x") gives "Login u1 [REDACTED]".
    /// </summary>
    internal static string Format<TState>(TState state, System.Exception? exception, System.Func<TState, System.Exception?, string> formatter)
    {
        string text;
        if (state is System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, object?>> fields &&
            fields.Count > 0 && fields[^1].Key == "{OriginalFormat}" && fields[^1].Value is string template &&
            fields.Any(field => IsCredential(field.Key)))
        {
            var values = new object?[fields.Count - 1];
            for (var i = 0; i < values.Length; i++)
                values[i] = IsCredential(fields[i].Key) ? "[REDACTED]" : fields[i].Value;
            var renderer = new MessageRenderer();
            renderer.LogInformation(template, values);
            text = renderer.Text;
        }
        else
        {
            // The exception is passed as null because ExceptionText appends its own redacted form
            // below.
            text = formatter(state, null);
        }
        if (exception is not null)
            // ToString can expose exception.Data values, which this provider
            // does not fully inspect, and constructor parameter values.
            text += System.Environment.NewLine + ExceptionText(exception);
        // The textual filters also run over the rendered exception and stack trace.
        return Redact(text);
    }

    /// <summary>
    /// Messages are replaced with [REDACTED], keeping only type names. Nesting follows
    /// InnerExceptions for aggregates and InnerException otherwise, each level prefixed with "
    /// ---&gt; ".
    /// </summary>
    private static string ExceptionText(System.Exception error)
    {
        var text = $"{error.GetType().FullName}: [REDACTED]";
        if (error is System.AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions) text += System.Environment.NewLine + " ---> " + ExceptionText(inner);
        }
        else if (error.InnerException is { } inner)
        {
            text += System.Environment.NewLine + " ---> " + ExceptionText(inner);
        }
        // For an exception that was never thrown, the trace is empty and is omitted.
        var stackTrace = new System.Diagnostics.StackTrace(error, fNeedFileInfo: true).ToString();
        if (stackTrace.Length > 0) text += System.Environment.NewLine + stackTrace;
        return text;
    }

    /// <summary>
    /// Case-insensitive substring match, so keys like "TokenCount" or "AuthorizationHeader" also
    /// count.
    /// </summary>
    public static bool IsCredential(string key) => CredentialKey().IsMatch(key);

    public static string Redact(string text) =>
        // A best-effort textual filter for assignments and bearer tokens.
        // Assignment branches require a credential key; unknown quoted keys
        // are not considered credential evidence by that branch.
        Bearer().Replace(Assignment().Replace(text, "$1[REDACTED]"), "$1[REDACTED]");

    [System.Text.RegularExpressions.GeneratedRegex("(?i)password|passwd|token|authorization|secret")]
    private static partial System.Text.RegularExpressions.Regex CredentialKey();
    /// <summary>
    /// Group 1 keeps the key and separator, so "password=abc;" becomes "password=[REDACTED];". The
    /// value ends at a closing quote (backslash escapes honoured inside double quotes) or,
    /// unquoted, at whitespace, a comma, a semicolon or a brace.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)((?:\"|')?(?:password|passwd|(?:refresh[_-]?|access[_-]?)?token|secret)(?:\"|')?\\s*[:=]\\s*)(?:\"(?:\\\\.|[^\"\\\\])*\"|'[^']*'|[^\\s,;}]+)")]
    private static partial System.Text.RegularExpressions.Regex Assignment();
    /// <summary>
    /// "Authorization: Bearer abc" becomes "Authorization: Bearer [REDACTED]".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)(\\bBearer\\s+)[^\\s,;]+")]
    private static partial System.Text.RegularExpressions.Regex Bearer();

    private sealed class MessageRenderer : Microsoft.Extensions.Logging.ILogger
    {
        public string Text { get; private set; } = "";
        public System.IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Always enabled, so LogInformation is sure to reach Log and set Text.
        /// </summary>
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, System.Exception? exception, System.Func<TState, System.Exception?, string> formatter) =>
            Text = formatter(state, exception);
    }
}
