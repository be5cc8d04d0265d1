using System.Reflection;
using System.Runtime.ExceptionServices;

namespace EldaZo;

/// <summary>
/// A <see cref="DispatchProxy"/> that wraps any value implementing <typeparamref name="TInterface"/>,
/// automatically emitting a <see cref="SailfishSpan"/> for each virtual method invocation.
///
/// <example>
/// var svc = SailfishProxy&lt;IPaymentService&gt;.Create(new PaymentService());
/// await svc.ChargeAsync(user, 99.00m);  // span emitted automatically
/// </example>
///
/// Methods decorated with [SailfishIgnore] bypass span creation entirely.
/// Async methods (Task / Task&lt;T&gt;) are handled correctly — the span ends after the
/// returned task completes, not when the method returns.
/// </summary>
public class SailfishProxy<TInterface> : DispatchProxy where TInterface : class
{
    private TInterface? _target;

    /// <summary>
    /// Creates a proxy that wraps <paramref name="target"/> and automatically emits
    /// a <see cref="SailfishSpan"/> for every virtual method invocation.
    /// </summary>
    /// <param name="target">The object to wrap. Must implement <typeparamref name="TInterface"/>.</param>
    /// <returns>A typed proxy instance.</returns>
    internal static TInterface Create(TInterface target)
    {
        var proxy = DispatchProxy.Create<TInterface, SailfishProxy<TInterface>>();
        ((SailfishProxy<TInterface>)(object)proxy)._target = target;
        return proxy;
    }

    /// <summary>
    /// Every interface call lands here; the span must end on every path, including throws and async
    /// completion, or it stays open.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // Guard: null method (base DispatchProxy internals)
        if (targetMethod == null) return null;

        // Check for [SailfishIgnore]
        // DoNotWrapExceptions lets the target's own exception reach the caller, as on the traced path.
        if (targetMethod.IsDefined(typeof(SailfishIgnoreAttribute), inherit: true))
            return targetMethod.Invoke(_target, BindingFlags.DoNotWrapExceptions, null, args, null);

        // With no declaring type this yields ".Name" because concatenating null gives an empty
        // string.
        var operation = targetMethod.DeclaringType?.Name + "." + targetMethod.Name;
        var filePath  = targetMethod.DeclaringType?.Assembly.Location ?? "<dynamic>";

        // Build locals dictionary from call arguments
        Dictionary<string, object?>? locals = null;
        // Parameterless calls leave locals null, so the capture step below is skipped entirely.
        if (args != null && args.Length > 0)
        {
            var parameters = targetMethod.GetParameters();
            locals = new Dictionary<string, object?>();
            // Math.Min guards against a mismatch between argument and parameter counts; unnamed
            // parameters get "arg{i}" keys.
            for (var i = 0; i < Math.Min(parameters.Length, args.Length); i++)
                locals[parameters[i].Name ?? $"arg{i}"] = args[i];
        }

        var span = SailfishSpan.Start(operation, filePath, 0, locals);

        // A no-op span is disposed and the call forwarded without any timing or capture work.
        if (span.IsNoop)
        {
            span.Dispose();
            return targetMethod.Invoke(_target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        // Capture locals if configured
        var cfg = SailfishVeritas.Config;
        if (cfg != null && locals != null)
        {
            // The per-request header's CaptureArgs wins over the configured default whenever a
            // parsed override exists.
            var captureLocals = SailfishContext.GetParsedOverride()?.CaptureArgs ?? cfg.FuncSpanCaptureLocals;
            if (captureLocals)
                span.SetLocals(locals);
        }

        object? result;
        try
        {
            // Reflection wraps the target's exceptions in TargetInvocationException.
            result = targetMethod.Invoke(_target, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException != null)
        {
            span.End();
            // Rethrowing the inner exception through ExceptionDispatchInfo keeps its original
            // stack trace, so callers see the target's exception type rather than the reflection
            // wrapper.
            ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            return null; // unreachable
        }
        catch
        {
            span.End();
            throw;
        }

        // Handle async return types
        var returnType = targetMethod.ReturnType;

        // For Task-returning methods the span is handed to a wrapper that ends it on completion;
        // ending it here would time only the synchronous part.
        if (typeof(System.Threading.Tasks.Task).IsAssignableFrom(returnType))
        {
            // Task or Task<T>
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(System.Threading.Tasks.Task<>))
            {
                // Task<T> — use reflection to unwrap the generic result
                var innerType = returnType.GetGenericArguments()[0];
                // Task<T> needs the closed generic wrapper so the returned proxy task has the
                // exact Task<T> type the interface declares.
                var wrapMethod = typeof(SailfishProxy<TInterface>)
                    .GetMethod(nameof(WrapTaskOfT), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(innerType);
                // The wrapper returns a new task; callers await that one, not the target's.
                return wrapMethod.Invoke(null, new[] { result, span });
            }
            else
            {
                // Task (no return value)
                return WrapTask((System.Threading.Tasks.Task)result!, span);
            }
        }

        // ValueTask checks come after Task because ValueTask does not derive from Task.
        if (returnType == typeof(System.Threading.Tasks.ValueTask))
            return WrapValueTask((System.Threading.Tasks.ValueTask)result!, span);

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(System.Threading.Tasks.ValueTask<>))
        {
            var innerType = returnType.GetGenericArguments()[0];
            var wrapMethod = typeof(SailfishProxy<TInterface>)
                .GetMethod(nameof(WrapValueTaskOfT), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(innerType);
            // Boxing the ValueTask<T> through reflection is needed because its T is only known at
            // runtime.
            return wrapMethod.Invoke(null, new[] { result, span });
        }

        // Synchronous method
        span.SetReturnValue(result);
        span.End();
        return result;
    }

    // ------------------------------------------------------------------ //
    //  Async wrappers                                                    //
    // ------------------------------------------------------------------ //

    private static async System.Threading.Tasks.Task WrapTask(System.Threading.Tasks.Task task, SailfishSpan span)
    {
        try { await task; }
        finally { span.End(); }
    }

    /// <summary>
    /// The return value is recorded only on success; on fault or cancellation the finally ends the
    /// span without it.
    /// </summary>
    private static async System.Threading.Tasks.Task<TResult> WrapTaskOfT<TResult>(
        System.Threading.Tasks.Task<TResult> task, SailfishSpan span)
    {
        try
        {
            var result = await task;
            span.SetReturnValue(result);
            return result;
        }
        finally { span.End(); }
    }

    private static async System.Threading.Tasks.ValueTask WrapValueTask(
        System.Threading.Tasks.ValueTask valueTask, SailfishSpan span)
    {
        try { await valueTask; }
        finally { span.End(); }
    }

    /// <summary>
    /// The incoming ValueTask is awaited exactly once here, as ValueTask requires.
    /// </summary>
    private static async System.Threading.Tasks.ValueTask<TResult> WrapValueTaskOfT<TResult>(
        System.Threading.Tasks.ValueTask<TResult> valueTask, SailfishSpan span)
    {
        try
        {
            var result = await valueTask;
            span.SetReturnValue(result);
            return result;
        }
        finally { span.End(); }
    }
}
