/*
 * Forwards entries written through Microsoft.Extensions.Logging to the transmitter as CollectLogs
 * mutations. The provider fixes one configuration and hands it to a logger per category. Each Log
 * call formats the message, drops it if it matches the ignore pattern, and prefixes the category.
 * It then appends any exception text and adds the source location from LineVariables. A
 * per-context guard flag drops any log written on that context while another is being sent.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace EldaZo;

/// <summary>
/// ILogger provider registered via builder.Logging.AddSailfishLogger().
/// </summary>
public sealed class SailfishLoggerProvider : ILoggerProvider
{
    private readonly SailfishConfig _config;

    public SailfishLoggerProvider(SailfishConfig? config = null)
    {
        // An explicit config wins, then the global one; with neither, construction throws, so the
        // provider cannot be created before setup.
        _config = config ?? SailfishVeritas.Config ??
            throw new InvalidOperationException("SailfishVeritas must be initialized before creating SailfishLoggerProvider, or pass config explicitly.");
    }

    public ILogger CreateLogger(string categoryName)
        => new SailfishLogger(categoryName, _config);

    public void Dispose() { }
}

internal sealed class SailfishLogger : ILogger
{
    private readonly string _categoryName;
    private readonly SailfishConfig _config;

    public SailfishLogger(string categoryName, SailfishConfig config)
    {
        _categoryName = categoryName;
        _config = config;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level but None passes; the only filtering inside this logger is the ignore pattern in
    /// Log.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var ctx = SailfishContext.Current;
        // Logs written on the same context while this one is being built and queued are dropped
        // instead of recursing.
        if (ctx?.LoggingGuard == true) return;
        if (ctx != null) ctx.LoggingGuard = true;

        try
        {
            var message = formatter(state, exception);

            // The pattern is tested against the formatted message alone, before the category
            // prefix and exception text are added.
            if (_config.LogIgnoreRegex != null && _config.LogIgnoreRegex.IsMatch(message))
                return;

            var level = MapLogLevel(logLevel);

            // Example: category "Shop.Orders" with message "Saved" gives "[Shop.Orders] Saved",
            // with the exception's ToString on a new line when there is one.
            var contents = exception != null
                ? $"[{_categoryName}] {message}\n{exception}"
                : $"[{_categoryName}] {message}";

            var variables = LineVariables(contents);
            variables["level"] = level;

            SailfishTransmitter.Enqueue("CollectLogs",
                "mutation CollectLogs(\n  $apiKey: String!,\n  $serviceUuid: String!,\n  $sessionId: String!,\n  $level: String!,\n  $contents: String!,\n  $reentrancyGuardPreactive: Boolean!,\n  $library: String!,\n  $timestampMs: String!,\n  $version: String!,\n  $parentSpanId: String,\n  $sourceFile: String,\n  $sourceLine: Int\n) {\n  collectLogs(\n    apiKey: $apiKey,\n    serviceUuid: $serviceUuid,\n    sessionId: $sessionId,\n    level: $level,\n    contents: $contents,\n    reentrancyGuardPreactive: $reentrancyGuardPreactive,\n    library: $library,\n    timestampMs: $timestampMs,\n    version: $version,\n    parentSpanId: $parentSpanId,\n    sourceFile: $sourceFile,\n    sourceLine: $sourceLine\n  )\n}",
                SailfishTransmitter.MergeVariables(_config, variables));
        }
        finally
        {
            if (ctx != null) ctx.LoggingGuard = false;
        }
    }

    /// <summary>
    /// The variables that CollectLogs and CollectPrintStatements share (they differ only by level),
    /// with the source file and line of the application code that called into the library.
    /// </summary>
    internal static Dictionary<string, object?> LineVariables(string contents)
    {
        string? sourceFile = null;
        int? sourceLine = default;
        try
        {
            // The first frame outside this library whose file path contains neither "EldaZo" nor
            // "Microsoft.Extensions.Logging" is taken as the caller; without PDBs both source
            // values stay null.
            var st = new System.Diagnostics.StackTrace(true);
            // Frames are checked from the innermost outward, so the first match is the nearest
            // caller outside this library and the logging framework.
            for (int i = 0; i < st.FrameCount; i++)
            {
                var frame = st.GetFrame(i);
                var file = frame?.GetFileName();
                if (file != null &&
                    frame!.GetMethod()?.DeclaringType?.Assembly != typeof(SailfishLogger).Assembly &&
                    !file.Contains("EldaZo") &&
                    !file.Contains("Microsoft.Extensions.Logging"))
                {
                    sourceFile = file;
                    sourceLine = frame?.GetFileLineNumber();
                    break;
                }
            }
        }
        catch { }

        return new Dictionary<string, object?>
        {
            ["sessionId"] = SailfishContext.GetSessionId(),
            ["contents"]  = contents,
            ["reentrancyGuardPreactive"] = false,
            ["library"]   = SailfishConfig.Library,
            ["version"]   = SailfishConfig.Version,
            ["parentSpanId"] = SailfishContext.GetParentSpanId(),
            ["sourceFile"]   = sourceFile,
            ["sourceLine"]   = sourceLine
        };
    }

    /// <summary>
    /// Maps to the level names sent in the mutation; Trace joins Debug, Critical joins Error, and
    /// any other value falls back to "info".
    /// </summary>
    private static string MapLogLevel(LogLevel level) => level switch
    {
        LogLevel.Trace or LogLevel.Debug => "debug",
        LogLevel.Information              => "info",
        LogLevel.Warning                  => "warn",
        LogLevel.Error or LogLevel.Critical => "error",
        _                                 => "info"
    };
}
