/*
 * Captures exceptions and queues each one as a CollectExceptions mutation for the transmitter.
 * Exceptions come from direct callers or, once Install has subscribed, from unhandled and
 * unobserved task exceptions. CaptureException hashes the exception's type and call path and drops
 * repeats seen within five seconds through the shared ExceptionDeduplicator. It then builds frames
 * for the exception and a flattened list of its inner causes, and serializes them into traceJson.
 * A per-context guard flag stops a capture from re-entering itself on the same context. The
 * configuration comes from Install, or from the global one when Install has not run.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EldaZo;

/// <summary>
/// Hooks into AppDomain.UnhandledException and TaskScheduler.UnobservedTaskException
/// to auto-capture exceptions and send them to Sailfish.
/// </summary>
public static class SailfishExceptionHandler
{
    /// <summary>
    /// Set by Install; while null, CaptureException uses the global configuration instead.
    /// </summary>
    private static SailfishConfig? _config;
    /// <summary>
    /// Shared by every capture, so repeats are recognized across threads and across both event
    /// sources.
    /// </summary>
    private static readonly ExceptionDeduplicator _deduplicator = new();
    private static bool _installed;

    internal static void Install(SailfishConfig config)
    {
        // Only the first call takes effect; later calls keep the first configuration and add no
        // second pair of handlers.
        if (_installed) return;
        _config = config;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        _installed = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object; anything that is not an Exception is not reported.
        if (e.ExceptionObject is Exception ex)
            CaptureException(ex, wasCaught: false);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Both event paths report wasCaught as false, while direct callers default to true.
        CaptureException(e.Exception, wasCaught: false);
    }

    /// <summary>Serialize and transmit an exception.</summary>
    public static void CaptureException(Exception ex, bool wasCaught = true)
    {
        // Install's configuration wins; if neither it nor the global one is set, nothing is
        // captured.
        var config = _config ?? SailfishVeritas.Config;
        if (config == null) return;

        var ctx = SailfishContext.Current;
        // A nested capture on a context whose guard is set below returns at once; with no context
        // the guard is not applied at all.
        if (ctx?.ExceptionGuard == true) return;

        if (ctx != null) ctx.ExceptionGuard = true;

        try
        {
            var traceHash = ComputeTraceHash(ex);
            // Returning here still passes through finally, so the guard is cleared.
            if (_deduplicator.IsDuplicate(traceHash)) return;

            // Check if exception local capture is enabled
            var captureLocals = config.ExceptionCaptureLocals;
            // A parsed override replaces the config setting entirely: if it is disabled, local
            // capture is off; otherwise its CaptureArgs value decides, even when that is false and
            // the config says true.
            var parsed = SailfishContext.GetParsedOverride();
            if (parsed != null)
            {
                if (!parsed.EldaZoEnabled) captureLocals = false;
                else captureLocals = parsed.CaptureArgs;
            }

            // Merge captured locals when local capture is on
            var mergedLocals = captureLocals ? SailfishContext.GetCapturedLocals() : null;
            // Both calls get the same depth and locals settings, so each cause carries frames
            // built the same way as the top exception's.
            var frames = ExtractFrames(ex, config.ExceptionStackDepth, captureLocals: captureLocals, capturedLocals: mergedLocals);
            var causes = ExtractCauses(ex, config.ExceptionStackDepth, captureLocals: captureLocals, capturedLocals: mergedLocals);

            var traceObj = new Dictionary<string, object>
            {
                ["frames"] = frames
            };
            // The causes key is left out when there are no inner exceptions, so readers of
            // traceJson must treat it as optional.
            if (causes.Count > 0)
                traceObj["causes"] = causes;
            var traceJson = JsonSerializer.Serialize(traceObj);

            var variables = new Dictionary<string, object?>
            {
                ["sessionId"] = SailfishContext.GetSessionId(),
                ["exceptionMessage"] = ex.Message,
                ["wasCaught"] = wasCaught,
                ["traceJson"] = traceJson,
                ["traceHash"] = traceHash,
                ["reentrancyGuardPreactive"] = false,
                ["library"] = SailfishConfig.Library,
                ["version"] = SailfishConfig.Version,
                ["isFromLocalService"] = true,
                ["parentSpanId"] = SailfishContext.GetParentSpanId()
            };

            SailfishTransmitter.Enqueue("CollectExceptions",
                "mutation CollectExceptions(\n  $apiKey: String!,\n  $serviceUuid: String!,\n  $sessionId: String!,\n  $exceptionMessage: String!,\n  $wasCaught: Boolean!,\n  $traceJson: String!,\n  $traceHash: String,\n  $reentrancyGuardPreactive: Boolean!,\n  $library: String!,\n  $timestampMs: String!,\n  $version: String!,\n  $isFromLocalService: Boolean!,\n  $parentSpanId: String\n) {\n  collectExceptions(\n    apiKey: $apiKey,\n    serviceUuid: $serviceUuid,\n    sessionId: $sessionId,\n    exceptionMessage: $exceptionMessage,\n    wasCaught: $wasCaught,\n    traceJson: $traceJson,\n    traceHash: $traceHash,\n    reentrancyGuardPreactive: $reentrancyGuardPreactive,\n    library: $library,\n    timestampMs: $timestampMs,\n    version: $version,\n    isFromLocalService: $isFromLocalService,\n    parentSpanId: $parentSpanId\n  )\n}",
                SailfishTransmitter.MergeVariables(config, variables));
        }
        finally
        {
            // The guard is reset only here, so every exit after it was set releases it, including
            // the duplicate return and any exception thrown while building the payload.
            if (ctx != null) ctx.ExceptionGuard = false;
        }
    }

    /// <summary>
    /// Returns up to maxDepth frames, innermost first as StackTrace orders them; a depth of zero or
    /// less gives an empty list because the loop never runs.
    /// </summary>
    private static List<Dictionary<string, object>> ExtractFrames(
        Exception ex,
        int maxDepth,
        bool captureLocals = false,
        Dictionary<string, string>? capturedLocals = null)
    {
        var frames = new List<Dictionary<string, object>>();
        // fNeedFileInfo requests file, line and column, which are only known when symbol files are
        // present; otherwise the file is null and line and column are 0.
        var st = new StackTrace(ex, fNeedFileInfo: true);
        var frameCount = Math.Min(st.FrameCount, maxDepth);

        for (int i = 0; i < frameCount; i++)
        {
            var frame = st.GetFrame(i);
            if (frame == null) continue;

            var method = frame.GetMethod();
            var fileName = frame.GetFileName();
            var lineNumber = frame.GetFileLineNumber();
            var colNumber = frame.GetFileColumnNumber();
            // Example: method Save on type Shop.Orders gives "Shop.Orders.Save"; a method with no
            // declaring type gives ".Save".
            var functionName = method != null
                ? (method.DeclaringType?.FullName + "." + method.Name)
                : "<unknown>";

            string? codeLine = null;
            if (fileName != null && lineNumber > 0)
            {
                try
                {
                    // The whole source file is read again for each frame that has one, and line
                    // numbers are 1-based, hence the minus one; a missing or unreadable file
                    // leaves code null.
                    var lines = File.ReadAllLines(fileName);
                    if (lineNumber <= lines.Length)
                        codeLine = lines[lineNumber - 1].TrimEnd();
                }
                catch { }
            }

            var frameDict = new Dictionary<string, object>
            {
                ["file"] = fileName ?? "<unknown>",
                ["line"] = lineNumber,
                ["column"] = colNumber,
                ["functionName"] = functionName,
                ["code"] = codeLine
            };

            // Add method parameters from reflection metadata
            if (captureLocals && method != null)
            {
                try
                {
                    // Only parameter names and type names come from reflection here; argument
                    // values are not available from a stack frame.
                    var parameters = method.GetParameters();
                    if (parameters.Length > 0)
                    {
                        var paramList = new List<Dictionary<string, string>>();
                        foreach (var p in parameters)
                        {
                            paramList.Add(new Dictionary<string, string>
                            {
                                ["name"] = p.Name ?? "<unknown>",
                                ["type"] = p.ParameterType.Name
                            });
                        }
                        frameDict["parameters"] = paramList;
                    }
                }
                catch { }
            }

            // Merge captured local values for this specific frame
            if (capturedLocals != null)
            {
                var spanId = SailfishContext.GetParentSpanId();
                // The lookup key is the current parent span ID, which does not change from frame
                // to frame, so when an entry exists every frame in the list gets the same parsed
                // locals.
                if (spanId != null && capturedLocals.TryGetValue(spanId, out var localsJson))
                {
                    frameDict["locals"] = JsonSerializer.Deserialize<JsonElement>(localsJson);
                }
            }

            frames.Add(frameDict);
        }

        return frames;
    }

    /// <summary>
    /// Flattens the inner exceptions into one list, each entry with its own message, full type name
    /// and frames.
    /// </summary>
    private static List<Dictionary<string, object>> ExtractCauses(
        Exception ex,
        int maxDepth,
        bool captureLocals = false,
        Dictionary<string, string>? capturedLocals = null)
    {
        var causes = new List<Dictionary<string, object>>();
        // For an AggregateException, every entry of InnerExceptions is walked, followed by that
        // entry's InnerException chain. Example: an aggregate of A (wrapping B) and C yields
        // causes A, B, C.
        if (ex is AggregateException agEx)
        {
            foreach (var inner in agEx.InnerExceptions)
            {
                causes.Add(new Dictionary<string, object>
                {
                    ["exceptionMessage"] = inner.Message,
                    ["exceptionType"] = inner.GetType().FullName,
                    ["frames"] = ExtractFrames(inner, maxDepth, captureLocals, capturedLocals)
                });
                // Walk inner exceptions of aggregate inner exceptions
                var current = inner.InnerException;
                while (current != null)
                {
                    causes.Add(new Dictionary<string, object>
                    {
                        ["exceptionMessage"] = current.Message,
                        ["exceptionType"] = current.GetType().FullName,
                        ["frames"] = ExtractFrames(current, maxDepth, captureLocals, capturedLocals)
                    });
                    current = current.InnerException;
                }
            }
        }
        else
        {
            // Other exceptions follow the single InnerException chain; an exception with no inner
            // exception gives an empty list.
            var current = ex.InnerException;
            while (current != null)
            {
                causes.Add(new Dictionary<string, object>
                {
                    ["exceptionMessage"] = current.Message,
                    ["exceptionType"] = current.GetType().FullName,
                    ["frames"] = ExtractFrames(current, maxDepth, captureLocals, capturedLocals)
                });
                current = current.InnerException;
            }
        }
        return causes;
    }

    /// <summary>
    /// Builds a key from the exception type and each frame's declaring type and method name,
    /// leaving out messages, files and line numbers. The same failure path therefore hashes alike
    /// even when the message text differs. Example key:
    /// "System.InvalidOperationException|Shop.Orders.Save|Shop.Api.Post".
    /// </summary>
    private static string ComputeTraceHash(Exception ex)
    {
        var st = new StackTrace(ex, fNeedFileInfo: false);
        var sb = new StringBuilder();
        sb.Append(ex.GetType().FullName);
        for (int i = 0; i < st.FrameCount; i++)
        {
            var m = st.GetFrame(i)?.GetMethod();
            if (m != null) sb.Append($"|{m.DeclaringType?.FullName}.{m.Name}");
        }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // SHA-256 gives 64 hex characters; they are lowercased and only the first 16, that is 64
        // bits, are kept.
        return Convert.ToHexString(bytes).ToLowerInvariant()[..16];
    }
}

/// <summary>
/// Reports whether a trace hash was seen within the last five seconds, remembering about 64 recent
/// new hashes through a ring buffer so the dictionary stays bounded.
/// </summary>
internal sealed class ExceptionDeduplicator
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(5);
    private const int BufferSize = 64;

    // Time-windowed dedup: track recent hashes with timestamps
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _seen = new();
    private readonly string?[] _ring = new string[BufferSize];
    private int _ringIndex;

    public bool IsDuplicate(string traceHash)
    {
        // Converts Stopwatch ticks to TimeSpan ticks of 100 ns each, so the difference below can
        // go straight into TimeSpan.FromTicks; Stopwatch time does not jump with wall-clock
        // changes.
        var now = (long)(Stopwatch.GetTimestamp() * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency));

        if (_seen.TryGetValue(traceHash, out var ts))
        {
            var elapsed = System.TimeSpan.FromTicks(now - ts);
            // A hit refreshes the timestamp, so a hash that keeps recurring at gaps under five
            // seconds stays suppressed. Example: hits at 0 s, 4 s and 8 s report the second and
            // third as duplicates.
            if (elapsed < Ttl) { _seen[traceHash] = now; return true; }
        }

        // A new or expired hash is recorded and also placed in the ring, and the hash that held
        // that slot before is dropped from the dictionary.
        _seen[traceHash] = now;
        // O(1) eviction via ring buffer
        int slot = (Interlocked.Increment(ref _ringIndex) % BufferSize + BufferSize) % BufferSize;
        var evicted = Interlocked.Exchange(ref _ring[slot], traceHash);
        if (evicted != null) _seen.TryRemove(evicted, out _);

        return false;
    }
}
