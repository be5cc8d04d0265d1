using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;

namespace EldaZo;

/// <summary>
/// Background HTTP telemetry transmitter. Buffers telemetry items in a
/// bounded channel and flushes batches to the server either on a timer or
/// when the batch size is reached.
///
/// The background task MUST yield to the synchronous caller immediately —
/// if the application thread calls Enqueue() then blocks on something else,
/// the background task should not delay it. Uses Task.Factory.StartNew with
/// LongRunning to guarantee a dedicated thread.
/// </summary>
public sealed class SailfishTransmitter : IDisposable
{
    /// <summary>
    /// Bounded at 4096 items with DropOldest, so a burst beyond that silently discards the oldest
    /// queued telemetry rather than blocking Enqueue or failing TryWrite.
    /// </summary>
    private readonly Channel<TransmitItem> _channel;
    private readonly CancellationTokenSource _cts = new();
    private readonly HttpClient _httpClient;
    private readonly string _endpoint;
    private readonly int _batchMax;
    private readonly int _flushMs;
    private readonly bool _gzipEnabled;
    private readonly bool _debug;
    private readonly bool _http2Enabled;
    private readonly Task _backgroundTask;
    private bool _disposed;

    /// <summary>
    /// Variables are held by reference until serialization on the background thread, so a caller
    /// that mutates its dictionary after Enqueue can change what is sent.
    /// </summary>
    internal record TransmitItem(string Query, Dictionary<string, object> Variables, string OperationName);

    // Singleton instance — only one transmitter per application.
    private static SailfishTransmitter? _instance;

    /// <summary>
    /// Only reachable through Init, which holds _lock; the background loop starts inside the
    /// constructor, so every field it reads must be assigned before the StartNew call.
    /// </summary>
    private SailfishTransmitter(SailfishConfig config)
    {
        _endpoint = config.GraphqlEndpoint;
        _batchMax = config.BatchMax;
        _flushMs = config.FlushMs;
        _gzipEnabled = config.GzipEnabled;
        _http2Enabled = config.Http2Enabled;
        _debug = config.Debug;

        // SingleReader holds because only RunAsync reads; SingleWriter is false because Enqueue
        // may be called from any application thread.
        _channel = Channel.CreateBounded<TransmitItem>(new BoundedChannelOptions(4096)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        // Shared HttpClient with connection pooling
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromMilliseconds(config.ConnectTimeoutMs),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            MaxConnectionsPerServer = 20
        };

        // TotalTimeoutMs bounds the whole SendAsync call, while ConnectTimeoutMs above bounds only
        // connection setup.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(config.TotalTimeoutMs)
        };

        // Background task on a dedicated thread — MUST NOT block the caller.
        // Task.Factory.StartNew with LongRunning ensures a dedicated thread.
        _backgroundTask = Task.Factory.StartNew(
            () => RunAsync(_cts.Token),
            _cts.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// The first config wins: later calls return the existing instance and ignore their argument
    /// until Dispose clears _instance.
    /// </summary>
    internal static SailfishTransmitter Init(SailfishConfig config)
    {
        lock (_lock)
        {
            _instance ??= new SailfishTransmitter(config);
            return _instance;
        }
    }

    internal static SailfishTransmitter? Instance => _instance;

    /// <summary>
    /// Enqueue a telemetry mutation for background transmission.
    /// This returns immediately — the caller is never blocked.
    /// </summary>
    public static void Enqueue(string operationName, string query, Dictionary<string, object> variables)
    {
        // Read into a local once so the null and disposed checks and the write all apply to the
        // same instance even if Dispose runs concurrently.
        var transmitter = _instance;
        if (transmitter is null || transmitter._disposed)
            return;

        // With DropOldest, TryWrite on a bounded channel succeeds while the writer is open, so
        // this branch is mainly reached after Dispose has completed the writer.
        if (!transmitter._channel.Writer.TryWrite(new TransmitItem(query, variables, operationName)))
        {
            if (transmitter._debug)
                Console.Error.WriteLine($"[eldazo] Transmit channel full, dropping {operationName}");
        }
    }

    /// <summary>Build default variables injected into every mutation.</summary>
    internal static Dictionary<string, object> GetDefaultVariables(SailfishConfig config)
    {
        return new Dictionary<string, object>
        {
            ["apiKey"] = config.ApiKey,
            ["serviceUuid"] = config.ServiceUuid,
            ["timestampMs"] = SailfishNtpClient.Instance.GetUtcTimeMsString()
        };
    }

    /// <summary>
    /// Keys in additional overwrite the defaults, and null values are stored as-is and serialize as
    /// JSON null for optional GraphQL variables.
    /// </summary>
    internal static Dictionary<string, object> MergeVariables(SailfishConfig config, Dictionary<string, object?> additional)
    {
        var vars = GetDefaultVariables(config);
        foreach (var (key, value) in additional)
            vars[key] = value!;
        return vars;
    }

    /// <summary>
    /// Background loop: reads from the channel, batches, and flushes.
    /// Runs on a dedicated thread via Task.Factory.StartNew + LongRunning.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        // Each cycle waits up to _flushMs for the first item, then drains without waiting, so one
        // POST carries at most _batchMax items; e.g. with _batchMax 50 and 120 queued items, sends
        // go out as 50, 50, then 20.
        var batch = new List<TransmitItem>(_batchMax);
        var reader = _channel.Reader;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wait for items or timeout
                using var timerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A fresh linked source per cycle lets the timeout be told apart from shutdown:
                // the inner catch handles only the timer, and shutdown falls through to the outer
                // catch.
                timerCts.CancelAfter(_flushMs);

                try
                {
                    var item = await reader.ReadAsync(timerCts.Token);
                    batch.Add(item);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Timer expired — flush whatever we have
                }

                // Drain additional items up to batch max
                while (batch.Count < _batchMax && reader.TryRead(out var additional))
                    batch.Add(additional);

                if (batch.Count > 0)
                {
                    await FlushAsync(batch);
                    batch.Clear();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // After breaking out, any items read into batch in this cycle but not yet flushed
                // are kept and sent by the final flush below.
                break;
            }
            catch (Exception ex)
            {
                if (_debug)
                    Console.Error.WriteLine($"[eldazo] Background task error: {ex.Message}");
                // The batch is discarded on unexpected errors so one bad item cannot fail every
                // later cycle.
                batch.Clear();
            }
        }

        // Final flush on shutdown
        while (reader.TryRead(out var remaining))
            batch.Add(remaining);
        // Dispose completes the writer before cancelling, so TryRead here sees every item written
        // before shutdown; this send is still limited by Dispose's five-second wait.
        if (batch.Count > 0)
            await FlushAsync(batch);
    }

    /// <summary>Serialize and POST a batch to the GraphQL endpoint.</summary>
    private async Task FlushAsync(List<TransmitItem> batch)
    {
        if (batch.Count == 0) return;

        try
        {
            byte[] body;
            // One item is sent as a single GraphQL object; two or more go out as a JSON array of
            // operations, so the endpoint must accept both shapes.
            if (batch.Count == 1)
            {
                var item = batch[0];
                var payload = new Dictionary<string, object?>
                {
                    ["query"] = item.Query,
                    ["variables"] = item.Variables,
                    ["operationName"] = item.OperationName
                };
                body = JsonSerializer.SerializeToUtf8Bytes(payload);
            }
            else
            {
                var payloads = new List<Dictionary<string, object?>>(batch.Count);
                foreach (var item in batch)
                {
                    payloads.Add(new Dictionary<string, object?>
                    {
                        ["query"] = item.Query,
                        ["variables"] = item.Variables,
                        ["operationName"] = item.OperationName
                    });
                }
                body = JsonSerializer.SerializeToUtf8Bytes(payloads);
            }

            // Compress if enabled
            HttpContent content;
            if (_gzipEnabled)
            {
                using var ms = new MemoryStream();
                // The GZipStream must be disposed before ms.ToArray so its final block is written;
                // leaveOpen keeps ms usable after that.
                using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                    gz.Write(body);
                content = new ByteArrayContent(ms.ToArray());
                content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                content = new ByteArrayContent(body);
            }
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            // Enable HTTP/2 when configured.
            if (_http2Enabled)
            {
                request.Version = System.Net.HttpVersion.Version20;
                // RequestVersionOrLower lets the handler fall back to HTTP/1.1 when the server
                // cannot negotiate HTTP/2.
                request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            }
            request.Content = content;
            // Marks this request as the library's own traffic, so request interception can
            // recognise and skip it.
            request.Headers.TryAddWithoutValidation(SailfishConfig.TelemetryOutboundHeader, "True");

            // ResponseHeadersRead returns once headers arrive; the body is never read, and
            // disposing the response frees the connection.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            if (_debug)
                Console.Error.WriteLine($"[eldazo] Sent batch of {batch.Count} items, status={response.StatusCode}");
        }
        catch (Exception ex)
        {
            if (_debug)
                Console.Error.WriteLine($"[eldazo] HTTP send error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Not synchronized: two threads calling Dispose together can both pass this check.
        if (_disposed) return;
        _disposed = true;

        // Completing the writer first makes Enqueue fail from now on, which fixes the set of items
        // the final flush drains.
        _channel.Writer.TryComplete();
        _cts.Cancel();

        try
        {
            // Waits at most five seconds for the final flush; after that, the client is disposed
            // even if a send is still running.
            _backgroundTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException) { }

        _httpClient.Dispose();
        _cts.Dispose();

        lock (_lock)
        {
            // Cleared only if this is still the registered instance, so a transmitter created by a
            // later Init stays registered.
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }
    }

    public static void Shutdown()
    {
        _instance?.Dispose();
    }

    private static readonly object _lock = new();
}
