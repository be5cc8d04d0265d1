/*
 * Identifies the hosting framework by collecting the simple names of assemblies already loaded in
 * the current AppDomain and matching them against fixed name lists. Detect builds that name set
 * once, picks one primary framework label, adds secondary labels that can depend on the primary,
 * and maps the primary to a service role. Only assemblies loaded at call time count, so an early
 * call may find no match.
 */
namespace EldaZo;

/// <summary>
/// Lightweight framework detection for Veritas populate step.
/// Checks for known framework assemblies loaded in AppDomain.
/// </summary>
internal static class FrameworkDetector
{
    internal record DetectionResult(
        string Framework,
        List<string> AdditionalFrameworks,
        string ServiceRole);

    internal static DetectionResult Detect()
    {
        // Case-insensitive, so assembly-name casing does not affect any lookup.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // An assembly whose name cannot be read is skipped, so one failure does not abort
            // detection.
            try { var n = asm.GetName().Name; if (n != null) names.Add(n); } catch { }
        }

        var framework = DetectPrimary(names);
        var additional = DetectAdditional(names, framework);
        var serviceRole = DetectServiceRole(framework);

        return new DetectionResult(framework, additional, serviceRole);
    }

    private static string? DetectPrimary(HashSet<string> names)
    {
        // Checks run in priority order and the first hit wins; an app loading both
        // Microsoft.Orleans.Runtime and Microsoft.AspNetCore is labeled orleans.
        if (names.Contains("Microsoft.Azure.Functions.Worker.Core") ||
            names.Contains("Microsoft.Azure.Functions.Worker") ||
            names.Contains("Microsoft.Azure.WebJobs"))
            return "azure-functions";

        if (names.Contains("Orleans.Runtime") || names.Contains("Microsoft.Orleans.Runtime"))
            return "orleans";

        if (names.Contains("Microsoft.AspNetCore.Components.Server"))
            return "blazor-server";

        if (names.Contains("Microsoft.AspNetCore.Components.WebAssembly") ||
            names.Contains("Microsoft.AspNetCore.Components.WebAssembly.Server"))
            return "blazor-wasm";

        if (names.Contains("Microsoft.AspNetCore") ||
            names.Contains("Microsoft.AspNetCore.Hosting") ||
            names.Contains("Microsoft.AspNetCore.Http"))
            return "aspnet-core";

        // A null result makes DetectServiceRole fall through to backend.
        return null;
    }

    private static List<string> DetectAdditional(HashSet<string> names, string? primary)
    {
        var additional = new List<string>();
        if (names.Contains("Grpc.AspNetCore.Server") || names.Contains("Grpc.Core"))
            additional.Add("grpc");
        // SignalR is not reported as an extra framework when the primary is blazor-server.
        if (primary != "blazor-server" && names.Contains("Microsoft.AspNetCore.SignalR.Core"))
            additional.Add("signalr");
        if (names.Contains("Microsoft.EntityFrameworkCore"))
            additional.Add("efcore");
        return additional;
    }

    private static string? DetectServiceRole(string? framework) => framework switch
    {
        "blazor-wasm" => "frontend",
        "blazor-server" => "fullstack",
        _ => "backend"
    };
}
