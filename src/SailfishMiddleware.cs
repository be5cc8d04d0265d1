/*
 * Sets up per-request telemetry state at the pipeline boundary. Once the library is configured and
 * the path is not skipped, it builds a new SailfishContext from the tracing, parent-session and
 * override headers. It then enqueues a collectNetworkHops mutation unless the path is in the hop
 * skip list, and runs the rest of the pipeline. The context is cleared afterwards in every case.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EldaZo;

/// <summary>
/// The service boundary: gives each inbound request its own SailfishContext from the tracing,
/// parent and override headers, and records the request as a network hop.
/// </summary>
public sealed class SailfishMiddleware
{
    private readonly RequestDelegate _next;

    public SailfishMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var config = SailfishVeritas.Config;
        var request = context.Request;
        var path = request.Path.Value ?? "";
        // With no config, or on a skipped route, the request passes through with neither a context
        // nor a hop record.
        if (config == null || config.ShouldSkipRoute(path))
        {
            await _next(context);
            return;
        }

        var requestId = request.Headers[SailfishConfig.TracingHeader].FirstOrDefault();
        var overrideHeader = request.Headers[SailfishConfig.FuncSpanOverrideHeader].FirstOrDefault();
        var parsedOverride = OverrideHeader.Parse(overrideHeader);
        // The tracing header's value is used both to construct the context and as its RequestId.
        // SuppressChildren is false when the override header is absent or Parse returns null for
        // it.
        SailfishContext.Current = new SailfishContext(requestId)
        {
            RequestId = requestId,
            ParentRequestId = request.Headers[SailfishConfig.ParentSessionHeader].FirstOrDefault(),
            OverrideHeader = overrideHeader,
            ParsedOverride = parsedOverride,
            SuppressChildren = parsedOverride?.IsCaptureSuppressed() ?? false
        };

        try
        {
            // A path in this list still gets its context; only the hop record is left out.
            if (!config.RoutesToSkipNetworkHops.Contains(path))
            {
                // Named like SailfishEndpointFilter's spans: the route template when there is one.
                var routePattern = (context.GetEndpoint() as RouteEndpoint)?.RoutePattern?.RawText;
                // For GET /orders/7 matched by "/orders/{id}", name is "GET /orders/{id}" and
                // entrypoint is "/orders/7". Without a route template, the raw path is used in
                // both.
                var variables = new Dictionary<string, object?>
                {
                    ["sessionId"] = SailfishContext.GetSessionId(),
                    ["name"] = $"{request.Method} {routePattern ?? path}",
                    ["entrypoint"] = path,
                    ["line"] = "0",
                    ["column"] = "0"
                };
                SailfishTransmitter.Enqueue("collectNetworkHops", Mutations.CollectNetworkHops,
                    SailfishTransmitter.MergeVariables(config, variables));
            }

            await _next(context);
        }
        finally
        {
            // Runs even when the pipeline throws, so the context set above is always removed after
            // the request.
            SailfishContext.Clear();
        }
    }
}
