/*
 * Starts in-process apps with the middleware and the tracked HttpClient, sends them requests
 * carrying the three tracing headers, and inspects the posted operations after Shutdown. The first
 * test checks which logs are bound to the inbound session and which routes record a network hop.
 * The second checks outbound calls: header propagation and per-domain suppression, the resend
 * after a 403, concurrent calls, event streams not being held, and how a connection failure is
 * recorded.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace EldaZo.Tests;

public class MiddlewareTests : TelemetryTest
{
    private const string Override = "1-1-1-1-0-1-0-1-0";

    /// <summary>
    /// Every traced request carries "rid-9" as the tracing header, "upstream-1" as the parent
    /// session, and the override value above.
    /// </summary>
    private static HttpRequestMessage Traced(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add(SailfishConfig.TracingHeader, "rid-9");
        request.Headers.Add(SailfishConfig.ParentSessionHeader, "upstream-1");
        request.Headers.Add(SailfishConfig.FuncSpanOverrideHeader, Override);
        return request;
    }

    [Fact]
    public async Task Requests_get_their_context_and_one_network_hop()
    {
        // /healthz falls under "/health*" and gets no context, while /ping is only in the hop skip
        // list set on the builder.
        SetEnv("SF_DISABLE_INBOUND_NETWORK_TRACING_ON_ROUTES", "/health*");
        var (_, client) = await StartApp(app =>
        {
            app.UseSailfish();
            app.MapGet("/orders/{id}", (string id, ILogger<MiddlewareTests> log) => log.LogInformation("order {Id}", id));
            app.MapGet("/healthz", (ILogger<MiddlewareTests> log) => log.LogInformation("health"));
            app.MapGet("/ping", (ILogger<MiddlewareTests> log) => log.LogInformation("ping"));
        }, b => b.SetRoutesToSkipNetworkHops(["/ping"]));

        foreach (var path in new[] { "/orders/7", "/healthz", "/ping" })
            (await client.SendAsync(Traced(path))).EnsureSuccessStatusCode();
        SailfishVeritas.Shutdown();

        string? SessionOf(string message) => Collector.Sent("CollectLogs")
            .Single(v => v.GetProperty("contents").GetString()!.EndsWith("] " + message)).GetProperty("sessionId").GetString();
        Assert.Equal("rid-9", SessionOf("order 7"));
        // A log from a skipped route has no context, so it carries the fallback session id rather
        // than "rid-9".
        Assert.Equal("nonsession-applogs", SessionOf("health"));
        Assert.Equal("rid-9", SessionOf("ping"));
        // Only /orders/7 yields a hop: /healthz is skipped entirely, and /ping skips just the hop.
        var hop = Assert.Single(Collector.Sent("collectNetworkHops"));
        Assert.Equal(("GET /orders/{id}", "/orders/7", "rid-9"), (hop.GetProperty("name").GetString(),
            hop.GetProperty("entrypoint").GetString(), hop.GetProperty("sessionId").GetString()));
    }

    [Fact]
    public async Task Tracked_client_propagates_headers_and_posts_each_call()
    {
        // These variables turn on capture of request headers and response bodies, which are
        // checked on the echo call below.
        SetEnv("SF_NETWORKHOP_CAPTURE_REQUEST_HEADERS", "true");
        SetEnv("SF_NETWORKHOP_CAPTURE_RESPONSE_BODY", "true");
        var (_, client) = await StartApp(app =>
        {
            app.UseSailfish();
            app.MapGet("/call", async (string url, IHttpClientFactory factory) =>
            {
                try
                {
                    var response = await factory.CreateClient("SailfishTracked").GetAsync(url);
                    return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
                }
                catch (HttpRequestException) { return "failed"; }
            });
            app.MapGet("/both", (string url, IHttpClientFactory factory) => Task.WhenAll(
                factory.CreateClient("SailfishTracked").GetStringAsync(url + "?n=1"),
                factory.CreateClient("SailfishTracked").GetStringAsync(url + "?n=2")));
        }, b => b.SetDomainsToNotPropagateHeadersTo(["localhost"]));
        var (downstream, _) = await StartApp(app =>
        {
            string[] headers = [SailfishConfig.TracingHeader, SailfishConfig.ParentSessionHeader, SailfishConfig.FuncSpanOverrideHeader];
            app.MapGet("/echo", (HttpRequest r) => string.Join(";", headers.Select(h => $"{h}={r.Headers[h]}")));
            app.MapGet("/guarded", (HttpRequest r) => r.Headers.ContainsKey(headers[0]) ? Results.StatusCode(403) : Results.Text("clean"));
            app.MapGet("/forbidden", () => Results.StatusCode(403));
            app.MapGet("/events", async (HttpResponse r, CancellationToken aborted) =>
            {
                r.ContentType = "text/event-stream";
                await r.WriteAsync("data: 1\n\n", aborted);
                await Task.Delay(Timeout.Infinite, aborted);
            });
        });
        var target = downstream.Urls.First();
        var skippedHost = target.Replace("127.0.0.1", "localhost");
        async Task<string> Call(string url) =>
            await (await client.SendAsync(Traced("/call?url=" + Uri.EscapeDataString(url)))).Content.ReadAsStringAsync();

        // An outbound call gets a fresh 36-character request id. The inbound "rid-9" goes out as
        // the parent id, and the override header is passed on unchanged.
        Assert.Matches($"^200 X-Sf3-Rid=[0-9a-f-]{{36}};X-Sf4-Prid=rid-9;X-Sf3-FunctionSpanCaptureOverride={Override}$", await Call(target + "/echo"));
        // Calls to a skipped domain carry none of the three headers.
        Assert.Equal("200 X-Sf3-Rid=;X-Sf4-Prid=;X-Sf3-FunctionSpanCaptureOverride=", await Call(skippedHost + "/echo"));
        // /guarded answers 403 when the tracing header is present. "clean" shows the call was sent
        // again without it, and both attempts are recorded later.
        Assert.Equal("200 clean", await Call(target + "/guarded"));
        // The skipped host's 403 is returned as is, with an empty body.
        Assert.Equal("403 ", await Call(skippedHost + "/forbidden"));
        await client.SendAsync(Traced("/both?url=" + Uri.EscapeDataString(target + "/echo")));
        // An event stream is handed on as it comes, not read to its end for capture.
        using (var events = new HttpClient(new SailfishDelegatingHandler()))
            (await events.GetAsync(target + "/events", HttpCompletionOption.ResponseHeadersRead).WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        // Nothing listens on the free port, so the call throws and must still be recorded, with
        // response code 0.
        Assert.Equal("failed", await Call($"http://127.0.0.1:{LoopbackCollector.FreePort()}/"));
        SailfishVeritas.Shutdown();

        var calls = Collector.Sent("collectNetworkRequest").Select(v => v.GetProperty("data")).ToList();
        List<JsonElement> To(string url) => calls.Where(d => d.GetProperty("url").GetString() == url).ToList();
        var echo = Assert.Single(To(target + "/echo"));
        Assert.Equal(("GET", 200, true), (echo.GetProperty("method").GetString(), echo.GetProperty("responseCode").GetInt32(), echo.GetProperty("success").GetBoolean()));
        // The captured request headers include the forwarded parent id "rid-9".
        Assert.Contains("rid-9", echo.GetProperty("requestHeaders").GetString());
        Assert.StartsWith("X-Sf3-Rid=", echo.GetProperty("responseBody").GetString());
        Assert.Equal([403, 200], To(target + "/guarded").Select(d => d.GetProperty("responseCode").GetInt32()));
        // No tracing headers went to the skipped host, so its 403 is not sent again.
        Assert.Single(To(skippedHost + "/forbidden"));
        // Calls made side by side under one request's context are each recorded.
        Assert.Single(To(target + "/echo?n=1"));
        Assert.Single(To(target + "/echo?n=2"));
        var failed = Assert.Single(calls, d => d.GetProperty("responseCode").GetInt32() == 0);
        Assert.False(failed.GetProperty("success").GetBoolean());
        Assert.NotEmpty(failed.GetProperty("error").GetString()!);
    }
}
