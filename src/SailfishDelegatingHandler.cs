using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EldaZo;

/// <summary>
/// HTTP delegating handler that automatically captures network requests.
/// Can be used as the primary handler for new HttpClient instances or added to existing instances.
/// </summary>
public sealed class SailfishDelegatingHandler : DelegatingHandler
{
	private readonly SailfishConfig _config;

	/// <summary>
	/// Creates a new SailfishDelegatingHandler with HttpClientHandler as inner handler.
	/// </summary>
	/// <param name="config">Optional Sailfish configuration. Uses SailfishVeritas.Config if not specified.</param>
	public SailfishDelegatingHandler(SailfishConfig? config = null) : base(new HttpClientHandler())
	{
		_config = config ?? SailfishVeritas.Config ?? throw new InvalidOperationException("SailfishVeritas must be initialized before creating SailfishDelegatingHandler.");
	}

	/// <summary>
	/// Creates a new SailfishDelegatingHandler with a specific inner handler.
	/// </summary>
	/// <param name="innerHandler">The inner handler to wrap.</param>
	/// <param name="config">Optional Sailfish configuration. Uses SailfishVeritas.Config if not specified.</param>
	public SailfishDelegatingHandler(HttpMessageHandler innerHandler, SailfishConfig? config = null) : base(innerHandler)
	{
		_config = config ?? SailfishVeritas.Config ?? throw new InvalidOperationException("SailfishVeritas must be initialized before creating SailfishDelegatingHandler.");
	}

	/// <summary>
	/// The guard is taken before any header or body work, so a nested send on this flow, including
	/// the telemetry post, passes straight through without being recorded. Without a context there
	/// is no guard to set.
	/// </summary>
	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		// Check network guard to prevent infinite loops
		var context = SailfishContext.Current;
		// With the guard set, nothing is injected or recorded; the request goes to the inner
		// handler unchanged.
		if (context?.NetworkGuard == true)
		{
			// Already in Sailfish network call or override retry - pass through without capture
			return await base.SendAsync(request, cancellationToken);
		}

		// Check for outbound telemetry flag - set by Sailfish's own telemetry HTTP requests
		if (request.Headers.Contains(SailfishConfig.TelemetryOutboundHeader))
		{
			// This is Sailfish's own telemetry request - don't capture it
			return await base.SendAsync(request, cancellationToken);
		}

		// Set network guard to prevent recursive captures
		if (context != null) context.NetworkGuard = true;
		try
		{
			// Generate request ID and inject headers only for external (non-Sailfish) requests
			var requestId = Guid.NewGuid().ToString();
			var uri = request.RequestUri;
			// Tracing headers go only to hosts the config does not skip, but the call is timed and
			// recorded either way. A relative URI gets no headers at all.
			var addsTracingHeaders = uri != null && !_config.ShouldSkipDomain(uri.Host);
			if (addsTracingHeaders)
			{
				// TryAddWithoutValidation leaves an existing value in place and adds another value
				// alongside it, so a header the caller already set is not replaced.
				request.Headers.TryAddWithoutValidation(SailfishConfig.TracingHeader, requestId);

				var parentRequestId = SailfishContext.GetRequestId();
				if (parentRequestId != null)
				{
					request.Headers.TryAddWithoutValidation(SailfishConfig.ParentSessionHeader, parentRequestId);
				}

				var headerValue = context?.OverrideHeader;
				if (headerValue != null)
				{
					request.Headers.TryAddWithoutValidation(SailfishConfig.FuncSpanOverrideHeader, headerValue);
				}
			}

			string? requestBody = null;

			// Capture request body if enabled
			if (_config.NetworkCaptureRequestBody && request.Content != null)
			{
				var contentType = request.Content.Headers.ContentType?.MediaType;
				if (IsTextLikeContentType(contentType))
				{
					try
					{
						// Reading buffers the content, so the inner handler can still send it
						// afterwards; a stream that cannot be read twice lands in the catch and
						// the body stays null.
						requestBody = await request.Content.ReadAsStringAsync(cancellationToken);
						// The limit is applied to the text already read, so the whole body is
						// still read into memory first.
						requestBody = SailfishSpan.TruncateIfNeeded(requestBody, _config.NetworkRequestLimitBytes);
					}
					catch
					{
						// Body might already be consumed or not readable
					}
				}
			}

			string? requestHeaders = null;

			// Capture request headers if enabled
			if (_config.NetworkCaptureRequestHeaders)
			{
				try
				{
					var headerDict = new Dictionary<string, string>();
					foreach (var header in request.Headers)
					{
						// Multiple values are joined with ", "; a content header with the same
						// name as a request header overwrites it below.
						headerDict[header.Key] = string.Join(", ", header.Value);
					}
					if (request.Content != null)
					{
						foreach (var header in request.Content.Headers)
						{
							headerDict[header.Key] = string.Join(", ", header.Value);
						}
					}
					requestHeaders = JsonSerializer.Serialize(headerDict);
				}
				catch
				{
					// Headers might not be readable
				}
			}

			// Measure network call timing
			var sw = Stopwatch.StartNew();

			// Execute the request
			HttpResponseMessage response;
			try
			{
				// The stopwatch covers only the inner send, not body or header capture, so the
				// recorded duration is network time.
				response = await base.SendAsync(request, cancellationToken);
			}
			catch (Exception ex)
			{
				// A failed send is recorded with status 0 and the exception message, then rethrown
				// unchanged to the caller.
				sw.Stop();
				// Send network telemetry with error
				SendNetworkRequest(requestId, request, null, sw.ElapsedMilliseconds, requestBody, null, requestHeaders, null, ex.Message);
				throw;
			}

			sw.Stop();

			string? responseBody = null;

			// Capture response body if enabled
			if (_config.NetworkCaptureResponseBody)
			{
				var contentType = response.Content.Headers.ContentType?.MediaType;
				if (IsTextLikeContentType(contentType))
				{
					try
					{
						// Reading buffers the response, so the caller can still read the content
						// after this.
						responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
						responseBody = SailfishSpan.TruncateIfNeeded(responseBody, _config.NetworkResponseLimitBytes);
					}
					catch
					{
						// Body might already be consumed or not readable
					}
				}
			}

			string? responseHeaders = null;

			// Capture response headers if enabled
			if (_config.NetworkCaptureResponseHeaders)
			{
				try
				{
					var headerDict = new Dictionary<string, string>();
					foreach (var header in response.Headers)
					{
						headerDict[header.Key] = string.Join(", ", header.Value);
					}
					foreach (var header in response.Content.Headers)
					{
						headerDict[header.Key] = string.Join(", ", header.Value);
					}
					responseHeaders = JsonSerializer.Serialize(headerDict);
				}
				catch
				{
					// Headers might not be readable
				}
			}

			// Send telemetry for the original request
			SendNetworkRequest(requestId, request, response, sw.ElapsedMilliseconds, requestBody, responseBody, requestHeaders, responseHeaders, null);

			// If the request was rejected with 400 or 403,
			// retry without the injected headers for a clean call; without them there is nothing to retry
			if (addsTracingHeaders && ((int)response.StatusCode == 400 || (int)response.StatusCode == 403))
			{
				// The retry reuses the same request message with only the three tracing headers
				// taken off.
				request.Headers.Remove(SailfishConfig.TracingHeader);
				request.Headers.Remove(SailfishConfig.ParentSessionHeader);
				request.Headers.Remove(SailfishConfig.FuncSpanOverrideHeader);

				var retrySw = Stopwatch.StartNew();
				try
				{
					// The original response is disposed once the retry has answered. Its record has
					// already been queued above.
					var retryResponse = await base.SendAsync(request, cancellationToken);
					response.Dispose();
					response = retryResponse;
				}
				catch
				{
					// Retry failed, return the original response
					return response;
				}
				retrySw.Stop();

				// The retry gets its own request id so it is recorded as a separate call; this id
				// was never sent as a header.
				var retryRequestId = Guid.NewGuid().ToString();

				string? retryResponseBody = null;
				if (_config.NetworkCaptureResponseBody)
				{
					var contentType = response.Content.Headers.ContentType?.MediaType;
					if (IsTextLikeContentType(contentType))
					{
						try
						{
							retryResponseBody = await response.Content.ReadAsStringAsync(cancellationToken);
							retryResponseBody = SailfishSpan.TruncateIfNeeded(retryResponseBody, _config.NetworkResponseLimitBytes);
						}
						catch { }
					}
				}

				string? retryResponseHeaders = null;
				if (_config.NetworkCaptureResponseHeaders)
				{
					try
					{
						var headerDict = new Dictionary<string, string>();
						foreach (var header in response.Headers)
						{
							headerDict[header.Key] = string.Join(", ", header.Value);
						}
						foreach (var header in response.Content.Headers)
						{
							headerDict[header.Key] = string.Join(", ", header.Value);
						}
						retryResponseHeaders = JsonSerializer.Serialize(headerDict);
					}
					catch { }
				}

				// Send telemetry for the retry request (with original request body/headers)
				SendNetworkRequest(retryRequestId, request, response, retrySw.ElapsedMilliseconds, requestBody, retryResponseBody, requestHeaders, retryResponseHeaders, null);
			}

			return response;
		}
		finally
		{
			// Cleared in finally so an exception or cancellation cannot leave later sends on this
			// context unrecorded.
			if (context != null) context.NetworkGuard = false;
		}
	}

	/// <summary>
	/// Determines if a content type is text-based and should be captured.
	/// </summary>
	private static bool IsTextLikeContentType(string? mediaType)
	{
		// A missing media type counts as text, so untyped bodies are captured.
		if (string.IsNullOrEmpty(mediaType))
			return true; // If no content type, assume it might be text

		// Check for common text-based content types
		// An event stream never ends, so reading it to capture would hold the caller forever.
		return (mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) &&
				!mediaType.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase)) ||
			   mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
			   mediaType.Equals("application/xml", StringComparison.OrdinalIgnoreCase) ||
			   mediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ||
			   mediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Sends network request telemetry to Veritas.
	/// </summary>
	private void SendNetworkRequest(
		string requestId,
		HttpRequestMessage request,
		HttpResponseMessage? response,
		long durationMs,
		string? requestBody,
		string? responseBody,
		string? requestHeaders,
		string? responseHeaders,
		string? errorMessage)
	{
		// Get the current UTC time from NTP (in Unix milliseconds)
		var timestampEnd = long.Parse(SailfishNtpClient.Instance.GetUtcTimeMsString());

		// Calculate start timestamp by subtracting duration
		var timestampStart = timestampEnd - durationMs;

		// A null response means the send threw, so the code is 0 and success comes out false.
		var statusCode = response != null ? (int)response.StatusCode : 0;

		// Start time is derived from the end time, e.g. end 1,700,000,000,500 ms with a 120 ms
		// call gives start 1,700,000,000,380. Both are sent as strings.
		var optionalFields = new Dictionary<string, object?>
		{
			["apiKey"] = _config.ApiKey,
			["serviceUuid"] = _config.ServiceUuid,
			["recordingSessionId"] = SailfishContext.GetSessionId(),
			["requestId"] = requestId,
			["method"] = request.Method.ToString(),
			["url"] = request.RequestUri?.ToString() ?? "",
			["responseCode"] = statusCode,
			["success"] = statusCode >= 200 && statusCode < 400 && errorMessage == null,
			["timestampStart"] = timestampStart.ToString(),
			["timestampEnd"] = timestampEnd.ToString(),
			["parentSpanId"] = SailfishContext.GetParentSpanId()
		};

		// Include optional body/headers if captured
		if (requestBody != null)
			optionalFields["requestBody"] = requestBody;

		if (responseBody != null)
			optionalFields["responseBody"] = responseBody;

		if (requestHeaders != null)
			optionalFields["requestHeaders"] = requestHeaders;

		if (responseHeaders != null)
			optionalFields["responseHeaders"] = responseHeaders;

		if (errorMessage != null)
			optionalFields["error"] = errorMessage;

		var variables = new Dictionary<string, object?>
		{
			["data"] = optionalFields
		};

		// Queue telemetry asynchronously (non-blocking)
		// Note: NetworkGuard is already set to true by SendAsync, so the HTTP request
		// from SailfishTransmitter won't trigger another capture
		SailfishTransmitter.Enqueue(
			"collectNetworkRequest",
			"mutation collectNetworkRequest($data: NetworkRequestInput!) {\n  collectNetworkRequest(data: $data)\n}",
			variables
		);
	}
}
