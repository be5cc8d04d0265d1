// Stand-in for the telemetry collection service, which cannot be had here. It accepts what
// SailfishTransmitter posts to /graphql/ (one operation or an array of them, gzip when
// Content-Encoding says so), checks that every variable a query declares non-null is present,
// and prints one line per operation.
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateSlimBuilder(args);
// Only the lines about operations go to stdout.
builder.Logging.ClearProviders();
var app = builder.Build();

app.MapPost("/graphql/", async (HttpRequest request) =>
{
    var body = request.Headers.ContentEncoding == "gzip"
        ? new GZipStream(request.Body, CompressionMode.Decompress)
        : request.Body;
    using var document = await JsonDocument.ParseAsync(body);
    var root = document.RootElement;
    var operations = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : [root];

    var results = new List<Dictionary<string, object?>>();
    foreach (var operation in operations)
    {
        var name = operation.GetProperty("operationName").GetString();
        var variables = operation.GetProperty("variables");
        // A declaration such as "$domains: [String!]!" is non-null when its type ends in "!".
        var missing = Regex.Matches(operation.GetProperty("query").GetString() ?? "", @"\$(\w+)\s*:\s*([^,)]+)")
            .Where(m => m.Groups[2].Value.Trim().EndsWith('!'))
            .Select(m => m.Groups[1].Value)
            .Where(v => !variables.TryGetProperty(v, out var value) || value.ValueKind == JsonValueKind.Null)
            .ToList();

        if (missing.Count == 0)
        {
            Console.WriteLine($"{name} {variables.GetRawText()}");
            results.Add(new() { ["data"] = new Dictionary<string, object?> { [name ?? ""] = true } });
        }
        else
        {
            var message = $"missing {string.Join(", ", missing)}";
            Console.WriteLine($"REJECTED {name}: {message}");
            results.Add(new() { ["data"] = null, ["errors"] = new[] { new { message } } });
        }
    }
    return root.ValueKind == JsonValueKind.Array ? Results.Json(results) : Results.Json(results[0]);
});

app.Run();
