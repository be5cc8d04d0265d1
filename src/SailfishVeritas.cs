/*
 * Static entry point that turns configuration into GraphQL mutations handed to
 * SailfishTransmitter. A Setup overload runs once under a lock: it stores the config, and if an
 * API key is present it starts time sync, creates the transmitter, enqueues service identification
 * and installs capture hooks. Identify and UpdateServiceDetails can then be called at any time.
 * Each one merges its own fields over the defaults from MergeVariables (apiKey, serviceUuid,
 * timestampMs) and enqueues the result without waiting. Shutdown tears the pieces down and clears
 * the static state, so a later Setup can start over.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EldaZo;

/// <summary>
/// Main entry point for the EldaZo library.
/// Call <see cref="Setup"/> once, then <see cref="Identify"/> to attribute captured telemetry
/// to a user or company.
/// </summary>
public static class SailfishVeritas
{
    /// <summary>
    /// Taken by both Setup overloads, so only one thread at a time can check _initialized and run
    /// the init sequence.
    /// </summary>
    private static readonly object _initLock = new();
    /// <summary>
    /// Assigned even when the API key is missing, so this can be non-null while _initialized is
    /// false. Identify and the other public methods read it without the lock.
    /// </summary>
    private static SailfishConfig? _config;
    /// <summary>
    /// Set only after every install step has finished, and checked by Setup to make repeat calls
    /// no-ops. If Setup returns early for a missing key, this stays false, so a later Setup call
    /// can try again.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Filled from the CallerFilePath and CallerLineNumber arguments of whichever Setup call ran.
    /// Reported as setupInterceptorsFilePath and setupInterceptorsLineNumber in
    /// IdentifyServiceDetails.
    /// </summary>
    private static string? _setupFilePath;
    private static int _setupLineNumber;

    /// <summary>
    /// Sent as the "library" variable by Identify and SendIdentifyServiceDetails.
    /// </summary>
    private const string LibraryName = "C#";

    /// <summary>
    /// Every variable is declared non-null. Identify supplies sessionId through override, and
    /// MergeVariables supplies apiKey, serviceUuid and timestampMs.
    /// </summary>
    private const string CollectMetadataMutation =
        "mutation CollectMetadata(\n" +
        "  $apiKey: String!,\n" +
        "  $serviceUuid: String!,\n" +
        "  $sessionId: String!,\n" +
        "  $userId: String!,\n" +
        "  $traitsJson: String!,\n" +
        "  $excludedFields: [String!]!,\n" +
        "  $library: String!,\n" +
        "  $timestampMs: String!,\n" +
        "  $version: String!,\n" +
        "  $override: Boolean!\n" +
        ") {\n" +
        "  collectMetadata(\n" +
        "    apiKey: $apiKey,\n" +
        "    serviceUuid: $serviceUuid,\n" +
        "    sessionId: $sessionId,\n" +
        "    userId: $userId,\n" +
        "    traitsJson: $traitsJson,\n" +
        "    excludedFields: $excludedFields,\n" +
        "    library: $library,\n" +
        "    timestampMs: $timestampMs,\n" +
        "    version: $version,\n" +
        "    override: $override\n" +
        "  )\n" +
        "}";

    /// <summary>
    /// Apart from the three defaults, every variable is nullable, because UpdateServiceDetails
    /// sends each argument even when the caller left it null.
    /// </summary>
    private const string UpdateServiceDetailsMutation =
        "mutation UpdateServiceDetails(\n" +
        "  $apiKey: String!,\n" +
        "  $serviceUuid: String!,\n" +
        "  $timestampMs: String!,\n" +
        "  $serviceIdentifier: String,\n" +
        "  $serviceVersion: String,\n" +
        "  $serviceAdditionalMetadata: JSON,\n" +
        "  $gitSha: String,\n" +
        "  $gitOrg: String,\n" +
        "  $gitRepo: String,\n" +
        "  $gitProvider: String,\n" +
        "  $serviceDisplayName: String\n" +
        ") {\n" +
        "  updateServiceDetails(\n" +
        "    apiKey: $apiKey,\n" +
        "    serviceUuid: $serviceUuid,\n" +
        "    timestampMs: $timestampMs,\n" +
        "    serviceIdentifier: $serviceIdentifier,\n" +
        "    serviceVersion: $serviceVersion,\n" +
        "    serviceAdditionalMetadata: $serviceAdditionalMetadata,\n" +
        "    gitSha: $gitSha,\n" +
        "    gitOrg: $gitOrg,\n" +
        "    gitRepo: $gitRepo,\n" +
        "    gitProvider: $gitProvider,\n" +
        "    serviceDisplayName: $serviceDisplayName\n" +
        "  )\n" +
        "}";

    /// <summary>
    /// Both infrastructureDetails and additionalFrameworks are declared JSON, yet
    /// SendIdentifyServiceDetails passes them as strings already serialized with JsonSerializer.
    /// </summary>
    private const string IdentifyServiceDetailsMutation =
        "mutation IdentifyServiceDetails(\n" +
        "  $apiKey: String!,\n" +
        "  $timestampMs: String!,\n" +
        "  $serviceUuid: String!,\n" +
        "  $serviceIdentifier: String,\n" +
        "  $serviceVersion: String,\n" +
        "  $serviceAdditionalMetadata: JSON,\n" +
        "  $library: String!,\n" +
        "  $version: String!,\n" +
        "  $infrastructureType: String,\n" +
        "  $infrastructureDetails: JSON,\n" +
        "  $setupInterceptorsFilePath: String,\n" +
        "  $setupInterceptorsLineNumber: Int,\n" +
        "  $gitSha: String,\n" +
        "  $gitOrg: String,\n" +
        "  $gitRepo: String,\n" +
        "  $gitProvider: String,\n" +
        "  $serviceDisplayName: String,\n" +
        "  $framework: String,\n" +
        "  $additionalFrameworks: JSON,\n" +
        "  $serviceRole: String\n" +
        ") {\n" +
        "  identifyServiceDetails(\n" +
        "    apiKey: $apiKey,\n" +
        "    timestampMs: $timestampMs,\n" +
        "    serviceUuid: $serviceUuid,\n" +
        "    serviceIdentifier: $serviceIdentifier,\n" +
        "    serviceVersion: $serviceVersion,\n" +
        "    serviceAdditionalMetadata: $serviceAdditionalMetadata,\n" +
        "    library: $library,\n" +
        "    version: $version,\n" +
        "    infrastructureType: $infrastructureType,\n" +
        "    infrastructureDetails: $infrastructureDetails,\n" +
        "    setupInterceptorsFilePath: $setupInterceptorsFilePath,\n" +
        "    setupInterceptorsLineNumber: $setupInterceptorsLineNumber,\n" +
        "    gitSha: $gitSha,\n" +
        "    gitOrg: $gitOrg,\n" +
        "    gitRepo: $gitRepo,\n" +
        "    gitProvider: $gitProvider,\n" +
        "    serviceDisplayName: $serviceDisplayName,\n" +
        "    framework: $framework,\n" +
        "    additionalFrameworks: $additionalFrameworks,\n" +
        "    serviceRole: $serviceRole\n" +
        "  )\n" +
        "}";

    /// <summary>
    /// Sent only when the config lists at least one domain; see the Count check in Setup.
    /// </summary>
    private const string DomainsToNotPassHeaderToMutation =
        "mutation DomainsToNotPassHeaderTo(\n" +
        "  $apiKey: String!,\n" +
        "  $serviceUuid: String!,\n" +
        "  $timestampMs: String!,\n" +
        "  $domains: [String!]!,\n" +
        "  $gitSha: String\n" +
        ") {\n" +
        "  domainsToNotPassHeaderTo(\n" +
        "    apiKey: $apiKey,\n" +
        "    serviceUuid: $serviceUuid,\n" +
        "    timestampMs: $timestampMs,\n" +
        "    domains: $domains,\n" +
        "    gitSha: $gitSha\n" +
        "  )\n" +
        "}";

    /// <summary>
    /// Config can be non-null while IsInitialized is false. This happens when Setup ran without an
    /// API key.
    /// </summary>
    public static SailfishConfig? Config => _config;
    public static bool IsInitialized => _initialized;

    /// <summary>Full setup with explicit parameters.</summary>
    public static void Setup(
        string? apiKey = null,
        string? graphqlEndpoint = null,
        string? serviceIdentifier = null,
        string? serviceVersion = null,
        string? serviceDisplayName = null,
        List<string>? domainsToNotPropagateHeadersTo = null,
        List<string>? routesToSkipNetworkHops = null,
        Dictionary<string, string>? serviceAdditionalMetadata = null,
        string? gitSha = null,
        string? gitOrg = null,
        string? gitRepo = null,
        string? gitProvider = null,
        [CallerFilePath] string setupFilePath = "",
        [CallerLineNumber] int setupLineNumber = 0)
    {
        // Both overloads share this lock and follow the same order of steps, so a change to one
        // sequence belongs in the other too.
        lock (_initLock)
        {
            // A second successful call is ignored, even if its arguments differ from the first.
            if (_initialized) return;
            // Recorded before the API key check, so a failed attempt still overwrites the location
            // from any earlier failed call.
            _setupFilePath = setupFilePath;
            _setupLineNumber = setupLineNumber;

            // Only arguments that are not null are passed to the builder, so a null argument
            // leaves whatever default Build produces for that setting.
            var builder = new SailfishConfig.Builder();
            if (apiKey != null) builder.SetApiKey(apiKey);
            if (graphqlEndpoint != null) builder.SetGraphqlEndpoint(graphqlEndpoint);
            if (serviceIdentifier != null) builder.SetServiceIdentifier(serviceIdentifier);
            if (serviceVersion != null) builder.SetServiceVersion(serviceVersion);
            if (serviceDisplayName != null) builder.SetServiceDisplayName(serviceDisplayName);
            if (gitSha != null) builder.SetGitSha(gitSha);
            if (gitOrg != null) builder.SetGitOrg(gitOrg);
            if (gitRepo != null) builder.SetGitRepo(gitRepo);
            if (gitProvider != null) builder.SetGitProvider(gitProvider);
            if (serviceAdditionalMetadata != null) builder.SetServiceAdditionalMetadata(serviceAdditionalMetadata);
            if (domainsToNotPropagateHeadersTo != null) builder.SetDomainsToNotPropagateHeadersTo(domainsToNotPropagateHeadersTo);
            if (routesToSkipNetworkHops != null) builder.SetRoutesToSkipNetworkHops(routesToSkipNetworkHops);

            _config = builder.Build();

            // With no key, this returns before the transmitter is created. Later Identify calls
            // still build their variables, but Enqueue drops them because no transmitter instance
            // exists.
            if (string.IsNullOrEmpty(_config.ApiKey))
            {
                if (_config.Debug)
                    Console.Error.WriteLine("[eldazo] No API key provided. Telemetry disabled.");
                return;
            }

            SailfishNtpClient.Instance.StartSync();
            FuncspanConfigLoader.Load();
            // The transmitter must exist before the next line, since Enqueue silently discards
            // items while no instance is set. Init returns any instance already present and
            // ignores the config passed here.
            SailfishTransmitter.Init(_config);
            SendIdentifyServiceDetails(_config);

            // An empty list sends nothing, so the server receives this mutation only when there
            // are domains to report.
            if (_config.DomainsToNotPropagateHeadersTo.Count > 0)
                SendDomainsToNotPassHeaderTo(_config);

            if (!_config.DisablePrintCapture)
                SailfishPrintCapture.Install(_config);

            SailfishExceptionHandler.Install(_config);

            if (_config.FuncSpanAutoCaptureChildren)
                SailfishHarmonyInstrumenter.Activate(_config);

            // Set before the cloud probe starts. If an install step above throws, this stays
            // false, the lock is released, and Setup can run again; Init then reuses the
            // transmitter that was already created.
            _initialized = true;

            SailfishCloudProbe.ProbeInBackground(_config);

            if (_config.Debug)
                Console.Error.WriteLine("[eldazo] Initialized successfully.");
        }
    }

    /// <summary>Setup with a pre-built config.</summary>
    public static void Setup(SailfishConfig config,
        [CallerFilePath] string setupFilePath = "",
        [CallerLineNumber] int setupLineNumber = 0)
    {
        // Same sequence as the parameter overload, but the supplied config is stored as-is,
        // without the builder.
        lock (_initLock)
        {
            if (_initialized) return;
            _setupFilePath = setupFilePath;
            _setupLineNumber = setupLineNumber;
            // Stored before the key check, so Config exposes this object even when telemetry stays
            // disabled.
            _config = config;

            if (string.IsNullOrEmpty(_config.ApiKey))
            {
                if (_config.Debug)
                    Console.Error.WriteLine("[eldazo] No API key provided. Telemetry disabled.");
                return;
            }

            SailfishNtpClient.Instance.StartSync();
            FuncspanConfigLoader.Load();
            SailfishTransmitter.Init(_config);
            SendIdentifyServiceDetails(_config);

            if (_config.DomainsToNotPropagateHeadersTo.Count > 0)
                SendDomainsToNotPassHeaderTo(_config);

            if (!_config.DisablePrintCapture)
                SailfishPrintCapture.Install(_config);

            SailfishExceptionHandler.Install(_config);

            if (_config.FuncSpanAutoCaptureChildren)
                SailfishHarmonyInstrumenter.Activate(_config);

            _initialized = true;

            SailfishCloudProbe.ProbeInBackground(_config);

            if (_config.Debug)
                Console.Error.WriteLine("[eldazo] Initialized successfully.");
        }
    }

    /// <summary>
    /// Attribute telemetry to a user or company.
    /// </summary>
    public static void Identify(string userId, Dictionary<string, object>? traits = null, bool overrideExisting = false)
    {
        // Copying the field to a local means a Shutdown on another thread that nulls _config
        // cannot cause a null reference between the check and MergeVariables.
        var cfg = _config;
        if (cfg is null) return;

        // Null traits become the string "{}", so traitsJson always holds a JSON object string.
        // MergeVariables applies these entries after the defaults, so a key here replaces a
        // default with the same name.
        var variables = SailfishTransmitter.MergeVariables(cfg, new Dictionary<string, object?>
        {
            ["sessionId"] = SailfishContext.GetSessionId(),
            ["userId"] = userId,
            ["traitsJson"] = traits is not null ? JsonSerializer.Serialize(traits) : "{}",
            ["excludedFields"] = Array.Empty<string>(),
            ["library"] = LibraryName,
            ["version"] = SailfishConfig.Version,
            ["override"] = overrideExisting
        });

        // Returns at once. The item is dropped if no transmitter exists or it has been disposed.
        SailfishTransmitter.Enqueue("CollectMetadata", CollectMetadataMutation, variables);
    }

    /// <summary>Capture a C#-initiated exception for telemetry.</summary>
    public static void CaptureException(Exception ex, bool wasCaught = true)
    {
        // Delegates to the handler with no check for _config, so any guard lives in
        // SailfishExceptionHandler.
        SailfishExceptionHandler.CaptureException(ex, wasCaught);
    }

    /// <summary>
    /// Update service metadata after initialization (e.g. once version or git SHA
    /// becomes available at runtime). Can be called at any time after Setup().
    /// </summary>
    public static void UpdateServiceDetails(
        string? serviceIdentifier = null,
        string? serviceVersion = null,
        string? serviceDisplayName = null,
        Dictionary<string, string>? serviceAdditionalMetadata = null,
        string? gitSha = null,
        string? gitOrg = null,
        string? gitRepo = null,
        string? gitProvider = null)
    {
        // Copied to a local for the same reason as in Identify.
        var cfg = _config;
        if (cfg is null) return;

        // All eight keys are always sent, and arguments left null go out as explicit JSON nulls,
        // because MergeVariables copies every entry including nulls.
        var variables = SailfishTransmitter.MergeVariables(cfg, new Dictionary<string, object?>
        {
            ["serviceIdentifier"] = serviceIdentifier,
            ["serviceVersion"] = serviceVersion,
            ["serviceDisplayName"] = serviceDisplayName,
            ["serviceAdditionalMetadata"] = serviceAdditionalMetadata,
            ["gitSha"] = gitSha,
            ["gitOrg"] = gitOrg,
            ["gitRepo"] = gitRepo,
            ["gitProvider"] = gitProvider
        });

        SailfishTransmitter.Enqueue("UpdateServiceDetails", UpdateServiceDetailsMutation, variables);
    }

    /// <summary>Shut down telemetry gracefully.</summary>
    public static void Shutdown()
    {
        // The instrumenter is deactivated before the transmitter is disposed. Dispose waits up to
        // five seconds for the background loop's final flush.
        SailfishHarmonyInstrumenter.Deactivate();
        SailfishTransmitter.Shutdown();
        SailfishPrintCapture.Uninstall();
        // Cleared outside _initLock, so this can race with a concurrent Setup.
        _initialized = false;
        _config = null;
    }

    // -------------------------------------------------------------------------
    // Internal setup helpers
    // -------------------------------------------------------------------------

    private static void SendIdentifyServiceDetails(SailfishConfig config)
    {
        // Serialized to a JSON string below rather than passed as an object.
        var infraDetails = new Dictionary<string, object>
        {
            ["hostname"] = Environment.MachineName,
            ["os"] = Environment.OSVersion.ToString(),
            ["runtime"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ["processId"] = Environment.ProcessId
        };

        // Supplies framework, additionalFrameworks and serviceRole for the mutation.
        var detected = FrameworkDetector.Detect();

        // An explicit InfrastructureType wins. Otherwise the value is "local" when IsLocal is true
        // and null when it is false: for example, a null type with IsLocal true sends "local".
        var variables = SailfishTransmitter.MergeVariables(config, new Dictionary<string, object?>
        {
            ["serviceIdentifier"] = config.ServiceIdentifier,
            ["serviceVersion"] = config.ServiceVersion,
            ["serviceAdditionalMetadata"] = config.ServiceAdditionalMetadata,
            ["library"] = LibraryName,
            ["version"] = SailfishConfig.Version,
            ["infrastructureType"] = config.InfrastructureType ?? (config.IsLocal ? "local" : null),
            ["infrastructureDetails"] = JsonSerializer.Serialize(infraDetails),
            ["setupInterceptorsFilePath"] = _setupFilePath,
            ["setupInterceptorsLineNumber"] = _setupLineNumber,
            ["gitSha"] = config.GitSha,
            ["gitOrg"] = config.GitOrg,
            ["gitRepo"] = config.GitRepo,
            ["gitProvider"] = config.GitProvider,
            ["serviceDisplayName"] = config.ServiceDisplayName,
            ["framework"] = detected.Framework,
            ["additionalFrameworks"] = detected.AdditionalFrameworks.Count > 0
                ? JsonSerializer.Serialize(detected.AdditionalFrameworks) : null,
            ["serviceRole"] = detected.ServiceRole
        });

        SailfishTransmitter.Enqueue("IdentifyServiceDetails", IdentifyServiceDetailsMutation, variables);
    }

    /// <summary>
    /// Sends the configured domain list along with GitSha, which may be null to match the
    /// mutation's nullable declaration.
    /// </summary>
    private static void SendDomainsToNotPassHeaderTo(SailfishConfig config)
    {
        var variables = SailfishTransmitter.MergeVariables(config, new Dictionary<string, object?>
        {
            ["domains"] = config.DomainsToNotPropagateHeadersTo,
            ["gitSha"] = config.GitSha
        });

        SailfishTransmitter.Enqueue("DomainsToNotPassHeaderTo", DomainsToNotPassHeaderToMutation, variables);
    }

    /// <summary>
    /// Unlike Shutdown, this clears only the two static fields; the transmitter singleton and any
    /// installed hooks are left as they are.
    /// </summary>
    internal static void Reset()
    {
        _initialized = false;
        _config = null;
    }
}
