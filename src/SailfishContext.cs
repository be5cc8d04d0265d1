using System;
using System.Collections.Generic;
using System.Threading;

namespace EldaZo;

/// <summary>
/// Opaque context propagated via AsyncLocal to establish ownership across async boundaries.
/// Uses mutable properties for hot path performance.
/// </summary>
public sealed class SailfishContext
{
	/// <summary>
	/// AsyncLocal flows a reference, not a copy: tasks forked from this flow share the same context
	/// object, so a property set in one is seen by the others. Only reassigning Current, and the four
	/// recursion guards, which are kept per flow below, are private to the flow that sets them.
	/// </summary>
	private static readonly AsyncLocal<SailfishContext?> _current = new();
	private static readonly AsyncLocal<bool> _loggingGuard = new();
	private static readonly AsyncLocal<bool> _printingGuard = new();
	private static readonly AsyncLocal<bool> _exceptionGuard = new();
	private static readonly AsyncLocal<bool> _networkGuard = new();

	/// <summary>
	/// Session ID shared by all requests in a recording session.
	/// </summary>
	public string SessionId { get; set; }

	/// <summary>
	/// Current parent span ID (mutable for hot path performance).
	/// </summary>
	public string? ParentSpanId { get; set; }

	/// <summary>
	/// Current request ID (mutable for hot path performance).
	/// </summary>
	public string? RequestId { get; set; }

	/// <summary>
	/// Parent request ID from upstream service (mutable for hot path performance).
	/// </summary>
	public string? ParentRequestId { get; set; }

	/// <summary>
	/// When true, outbound HTTP requests will not be recorded (mutable for hot path performance).
	/// </summary>
	public bool NetworkRecordingSuppressed { get; set; }

	/// <summary>
	/// Raw header value from X-Sf3-FunctionSpanCaptureOverride (mutable for hot path performance).
	/// </summary>
	public string? OverrideHeader { get; set; }

	/// <summary>
	/// Parsed override fields from the header (null for gateway/direct requests without override).
	/// </summary>
	public OverrideHeader? ParsedOverride { get; set; }

	/// <summary>
	/// Per-context "don't record children" flag, derived from the override action at the service
	/// boundary.
	/// </summary>
	public bool SuppressChildren { get; set; }

	/// <summary>
	/// Locals snapshot deposited by <see cref="SailfishSpan.Start"/> when it's dealing with an
	/// override-marked span (or SuppressChildren is in effect). Lets the adoption site capture
	/// the caller's locals at the only point in the codebase that knows the correct args.
	/// Drained and cleared by the adoption site.
	/// </summary>
	public Dictionary<string, string?>? CapturedLocals { get; set; }

	/// <summary>
	/// Thread-local guard to prevent recursion when logging captures from .NET ILogger
	/// while already in the middle of logging (mutable for hot path performance).
	/// </summary>
	public bool LoggingGuard { get => _loggingGuard.Value; set => _loggingGuard.Value = value; }

	/// <summary>
	/// Thread-local guard to prevent recursion when printing methods call Console.WriteLine
	/// which triggers console capture while already in the middle of method tracing.
	/// </summary>
	public bool PrintingGuard { get => _printingGuard.Value; set => _printingGuard.Value = value; }

	/// <summary>
	/// Thread-local guard to prevent recursion when Sailfish channel operations throw exceptions
	/// that get captured by InstallErrorHandlers(), creating an infinite loop.
	/// </summary>
	public bool ExceptionGuard { get => _exceptionGuard.Value; set => _exceptionGuard.Value = value; }

	/// <summary>
	/// Thread-local guard to prevent recursion when HTTP calls (JWT, NTP, Sailfish endpoints)
	/// are captured by SailfishDelegatingHandler, which would create an infinite loop.
	/// </summary>
	public bool NetworkGuard { get => _networkGuard.Value; set => _networkGuard.Value = value; }

	/// <summary>
	/// Creates a new SailfishContext with the specified session ID.
	/// </summary>
	/// <param name="sessionId">Session ID to use (defaults to "nonsession-applogs" if null).</param>
	public SailfishContext(string? sessionId = null)
	{
		// Null becomes "nonsession-applogs", the same fallback GetSessionId reports when no
		// context exists, so both paths tag records alike.
		SessionId = sessionId ?? SailfishConfig.NonSessionApplogs;
	}

	/// <summary>
	/// Gets or sets the current context for this async execution flow.
	/// </summary>
	public static SailfishContext? Current
	{
		get => _current.Value;
		set => _current.Value = value;
	}

	/// <summary>
	/// Gets or creates a context for the current async execution flow.
	/// </summary>
	/// <returns>Current context, or a new empty context if none exists.</returns>
	public static SailfishContext GetOrCreate()
	{
		// A context created here is stored only in the current flow and in flows started after
		// this point; a caller that awaited into this method does not see it once it resumes.
		var ctx = _current.Value;
		if (ctx == null)
		{
			ctx = new SailfishContext();
			// Store before returning so later calls in this flow reuse this instance instead of
			// creating a fresh one each time.
			_current.Value = ctx;
		}
		return ctx;
	}

	/// <summary>
	/// Gets the session ID from the current context.
	/// </summary>
	/// <returns>Session ID if context exists, otherwise "nonsession-applogs".</returns>
	public static string GetSessionId()
	{
		return _current.Value?.SessionId ?? SailfishConfig.NonSessionApplogs;
	}

	/// <summary>
	/// Gets the parent span ID from the current context.
	/// Used for console logging to link console output to the currently executing span.
	/// </summary>
	/// <returns>Parent span ID if context exists, otherwise null.</returns>
	public static string? GetParentSpanId()
	{
		return _current.Value?.ParentSpanId;
	}

	/// <summary>
	/// Gets the request ID from the current context.
	/// </summary>
	/// <returns>Request ID if context exists, otherwise null.</returns>
	public static string? GetRequestId()
	{
		return _current.Value?.RequestId;
	}

	/// <summary>
	/// Gets the parent request ID from the current context.
	/// </summary>
	/// <returns>Parent request ID if context exists, otherwise null.</returns>
	public static string? GetParentRequestId()
	{
		return _current.Value?.ParentRequestId;
	}

	/// <summary>
	/// Updates the parent span ID in the current context.
	/// Creates context if it doesn't exist.
	/// </summary>
	/// <param name="spanId">New parent span ID.</param>
	public static void SetParentSpanId(string spanId)
	{
		var ctx = GetOrCreate();
		ctx.ParentSpanId = spanId;
	}

	/// <summary>
	/// Clears the context for the current async execution flow.
	/// </summary>
	public static void Clear()
	{
		// Sets only this flow's value to null; other flows that captured the old context object
		// keep using it.
		_current.Value = null;
	}

	/// <summary>
	/// Gets the parsed override from the current context.
	/// </summary>
	/// <returns>Parsed override, or null if no context or no override.</returns>
	public static OverrideHeader? GetParsedOverride() => _current.Value?.ParsedOverride;

	/// <summary>
	/// Gets the SuppressChildren flag from the current context. Defaults to false if no
	/// context exists (e.g., direct helper invocation in tests without a context).
	/// </summary>
	public static bool GetSuppressChildren() => _current.Value?.SuppressChildren ?? false;

	/// <summary>
	/// Updates the SuppressChildren flag in the current context.
	/// Creates context if it doesn't exist.
	/// </summary>
	public static void SetSuppressChildren(bool suppress)
	{
		var ctx = GetOrCreate();
		ctx.SuppressChildren = suppress;
	}

	/// <summary>
	/// Called by <see cref="SailfishSpan.Start"/> when it's the one dealing with an
	/// override-marked span (or SuppressChildren is in effect). Lets any wrapper stash
	/// its serialized snapshot keyed by the span's id, where the adoption site later
	/// retrieves it. Keeps the collection logic in one place (span.Start) regardless
	/// of who called it.
	/// </summary>
	public static void StoreCapturedLocals(string spanId, string? serializedLocals)
	{
		var ctx = GetOrCreate();
		// The dictionary is created lazily, so a context that never stores locals keeps it null
		// and GetCapturedLocals returns null.
		ctx.CapturedLocals ??= new Dictionary<string, string?>();
		// The indexer overwrites, so a second store under the same span id replaces the first
		// snapshot, and a null snapshot is kept as a key with no value.
		ctx.CapturedLocals[spanId] = serializedLocals;
	}

	/// <summary>
	/// Returns (and does NOT clear — caller drains explicitly) the captured-locals dictionary
	/// currently on the context, or null if none has been stored. Used by the adoption site
	/// to retrieve the snapshot the dispatcher wrapper collected on the gateway span.
	/// </summary>
	public static Dictionary<string, string?>? GetCapturedLocals() => _current.Value?.CapturedLocals;

	/// <summary>
	/// Creates an immutable Snapshot of the current context state for cross-task transport.
	/// Since SailfishContext uses mutable properties for hot path performance,
	/// snapshots are needed for task persistence where immutability is required.
	/// </summary>
	public Snapshot CreateSnapshot()
	{
		// The snapshot carries only the propagated identity and override fields; ParsedOverride,
		// CapturedLocals and the four recursion guards are left out, so they start at their
		// defaults in a restored flow.
		return new Snapshot(SessionId, ParentSpanId, RequestId, ParentRequestId,
			NetworkRecordingSuppressed, OverrideHeader, SuppressChildren);
	}

	/// <summary>
	/// Restores context state from a Snapshot for cross-task transport.
	/// Ensures a context exists and updates its properties from the snapshot.
	/// </summary>
	public static void RestoreSnapshot(Snapshot snapshot)
	{
		// Restoring writes onto the existing context object when there is one, so any other flow
		// sharing that object sees the new values too.
		var ctx = GetOrCreate();
		ctx.SessionId = snapshot.SessionId;
		ctx.ParentSpanId = snapshot.ParentSpanId;
		ctx.RequestId = snapshot.RequestId;
		ctx.ParentRequestId = snapshot.ParentRequestId;
		ctx.NetworkRecordingSuppressed = snapshot.NetworkRecordingSuppressed;
		ctx.OverrideHeader = snapshot.OverrideHeader;
		// ParsedOverride is not touched here, so after a restore it may not match the restored
		// OverrideHeader string.
		ctx.SuppressChildren = snapshot.SuppressChildren;
	}

	/// <summary>
	/// Immutable snapshot of context state for cross-task transport.
	/// SailfishTask uses this since context properties are mutable for hot path performance.
	/// </summary>
	public sealed record Snapshot(
		string SessionId,
		string? ParentSpanId,
		string? RequestId,
		string? ParentRequestId,
		bool NetworkRecordingSuppressed,
		string? OverrideHeader,
		bool SuppressChildren
	);
}
