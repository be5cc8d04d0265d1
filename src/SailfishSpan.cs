using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EldaZo;

/// <summary>
/// One function span: started around a call, it becomes the context's parent span, and on End it
/// sends CollectFunctionSpans with the captured arguments, return value and timing. Settings come
/// from the .sailfish file (or the environment) and are overridden by the request's override header.
/// </summary>
public sealed class SailfishSpan : IDisposable
{
    private static readonly SailfishSpan Noop = new();

    private readonly SailfishConfig? _config;
    private readonly SailfishContext? _context;
    private readonly string _spanId = "";
    private readonly string? _previousParentSpanId;
    private readonly string _functionName = "";
    private readonly string _filePath = "";
    private readonly string _arguments = "{}";
    private readonly bool _captureReturn;
    private readonly int _retLimitBytes;
    private readonly bool _parseJson;
    private readonly long _startTimeNs;
    private readonly Stopwatch? _stopwatch;
    private object? _returnValue;
    private int _ended;

    /// <summary>True when nothing is recorded; every method then does nothing.</summary>
    public bool IsNoop => _config == null;

    private SailfishSpan() { }

    private SailfishSpan(SailfishConfig config, string functionName, string filePath, string arguments,
        bool captureReturn, int retLimitBytes, bool parseJson)
    {
        _config = config;
        _functionName = functionName;
        _filePath = filePath;
        _arguments = arguments;
        _captureReturn = captureReturn;
        _retLimitBytes = retLimitBytes;
        _parseJson = parseJson;
        _spanId = Guid.NewGuid().ToString();
        _context = SailfishContext.GetOrCreate();
        _previousParentSpanId = _context.ParentSpanId;
        _context.ParentSpanId = _spanId;
        _startTimeNs = long.Parse(SailfishNtpClient.Instance.GetUtcTimeMsString()) * 1_000_000;
        _stopwatch = Stopwatch.StartNew();
    }

    public static SailfishSpan Start(string functionName, string filePath, int argumentsLength = 0,
        Dictionary<string, object?>? arguments = null)
    {
        var config = SailfishVeritas.Config;
        if (config == null || !config.FuncSpanEnable) return Noop;

        var parsed = SailfishContext.GetParsedOverride();
        if (parsed?.IsCaptureSuppressed() == true || SailfishContext.GetSuppressChildren()) return Noop;

        var settings = FuncspanConfigLoader.Instance?.Resolve(filePath, functionName, config)
                       ?? FuncspanConfig.FromEnvConfig(config);
        // The override header's fields win over the file and environment settings.
        var captureArgs = parsed?.CaptureArgs ?? settings.CaptureArguments;
        var captureReturn = parsed?.CaptureReturn ?? settings.CaptureReturnValue;
        var argLimit = parsed?.ArgLimitBytes ?? settings.ArgLimitBytes;
        var retLimit = parsed?.RetLimitBytes ?? settings.ReturnLimitBytes;
        var sampling = parsed?.SamplingEnabled ?? settings.EnableSampling;
        var sampleRate = parsed?.SampleRate ?? settings.SampleRate;
        var parseJson = parsed?.ParseJson ?? settings.ParseJsonStrings;

        if (sampling && Random.Shared.NextDouble() >= sampleRate) return Noop;

        var serialized = captureArgs ? SerializeMap(arguments, argLimit, parseJson) : "{}";
        var span = new SailfishSpan(config, functionName, filePath, serialized, captureReturn, retLimit, parseJson);
        // An override-marked span deposits its arguments for the adoption site, keyed by its id.
        if (parsed != null)
            SailfishContext.StoreCapturedLocals(span._spanId, serialized);
        return span;
    }

    public void SetReturnValue(object? value)
    {
        if (IsNoop) return;
        _returnValue = value;
    }

    /// <summary>Stores the locals so an exception captured while this span is current carries them.</summary>
    public void SetLocals(Dictionary<string, object?> locals)
    {
        if (IsNoop) return;
        SailfishContext.StoreCapturedLocals(_spanId, SerializeMap(locals, int.MaxValue, _parseJson));
    }

    /// <summary>Sends the span once and puts the previous parent span back.</summary>
    public void End()
    {
        if (IsNoop || Interlocked.Exchange(ref _ended, 1) == 1) return;
        var durationNs = _stopwatch!.Elapsed.Ticks * 100;
        _context!.ParentSpanId = _previousParentSpanId;

        var variables = new Dictionary<string, object?>
        {
            ["sessionId"] = _context.SessionId,
            ["parentSpanId"] = _previousParentSpanId,
            ["library"] = SailfishConfig.Library,
            ["version"] = SailfishConfig.Version,
            ["spanId"] = _spanId,
            ["filePath"] = _filePath,
            ["lineNumber"] = 0,
            ["columnNumber"] = 0,
            ["functionName"] = _functionName,
            ["arguments"] = _arguments,
            ["returnValue"] = _captureReturn ? SerializeValue(_returnValue, _retLimitBytes, _parseJson) : null,
            ["startTimeNs"] = _startTimeNs.ToString(),
            ["durationNs"] = durationNs.ToString()
        };
        SailfishTransmitter.Enqueue("CollectFunctionSpans", Mutations.CollectFunctionSpans,
            SailfishTransmitter.MergeVariables(_config!, variables));
    }

    public void Dispose() => End();

    /// <summary>The value unchanged within limitBytes of UTF-8, else its longest prefix that fits
    /// without splitting a character.</summary>
    public static string TruncateIfNeeded(string value, int limitBytes)
    {
        if (Encoding.UTF8.GetByteCount(value) <= limitBytes) return value;
        var length = 0;
        var bytes = 0;
        while (length < value.Length)
        {
            var step = char.IsSurrogatePair(value, length) ? 2 : 1;
            var size = Encoding.UTF8.GetByteCount(value.AsSpan(length, step));
            if (bytes + size > limitBytes) break;
            bytes += size;
            length += step;
        }
        return value[..length];
    }

    private static string SerializeMap(Dictionary<string, object?>? map, int limitBytes, bool parseJson)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (name, value) in map ?? new Dictionary<string, object?>())
            {
                writer.WritePropertyName(name);
                writer.WriteRawValue(SerializeValue(value, limitBytes, parseJson));
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The value as JSON; a string that is itself JSON stays as it is when parseJson is on, a value
    /// that cannot be serialized becomes its ToString(), and JSON past the limit goes in cut, as a
    /// string.
    /// </summary>
    private static string SerializeValue(object? value, int limitBytes, bool parseJson)
    {
        string json;
        if (parseJson && value is string text && FuncspanConfigLoader.TryParseJson(text))
            json = text;
        else
        {
            try { json = JsonSerializer.Serialize(value); }
            catch { json = JsonSerializer.Serialize(value?.ToString()); }
        }
        var cut = TruncateIfNeeded(json, limitBytes);
        return cut.Length == json.Length ? json : JsonSerializer.Serialize(cut);
    }
}
