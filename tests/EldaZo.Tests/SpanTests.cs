/*
 * Exercises function spans end to end against the loopback collector that TelemetryTest supplies:
 * an endpoint filter, an interface proxy from AddSailfishAutoInstrumentation, Harmony patching of
 * the PatchTarget assembly and direct SailfishSpan calls. Each test sets environment variables, a
 * .sailfish file or an override context before Setup or StartApp, since those settle the options
 * the spans use. It then shuts the library down and reads the posted CollectFunctionSpans
 * variables keyed by function name. Most checks compare the arguments and returnValue strings,
 * which are themselves JSON text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EldaZo.Tests;

/// <summary>
/// Methods marked SailfishIgnore are expected to post no span through the proxy.
/// </summary>
public interface IShop
{
    string Find(string sku, int qty);
    string Echo(string text);
    Task<int> CountAsync(string sku);
    [SailfishIgnore] string Secret();
    void Fail();
    [SailfishIgnore] void FailUntraced();
}

public class Shop : IShop
{
    public string Find(string sku, int qty) => $"{sku} x{qty}";
    public string Echo(string text) => text;
    /// <summary>
    /// The delay keeps the task unfinished when returned, so the span's return value is the awaited
    /// count, not the task.
    /// </summary>
    public async Task<int> CountAsync(string sku) { await Task.Delay(10); return sku.Length; }
    public string Secret() => "hidden";
    public void Fail() => throw new InvalidOperationException("out of stock");
    /// <summary>
    /// Calls Fail on the target itself rather than through the proxy, so it adds no IShop.Fail
    /// span.
    /// </summary>
    public void FailUntraced() => Fail();
}

public class SpanTests : TelemetryTest
{
    /// <summary>
    /// Shared arguments, serialized as {"id":5} wherever argument capture ends up on.
    /// </summary>
    private static readonly Dictionary<string, object?> Args = new() { ["id"] = 5 };

    /// <summary>
    /// ToDictionary throws if two kept spans share a function name, so each test posts every name
    /// at most once.
    /// </summary>
    private Dictionary<string, JsonElement> SpansAfterShutdown()
    {
        SailfishVeritas.Shutdown();
        // Auto-capture also spans xunit's own methods, which run beside the test; those are left out.
        return Collector.Sent("CollectFunctionSpans")
            .Where(v => !v.GetProperty("functionName").GetString()!.StartsWith("Xunit."))
            .ToDictionary(v => v.GetProperty("functionName").GetString()!);
    }

    /// <summary>
    /// A fresh container and scope each time; the resolved IShop is the instrumented wrapper around
    /// Shop.
    /// </summary>
    private static IShop ResolveShop() => new ServiceCollection().AddSailfishAutoInstrumentation<IShop, Shop>()
        .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IShop>();

    [Fact]
    public async Task Endpoint_filter_posts_a_span_with_route_query_and_result()
    {
        // Child auto-capture is on, so xunit methods may post spans too; SpansAfterShutdown drops
        // them.
        SetEnv("SF_FUNCSPAN_AUTOCAPTURE_ALL_CHILD_FUNCTIONS", "true");
        SetEnv("SF_FUNCSPAN_CAPTURE_ARGUMENTS", "true");
        SetEnv("SF_FUNCSPAN_CAPTURE_RETURN_VALUE", "true");
        var (_, client) = await StartApp(app =>
        {
            app.UseSailfish();
            app.MapGet("/items/{id}", (string id) => $"item {id}").AddSailfishEndpointFilter();
        });

        // The query string is not part of the route but is expected among the arguments below.
        Assert.Equal("item 42", await client.GetStringAsync("/items/42?sort=asc"));
        using var childrenOff = new HttpRequestMessage(HttpMethod.Get, "/items/43");
        // Passing Single below means this request adds no span of its own.
        childrenOff.Headers.Add(SailfishConfig.FuncSpanOverrideHeader, "1-1-1-1-0-1-0-1-0");
        await client.SendAsync(childrenOff);

        var span = Assert.Single(SpansAfterShutdown()).Value;
        Assert.Equal("GET /items/{id}", span.GetProperty("functionName").GetString());
        // The route value arrives as the string "42", and query keys get a "query." prefix.
        Assert.Equal("""{"id":"42","query.sort":"asc"}""", span.GetProperty("arguments").GetString());
        // The return value is stored as JSON text, so a string keeps its quotes.
        Assert.Equal("\"item 42\"", span.GetProperty("returnValue").GetString());
    }

    [Fact]
    public async Task Proxy_posts_spans_for_interface_calls()
    {
        SetEnv("SF_FUNCSPAN_CAPTURE_ARGUMENTS", "true");
        SetEnv("SF_FUNCSPAN_CAPTURE_RETURN_VALUE", "true");
        Setup();
        var shop = ResolveShop();

        Assert.Equal("sku-1 x2", shop.Find("sku-1", 2));
        Assert.Equal(5, await shop.CountAsync("sku-1"));
        Assert.Equal("hidden", shop.Secret());
        // The message check shows the proxy rethrows the target's exception itself, not a wrapper.
        Assert.Equal("out of stock", Assert.Throws<InvalidOperationException>(shop.Fail).Message);
        // Untraced calls throw the target's own exception too.
        Assert.Throws<InvalidOperationException>(shop.FailUntraced);
        // The same header that yields a no-op span in the override test below, so this Fail call
        // is expected to post nothing.
        SailfishContext.Current = new SailfishContext { ParsedOverride = OverrideHeader.Parse("1-1-1-1-1-1-0-0-0") };
        Assert.Throws<InvalidOperationException>(shop.Fail);
        // Cleared so later calls run without the override.
        SailfishContext.Current = null;

        var spans = SpansAfterShutdown();
        Assert.Equal("""{"sku":"sku-1","qty":2}""", spans["IShop.Find"].GetProperty("arguments").GetString());
        // CountAsync returns 5, the length of "sku-1".
        Assert.Equal("5", spans["IShop.CountAsync"].GetProperty("returnValue").GetString());
        // Secret and FailUntraced are ignored, Echo is never called, and only one IShop.Fail is
        // posted.
        Assert.Equal(["IShop.CountAsync", "IShop.Fail", "IShop.Find"], spans.Keys.Order());
    }

    [Fact]
    public void Harmony_patched_methods_post_spans_until_shutdown()
    {
        SetEnv("SF_FUNCSPAN_AUTOCAPTURE_ALL_CHILD_FUNCTIONS", "true");
        SetEnv("SF_FUNCSPAN_CAPTURE_RETURN_VALUE", "true");
        var calculator = new PatchTarget.Calculator();
        // Polls for up to ten seconds, as these spans are read while the library is still running.
        JsonElement SpanOf(string name) => Collector.WaitFor("CollectFunctionSpans", v => v.GetProperty("functionName").GetString() == "PatchTarget." + name);
        Setup();
        Assert.Equal(5, calculator.Add(2, 3));
        calculator.Touch("x");
        Assert.Throws<ArgumentOutOfRangeException>(calculator.Fail);
        Assert.Equal("5", SpanOf("Calculator.Add").GetProperty("returnValue").GetString());
        SpanOf("Calculator.Touch");
        // A method that throws, static or not, still ends its span and gives the parent span back.
        SpanOf("Units.Check");
        SpanOf("Calculator.Fail");
        // Null here means neither the throwing static method nor its caller left its span as the
        // parent.
        Assert.Null(SailfishContext.GetParentSpanId());
        SailfishVeritas.Shutdown();

        // Set up again without auto-capture; an override asking for children would still reach a
        // method that had stayed patched.
        SetEnv("SF_FUNCSPAN_AUTOCAPTURE_ALL_CHILD_FUNCTIONS", null);
        Setup();
        SailfishContext.Current = new SailfishContext { ParsedOverride = OverrideHeader.Parse("0-0-1-1-1-1-0-1-0") };
        calculator.Add(1, 1);
        // Exactly one span named Add, posted because the override asked for it.
        Assert.Single(SpansAfterShutdown(), s => s.Key == "PatchTarget.Calculator.Add");
    }

    [Theory]
    [InlineData("""{"functions": {"IShop.Find": {"capture_arguments": true}}}""")]
    [InlineData("[functions.\"IShop.Find\"]\ncapture_arguments = true\n")]
    [InlineData("functions:\n  IShop.Find:\n    capture_arguments: true\n")]
    public void Sailfish_file_turns_capture_on_for_one_function(string content)
    {
        // The same setting written as JSON, TOML and YAML in turn.
        File.WriteAllText(Path.Combine(EnterTempDirectory(), ".sailfish"), content);
        Setup();
        var shop = ResolveShop();
        shop.Find("a", 1);
        shop.Echo("b");

        var spans = SpansAfterShutdown();
        Assert.Equal("""{"sku":"a","qty":1}""", spans["IShop.Find"].GetProperty("arguments").GetString());
        // Echo still posts a span, but with arguments left as an empty object.
        Assert.Equal("{}", spans["IShop.Echo"].GetProperty("arguments").GetString());
    }

    [Fact]
    public void Source_file_pragma_and_file_and_class_patterns_turn_capture_on()
    {
        var dir = EnterTempDirectory();
        // One glob over source paths and one over qualified function names.
        File.WriteAllText(".sailfish", """{"files": {"special/*.cs": {"capture_arguments": true}}, "functions": {"Shop.*": {"capture_arguments": true}}}""");
        Directory.CreateDirectory("special");
        File.WriteAllText("special/Orders.cs", "class Orders {}");
        File.WriteAllText("Billing.cs", "// sailfish-funcspan: {\"capture_arguments\": true}\nclass Billing {}");
        File.WriteAllText("Plain.cs", "class Plain {}");
        Setup();
        // Each span is named after its file and given the file's absolute path as its source.
        foreach (var file in new[] { "special/Orders.cs", "Billing.cs", "Plain.cs" })
            SailfishSpan.Start(file, Path.Combine(dir, file), 0, Args).Dispose();
        // "Shop.*" covers the class Shop, not a class whose name only starts with it.
        SailfishSpan.Start("Shop.Run", "f", 0, Args).Dispose();
        SailfishSpan.Start("Shopper.Run", "f", 0, Args).Dispose();

        var spans = SpansAfterShutdown();
        Assert.Equal("""{"id":5}""", spans["special/Orders.cs"].GetProperty("arguments").GetString());
        Assert.Equal("""{"id":5}""", spans["Billing.cs"].GetProperty("arguments").GetString());
        Assert.Equal("{}", spans["Plain.cs"].GetProperty("arguments").GetString());
        Assert.Equal("""{"id":5}""", spans["Shop.Run"].GetProperty("arguments").GetString());
        Assert.Equal("{}", spans["Shopper.Run"].GetProperty("arguments").GetString());
    }

    [Fact]
    public void Override_header_suppresses_spans_or_turns_argument_capture_on()
    {
        Setup();
        SailfishContext.Current = new SailfishContext { ParsedOverride = OverrideHeader.Parse("1-1-1-1-1-1-0-0-0") };
        // Spans refused by the override come back as no-op objects and post nothing.
        Assert.True(SailfishSpan.Start("disabled", "f", 0, Args).IsNoop);
        SailfishContext.Current.ParsedOverride = OverrideHeader.Parse("1-1-1-1-1-0-1-1-0");
        Assert.True(SailfishSpan.Start("sampled-out", "f", 0, Args).IsNoop);
        SailfishContext.Current.ParsedOverride = OverrideHeader.Parse("1-0-1-1-0-1-0-1-0");
        // Only this span is posted; it captures arguments without any capture environment variable
        // set.
        SailfishSpan.Start("captured", "f", 0, Args).Dispose();

        var span = Assert.Single(SpansAfterShutdown()).Value;
        Assert.Equal("""{"id":5}""", span.GetProperty("arguments").GetString());
        // Disposing passes no return value, so the field is JSON null rather than a string.
        Assert.Equal(JsonValueKind.Null, span.GetProperty("returnValue").ValueKind);
    }

    /// <summary>
    /// Points back at itself in the test, so serializing it would never end; its ToString gives
    /// "node".
    /// </summary>
    private sealed class Node
    {
        public Node? Next { get; set; }
        public override string ToString() => "node";
    }

    [Fact]
    public void Arguments_are_parsed_cut_or_stringified_and_spans_nest()
    {
        SetEnv("SF_FUNCSPAN_CAPTURE_ARGUMENTS", "true");
        SetEnv("SF_FUNCSPAN_PARSE_JSON_STRINGS", "true");
        Setup();
        var cycle = new Node();
        cycle.Next = cycle;
        // The using ends outer only after inner has ended, so inner is started while outer is the
        // current parent.
        using (SailfishSpan.Start("outer", "f"))
        {
            // The "long" value is 1 << 21 = 2,097,152 characters; the assertion below expects it
            // cut to 1 << 20 = 1,048,576.
            SailfishSpan.Start("inner", "f", 0, new() { ["json"] = """{"a":1}""", ["cycle"] = cycle, ["long"] = new string('x', 1 << 21) }).End();
        }

        var spans = SpansAfterShutdown();
        Assert.Equal(spans["outer"].GetProperty("spanId").GetString(), spans["inner"].GetProperty("parentSpanId").GetString());
        // Null once both spans end, so nesting leaves no parent behind.
        Assert.Null(SailfishContext.GetParentSpanId());
        using var args = JsonDocument.Parse(spans["inner"].GetProperty("arguments").GetString()!);
        // The JSON string was parsed into an object because SF_FUNCSPAN_PARSE_JSON_STRINGS is on.
        Assert.Equal(1, args.RootElement.GetProperty("json").GetProperty("a").GetInt32());
        // The cyclic object falls back to its ToString text instead of being walked.
        Assert.Equal("\"node\"", args.RootElement.GetProperty("cycle").GetRawText());
        Assert.Equal(1 << 20, args.RootElement.GetProperty("long").GetString()!.Length);
    }

    [Fact]
    public void TruncateIfNeeded_cuts_on_character_boundaries()
    {
        // In UTF-8 these take 1, 2, 3 and 4 bytes, 10 in all.
        const string text = "aé€😀";
        // A limit that fits returns the same instance, not a copy.
        Assert.Same(text, SailfishSpan.TruncateIfNeeded(text, 10));
        // 9 bytes keeps a, é and € (6 bytes) but drops the 4-byte emoji rather than splitting it.
        Assert.Equal("aé€", SailfishSpan.TruncateIfNeeded(text, 9));
        // 2 bytes fits a but not the 2 more é needs, so only "a" is left.
        Assert.Equal("a", SailfishSpan.TruncateIfNeeded(text, 2));
    }
}
