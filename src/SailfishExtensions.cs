using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EldaZo;

/// <summary>Extension methods for registering Sailfish services and middleware.</summary>
public static class SailfishExtensions
{
    /// <summary>
    /// Registers the Sailfish middleware in the ASP.NET Core pipeline.
    /// </summary>
    public static IApplicationBuilder UseSailfish(this IApplicationBuilder app)
    {
        app.UseMiddleware<SailfishMiddleware>();
        return app;
    }

    /// <summary>
    /// Registers the Sailfish middleware and a route group with command capture enabled.
    /// Endpoints registered on the returned RouteGroupBuilder get automatic span capture.
    /// </summary>
    public static RouteGroupBuilder UseSailfishWithAutoCapture(this WebApplication app)
    {
        app.UseMiddleware<SailfishMiddleware>();
        // The empty prefix makes the group cover the app root, so only endpoints mapped on the
        // returned group get the filter.
        var group = app.MapGroup("");
        group.AddEndpointFilter<SailfishEndpointFilter>();
        return group;
    }

    /// <summary>
    /// Adds command span tracking to a single Minimal API endpoint.
    /// </summary>
    public static RouteHandlerBuilder AddSailfishEndpointFilter(this RouteHandlerBuilder builder)
    {
        builder.AddEndpointFilter<SailfishEndpointFilter>();
        return builder;
    }

    /// <summary>Adds command span tracking to all endpoints in a route group.</summary>
    public static RouteGroupBuilder AddSailfishEndpointFilter(this RouteGroupBuilder builder)
    {
        builder.AddEndpointFilter<SailfishEndpointFilter>();
        return builder;
    }

    /// <summary>
    /// Registers the Sailfish configuration, logger provider and a tracked HTTP client.
    /// </summary>
    public static IServiceCollection AddSailfish(this IServiceCollection services,
        Action<SailfishConfig.Builder>? configure = null)
    {
        // Setup runs only on the first initialization; when SailfishVeritas is already set up,
        // configure is ignored and the existing config is registered.
        if (!SailfishVeritas.IsInitialized)
        {
            var builder = new SailfishConfig.Builder();
            configure?.Invoke(builder);
            SailfishVeritas.Setup(builder.Build());
        }

        var config = SailfishVeritas.Config!;
        services.AddSingleton(config);
        // Registering ILoggerProvider here gives the same logger as AddSailfishLogger; calling
        // both adds two providers and sends each message twice.
        services.AddSingleton<ILoggerProvider>(new SailfishLoggerProvider(config));
        services.AddTransient<SailfishDelegatingHandler>();
        // The handler is the client's primary handler: it builds its own inner HttpClientHandler,
        // which a handler added with AddHttpMessageHandler may not have.
        services.AddHttpClient("SailfishTracked").ConfigurePrimaryHttpMessageHandler<SailfishDelegatingHandler>();

        return services;
    }

    /// <summary>Adds the Sailfish logger provider to the LoggingBuilder.</summary>
    public static ILoggingBuilder AddSailfishLogger(this ILoggingBuilder builder,
        SailfishConfig? config = null)
    {
        builder.AddProvider(new SailfishLoggerProvider(config));
        return builder;
    }

    /// <summary>
    /// Registers a service with DispatchProxy-based auto-instrumentation.
    /// Only intercepts across interface boundaries. For class-level instrumentation, use Harmony.
    /// </summary>
    public static IServiceCollection AddSailfishAutoInstrumentation<TInterface, TImplementation>(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Scoped)
        where TInterface : class
        where TImplementation : class, TInterface
    {
        // The concrete type is registered under itself so the proxy factory can resolve the real
        // instance with the same lifetime.
        services.Add(new ServiceDescriptor(
            typeof(TImplementation),
            typeof(TImplementation),
            lifetime));

        services.Add(new ServiceDescriptor(
            typeof(TInterface),
            sp =>
            {
                var impl = sp.GetRequiredService<TImplementation>();
                // Only calls made through TInterface go through the proxy; resolving
                // TImplementation directly skips instrumentation.
                return SailfishProxy<TInterface>.Create(impl);
            },
            lifetime));

        return services;
    }
}
