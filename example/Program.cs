/*
 * Runs a small ASP.NET Core app that has the telemetry library turned on. It registers the library
 * under a service identifier and version, and registers Greeter as IGreeter through
 * AddSailfishAutoInstrumentation. It then maps four routes on the group that
 * UseSailfishWithAutoCapture returns. Each route exercises one kind of capture: a logger line and
 * a console line, user identification, a caught exception, and an outbound call through the client
 * named "SailfishTracked".
 */
using EldaZo;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSailfish(b => b.SetServiceIdentifier("eldazo-example").SetServiceVersion("1.0.0"));
builder.Services.AddSailfishAutoInstrumentation<IGreeter, Greeter>();

var app = builder.Build();
// Shutdown is tied to ApplicationStopping, so it runs when the host begins to stop.
app.Lifetime.ApplicationStopping.Register(SailfishVeritas.Shutdown);

var group = app.UseSailfishWithAutoCapture();

group.MapGet("/greet/{name}", (string name, IGreeter greeter, ILogger<Program> logger) =>
{
    var greeting = greeter.Greet(name);
    logger.LogInformation("Greeted {Name}", name);
    Console.WriteLine($"greeting sent to {name}");
    return greeting;
});

group.MapGet("/identify/{userId}", (string userId, HttpRequest request) =>
{
    // Each query pair becomes one trait holding its value as a string, so /identify/u1?plan=pro
    // passes {"plan": "pro"}.
    SailfishVeritas.Identify(userId, request.Query.ToDictionary(q => q.Key, q => (object)q.Value.ToString()));
    return $"identified {userId}";
});

group.MapGet("/fail", () =>
{
    try
    {
        throw new InvalidOperationException("example failure");
    }
    catch (Exception ex)
    {
        SailfishVeritas.CaptureException(ex);
    }
    return "failure captured";
});

group.MapGet("/call", (HttpRequest request, IHttpClientFactory factory) =>
    factory.CreateClient("SailfishTracked").GetStringAsync($"{request.Scheme}://{request.Host}/greet/friend"));

app.Run();

public interface IGreeter
{
    string Greet(string name);
}

public class Greeter : IGreeter
{
    public string Greet(string name) => $"Hello, {name}!";
}
