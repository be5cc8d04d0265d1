using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EldaZo;

/// <summary>
/// Endpoint filter that wraps the entire HTTP handler execution in a func span.
/// </summary>
public sealed class SailfishEndpointFilter : IEndpointFilter
{
	/// <summary>
	/// The gates run in order: no config, an override that disables recording, or child capture
	/// turned off each skip the span entirely and just call next.
	/// </summary>
	public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
	{
		// Gate: if SailfishVeritas not initialized, pass through
		var config = SailfishVeritas.Config;
		if (config == null)
		{
			return await next(context);
		}

		// Check override — supersedes config
		var parsedOverride = SailfishContext.GetParsedOverride();
		var captureChildren = config.FuncSpanAutoCaptureChildren;
		if (parsedOverride != null)
		{
			if (!parsedOverride.EldaZoEnabled)
			{
				return await next(context);
			}
			// When an override is present, its CaptureChildren replaces the config value.
			captureChildren = parsedOverride.CaptureChildren;
		}

		if (!captureChildren)
		{
			return await next(context);
		}

		var httpContext = context.HttpContext;

		// Compose method + route pattern when available for stable grouping.
		// Use the route template (e.g., "GET /api/v2/login2") instead of the
		// dynamic path (e.g., "/api/v2/login2/3C9XrrRZ...") to avoid creating
		// unique span identities per request.
		var endpoint = httpContext.GetEndpoint();
		var routePattern = (endpoint as RouteEndpoint)?.RoutePattern?.RawText;
		var method = httpContext.Request.Method;
		// Falls back to the raw path when there is no route template, which yields a distinct span
		// name for every distinct path.
		var spanName = routePattern != null ? $"{method} {routePattern}" : $"{method} {httpContext.Request.Path}";

		// Capture arguments — override takes precedence
		Dictionary<string, object?>? arguments = null;
		if (parsedOverride?.CaptureArgs ?? config.FuncSpanCaptureArguments)
		{
			arguments = new Dictionary<string, object?>();
			if (httpContext.Request.RouteValues.Count > 0)
			{
				foreach (var kvp in httpContext.Request.RouteValues)
				{
					// Route values are stored as strings; a null route value is kept as a null
					// entry.
					arguments[kvp.Key] = kvp.Value?.ToString();
				}
			}
			foreach (var kvp in httpContext.Request.Query)
			{
				// Query keys get a "query." prefix so they cannot overwrite a route value with the
				// same name. Repeated query values are joined into one string.
				arguments["query." + kvp.Key] = kvp.Value.ToString();
			}
		}

		// The span is disposed when the method returns or next throws; in the throwing case no
		// return value is set.
		using var span = SailfishSpan.Start(spanName, "endpoint", arguments: arguments);
		var result = await next(context);
		// With an override present, its CaptureReturn decides; otherwise the config value does.
		if (parsedOverride?.CaptureReturn ?? config.FuncSpanCaptureReturnValue)
		{
			span.SetReturnValue(result);
		}
		return result;
	}
}
