using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaZo.Tests;

/// <summary>
/// Loopback endpoint that records what the library posts: one operation object or an array of
/// them, gzip when Content-Encoding says so. While <see cref="Open"/> is reset, a post is recorded
/// but not answered.
/// </summary>
public sealed class LoopbackCollector : IDisposable
{
    public record Post(bool Gzip, bool Batch, JsonElement[] Operations);

    private readonly HttpListener _listener = new();
    private readonly List<Post> _posts = new();
    public ManualResetEventSlim Open { get; } = new(true);
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/graphql/";

    public LoopbackCollector()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            try
            {
                var gzip = ctx.Request.Headers["Content-Encoding"] == "gzip";
                using (var body = gzip ? new GZipStream(ctx.Request.InputStream, CompressionMode.Decompress) : ctx.Request.InputStream)
                {
                    var root = JsonDocument.Parse(body).RootElement.Clone();
                    var batch = root.ValueKind == JsonValueKind.Array;
                    lock (_posts) _posts.Add(new Post(gzip, batch, batch ? root.EnumerateArray().ToArray() : [root]));
                }
                Open.Wait(TimeSpan.FromSeconds(5));
                ctx.Response.Close();
            }
            catch (Exception) { ctx.Response.Abort(); }
        }
    }

    public List<Post> Posts { get { lock (_posts) return _posts.ToList(); } }

    /// <summary>The variables of every posted operation with that name.</summary>
    public List<JsonElement> Sent(string operationName) => Posts.SelectMany(p => p.Operations)
        .Where(o => o.GetProperty("operationName").GetString() == operationName)
        .Select(o => o.GetProperty("variables")).ToList();

    public JsonElement WaitFor(string operationName, Func<JsonElement, bool>? match = null)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(20))
            foreach (var variables in Sent(operationName))
                if (match?.Invoke(variables) ?? true) return variables;
        throw new Xunit.Sdk.XunitException($"{operationName} was not posted");
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Each test gets its own collector and leaves the library shut down, its context cleared and
/// every environment variable and the working directory as it found them.
/// </summary>
public abstract class TelemetryTest : IDisposable
{
    protected readonly LoopbackCollector Collector = new();
    private readonly Dictionary<string, string?> _savedEnv = new();
    private readonly string _savedDirectory = Directory.GetCurrentDirectory();
    private readonly List<WebApplication> _apps = new();

    protected TelemetryTest()
    {
        SetEnv("SF_IS_LOCAL", "true");
        SetEnv("SF_NTP_SERVER", "127.0.0.1");
        SetEnv("SAILFISH_API_KEY", null);
        // Generous timeouts, so a slow moment on a busy machine does not drop a post.
        SetEnv("SF_NBPOST_CONNECT_TIMEOUT", "5000");
        SetEnv("SF_NBPOST_TOTAL_TIMEOUT", "10000");
    }

    protected void SetEnv(string name, string? value)
    {
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    protected SailfishConfig.Builder Builder() =>
        new SailfishConfig.Builder().SetApiKey("test-key").SetGraphqlEndpoint(Collector.Url);

    protected void Setup() => SailfishVeritas.Setup(Builder().Build());

    /// <summary>Moves into a fresh temporary directory, where the test may write .git or .sailfish.</summary>
    protected string EnterTempDirectory()
    {
        var dir = Directory.CreateTempSubdirectory("eldazo-").FullName;
        Directory.SetCurrentDirectory(dir);
        return dir;
    }

    /// <summary>Starts an app on a free loopback port whose services are set up with AddSailfish.</summary>
    protected async Task<(WebApplication App, HttpClient Client)> StartApp(Action<WebApplication> map,
        Action<SailfishConfig.Builder>? configure = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{LoopbackCollector.FreePort()}");
        builder.Services.AddSailfish(b =>
        {
            b.SetApiKey("test-key").SetGraphqlEndpoint(Collector.Url);
            configure?.Invoke(b);
        });
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        _apps.Add(app);
        return (app, new HttpClient { BaseAddress = new Uri(app.Urls.First()) });
    }

    public void Dispose()
    {
        foreach (var app in _apps) app.StopAsync().GetAwaiter().GetResult();
        SailfishVeritas.Shutdown();
        SailfishContext.Clear();
        Directory.SetCurrentDirectory(_savedDirectory);
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        Collector.Dispose();
    }
}
