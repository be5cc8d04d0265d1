/*
 * Patches public methods of application assemblies at run time so that each call opens a
 * SailfishSpan in a prefix. The span is closed in a postfix or, when the method throws, in a
 * finalizer. Activate creates the single instance, patches the assemblies loaded so far and then
 * each one that loads later, skipping framework and library assemblies by name prefix; Deactivate
 * removes the patches again. Patched methods are recorded in a set guarded by its own lock, so no
 * method is patched twice. A per-thread flag keeps span bookkeeping from being traced by the
 * prefix.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HarmonyLib;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace EldaZo;

/// <summary>
/// Automatically instruments methods in loaded assemblies via Harmony runtime patching.
/// Errors thrown by Harmony are caught and allow execution to continue uninterrupted.
/// </summary>
internal sealed class SailfishHarmonyInstrumenter
{
    /// <summary>
    /// The one active instance; the static hooks read it to decide whether to record anything.
    /// </summary>
    private static SailfishHarmonyInstrumenter? _instance;
    private readonly Harmony _harmony;
    private readonly SailfishConfig _config;
    /// <summary>
    /// Methods already patched; every read and write happens under a lock on this set.
    /// </summary>
    private readonly HashSet<MethodBase> _patchedMethods = new();
    /// <summary>
    /// Volatile so that hooks on other threads see Deactivate's switch-off without caching the old
    /// value.
    /// </summary>
    private volatile bool _active;

    /// <summary>
    /// Per-thread re-entrancy flag: while it is set, the prefix lets calls through unrecorded, so
    /// patched methods reached from span code on the same thread are not traced.
    /// </summary>
    [ThreadStatic] private static bool _inHook;

    /// <summary>
    /// Matched case-insensitively as prefixes of the assembly's simple name, so "System" also
    /// covers names such as "System.Text.Json".
    /// </summary>
    private static readonly string[] SkipPrefixes =
    {
        "System", "Microsoft", "EldaZo", "HarmonyLib", "0Harmony",
        "netstandard", "mscorlib", "Tomlyn", "YamlDotNet", "Newtonsoft",
        "NuGet", "Mono.", "Internal."
    };

    private SailfishHarmonyInstrumenter(SailfishConfig config)
    {
        _config = config;
        _harmony = new Harmony("com.belbenor.eldazo.autoinstrument");
    }

    internal static SailfishHarmonyInstrumenter? Instance => _instance;

    /// <summary>Activates Harmony auto-instrumentation and patches all currently-loaded assemblies.</summary>
    internal static void Activate(SailfishConfig config)
    {
        // A second call is ignored and keeps the first configuration.
        if (_instance != null) return;

        _instance = new SailfishHarmonyInstrumenter(config);
        // An empty done list means every currently loaded assembly is patched.
        var firstPass = _instance.PatchLoadedAssemblies([]);
        // Set before subscribing, because OnAssemblyLoad ignores loads while the instance is
        // inactive.
        _instance._active = true;

        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        // Reading types in the first pass can load assemblies that were not in its snapshot; this
        // pass patches only those.
        _instance.PatchLoadedAssemblies(firstPass);

        if (config.Debug)
            Console.Error.WriteLine($"[eldazo] Harmony auto-instrumentation activated. Patched {_instance._patchedMethods.Count} methods.");
    }

    /// <summary>Deactivates instrumentation and removes all Harmony patches.</summary>
    internal static void Deactivate()
    {
        var inst = _instance;
        if (inst == null) return;
        // Switched off first so hooks running during unpatching pass straight through.
        inst._active = false;
        AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        // Passing the instance's own Harmony ID removes only the patches made under that ID.
        inst._harmony.UnpatchAll(inst._harmony.Id);
        lock (inst._patchedMethods) inst._patchedMethods.Clear();
        _instance = null;
    }

    private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
    {
        var inst = _instance;
        if (inst == null || !inst._active) return;
        // Errors are swallowed so a failing patch does not disturb the load of the assembly.
        try { inst.PatchAssembly(args.LoadedAssembly); } catch { }
    }

    /// <summary>Patches the loaded assemblies not in <paramref name="done"/> and returns all that were loaded.</summary>
    private Assembly[] PatchLoadedAssemblies(Assembly[] done)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies();
        // Except compares assembly references, so only assemblies absent from the earlier snapshot
        // are patched; overlap with OnAssemblyLoad is harmless because PatchMethod skips methods
        // already in the set.
        foreach (var asm in loaded.Except(done))
        {
            try { PatchAssembly(asm); } catch { }
        }
        return loaded;
    }

    private void PatchAssembly(Assembly assembly)
    {
        var name = assembly.GetName().Name;
        if (name == null || ShouldSkipAssembly(name)) return;
        if (assembly.IsDynamic) return;

        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException rtle)
        {
            // When some types fail to load, those that did load are still patched; failed slots in
            // Types are null and are filtered out.
            types = rtle.Types.Where(t => t != null).ToArray()!;
        }

        foreach (var type in types)
        {
            try { PatchType(type); } catch { }
        }
    }

    private void PatchType(Type type)
    {
        // Static classes are abstract in metadata, and abstract classes may hold concrete methods,
        // so only interfaces are passed over here and abstract methods in PatchMethod.
        if (type.IsInterface) return;
        if (type.GetCustomAttribute<CompilerGeneratedAttribute>() != null) return;
        if (type.GetCustomAttribute<SailfishIgnoreAttribute>() != null) return;
        // Nested private types whose names contain '<' are compiler-made, such as closure and
        // state-machine classes, and are skipped by name.
        if (type.IsNestedPrivate && type.Name.Contains('<')) return;

        // Only public methods declared on this type itself are taken; inherited ones are handled
        // when their own declaring type is visited.
        var methods = type.GetMethods(
            BindingFlags.Public |
            BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.DeclaredOnly);

        foreach (var method in methods)
        {
            // Assemblies can load on several threads at once, so the set is checked and filled
            // under its lock.
            try { lock (_patchedMethods) PatchMethod(method); } catch { }
        }
    }

    private void PatchMethod(MethodInfo method)
    {
        // Runs under the lock taken in PatchType, so this check and the Add below act as one step.
        if (_patchedMethods.Contains(method)) return;
        if (method.GetCustomAttribute<SailfishIgnoreAttribute>() != null) return;
        if (method.GetCustomAttribute<CompilerGeneratedAttribute>() != null) return;
        if (method.IsSpecialName) return; // property getters/setters, events
        if (method.IsAbstract) return; // no body to patch
        if (method.Name == ".ctor" || method.Name == ".cctor") return;
        if (method.IsGenericMethodDefinition) return;
        if (method.DeclaringType == typeof(object)) return;

        var prefix = new HarmonyMethod(typeof(SailfishHarmonyInstrumenter), nameof(Prefix));
        // Harmony refuses __result on a void method, so those get a postfix without it.
        var postfix = new HarmonyMethod(typeof(SailfishHarmonyInstrumenter),
            method.ReturnType == typeof(void) ? nameof(VoidPostfix) : nameof(Postfix));

        // Postfixes do not run when the method throws; the finalizer ends the span then.
        _harmony.Patch(method, prefix, postfix,
            finalizer: new HarmonyMethod(typeof(SailfishHarmonyInstrumenter), nameof(Finalizer)));
        // A method is recorded only after Patch succeeds; if Patch throws, it stays unrecorded and
        // PatchType's catch moves on to the next method.
        _patchedMethods.Add(method);
    }

    private static bool ShouldSkipAssembly(string name)
    {
        foreach (var p in SkipPrefixes)
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Always returns true, so the original method runs and is only observed. The span started here
    /// reaches the postfix or finalizer through __state, which stays null when any gate below
    /// returns early.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(MethodBase __originalMethod, object[]? __args, ref object? __state)
    {
        if (_inHook) return true;

        var inst = _instance;
        if (inst == null || !inst._active) return true;

        var config = SailfishVeritas.Config;
        if (config == null) return true;

        var parsedOverride = SailfishContext.GetParsedOverride();
        // A parsed override decides over the configuration whether child spans are captured; an
        // override that exists but is disabled stops recording too.
        bool captureChildren = parsedOverride?.CaptureChildren ?? config.FuncSpanAutoCaptureChildren;
        if (!captureChildren) return true;
        if (parsedOverride != null && !parsedOverride.EldaZoEnabled) return true;

        _inHook = true;
        try
        {
            var methodName = (__originalMethod.DeclaringType?.FullName ?? "Unknown") + "." + __originalMethod.Name;
            var kind = "auto-instrumented";

            Dictionary<string, object?>? localsMap = null;
            // Arguments go into the span's start data when the override's CaptureArgs is on, or
            // FuncSpanCaptureArguments when there is no override. Taking the shorter length
            // ignores extra entries on either side.
            if ((parsedOverride?.CaptureArgs ?? config.FuncSpanCaptureArguments) && __args != null)
            {
                var pars = __originalMethod.GetParameters();
                localsMap = new Dictionary<string, object?>();
                for (int i = 0; i < Math.Min(pars.Length, __args.Length); i++)
                {
                    try { localsMap[pars[i].Name ?? $"arg{i}"] = __args[i]; }
                    catch { localsMap[pars[i].Name ?? $"arg{i}"] = __args[i]?.GetType().Name ?? "null"; }
                }
            }

            var span = SailfishSpan.Start(methodName, kind, argumentsLength: 0, arguments: localsMap);

            // The same argument values are set again as the span's locals, gated by
            // FuncSpanCaptureLocals when there is no override, and only for a span that is not a
            // no-op.
            if ((parsedOverride?.CaptureArgs ?? config.FuncSpanCaptureLocals) && __args != null && !span.IsNoop)
            {
                var pars = __originalMethod.GetParameters();
                var argsMap = new Dictionary<string, object?>();
                for (int i = 0; i < Math.Min(pars.Length, __args.Length); i++)
                {
                    var name = pars[i].Name ?? $"arg{i}";
                    try { argsMap[name] = __args[i]; }
                    catch { argsMap[name] = __args[i]?.GetType().Name ?? "null"; }
                }
                span.SetLocals(argsMap);
            }

            __state = span;
        }
        catch { __state = null; }
        finally { _inHook = false; }

        return true;
    }

    /// <summary>
    /// Ends the span started by Prefix. For a returned Task the span ends in a continuation once
    /// the task finishes, so its duration covers the asynchronous work and not only the synchronous
    /// part.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(MethodBase __originalMethod, object? __result, object? __state)
    {
        if (__state is not SailfishSpan span) return;
        if (span.IsNoop) { span.Dispose(); return; }

        _inHook = true;
        try
        {
            var returnType = (__originalMethod as MethodInfo)?.ReturnType;

            if (__result is Task task)
            {
                // Task<T> is recognized from the declared return type, and its Result is read
                // through reflection because T is not known here, only when the task succeeded. A
                // method declared as plain Task ends its span without a value.
                if (returnType != null && returnType.IsGenericType &&
                    returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    task.ContinueWith(t =>
                    {
                        try
                        {
                            if (t.IsCompletedSuccessfully)
                            {
                                var resultProp = t.GetType().GetProperty("Result");
                                var taskResult = resultProp?.GetValue(t);
                                span.SetReturnValue(taskResult);
                            }
                        }
                        catch { }
                        finally { span.Dispose(); }
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
                else
                {
                    // The continuation runs whatever the task's outcome, so faulted and canceled
                    // tasks end the span too.
                    task.ContinueWith(_ => span.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
                }
                return;
            }

            // A synchronous result is attached unless it is null, and the span is then ended.
            if (__result != null && returnType != typeof(void))
                span.SetReturnValue(__result);

            span.Dispose();
        }
        catch { span.Dispose(); }
        finally { _inHook = false; }
    }

    /// <summary>
    /// Harmony binds hook parameters by name and rejects __result on void methods, so this variant
    /// forwards null instead.
    /// </summary>
    [HarmonyPostfix]
    private static void VoidPostfix(MethodBase __originalMethod, object? __state) =>
        Postfix(__originalMethod, null, __state);

    /// <summary>
    /// Disposes the span only when the method threw, because the postfix did not run then; on
    /// success it does nothing. Being void, it leaves the original exception to propagate.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(Exception? __exception, object? __state)
    {
        if (__exception != null && __state is SailfishSpan span) span.Dispose();
    }
}

/// <summary>Attribute to exclude a method from Harmony auto-instrumentation.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SailfishIgnoreAttribute : Attribute { }
