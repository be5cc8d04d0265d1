using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EldaZo;

/// <summary>
/// Probes cloud infrastructure metadata endpoints to determine whether the process
/// is running on a specific cloud provider when <see cref="SailfishConfig.IsLocal"/> is true.
///
/// Each probe has a 150ms timeout and runs fire-and-forget in the background —
/// it never blocks agent startup. On a non-cloud machine all three probes fail
/// and nothing is sent to the API.
///
/// If a probe succeeds, the configuration's infrastructure is refined and
/// <c>UpdateServiceDetails</c> is re-sent with the refined value.
/// </summary>
internal static class SailfishCloudProbe
{
    /// <summary>
    /// The check and set below are not atomic, so two concurrent first calls could both pass; the
    /// flag is set before the environment and IsLocal checks, so a skipped probe is never retried.
    /// </summary>
    private static volatile bool _probeStarted;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Starts the cloud probe if not already running.
    /// Call once after initial config is loaded and IsLocal is confirmed.
    /// </summary>
    internal static void ProbeInBackground(SailfishConfig config)
    {
        if (_probeStarted) return;
        _probeStarted = true;

        // Skip if user has already confirmed local dev via env var
        if (Environment.GetEnvironmentVariable("SF_IS_LOCAL") != null) return;

        // Config says the process is not local — skip probes
        if (!config.IsLocal) return;

        // The probe runs fire-and-forget; its task is discarded so startup never waits and any
        // failure is swallowed in the catch below.
        _ = Task.Run(async () =>
        {
            try
            {
                var (found, provider) = await ProbeAsync();
                if (found)
                {
                    // Refinement happens even before initialization; the update is only sent when
                    // the agent is already initialized, otherwise the refined value is left for
                    // later use.
                    config.RefineInfrastructure(provider, isLocal: false);
                    if (SailfishVeritas.IsInitialized)
                    {
                        // Only infrastructure fields are overridden; the rest of the mutation
                        // variables come from config via MergeVariables.
                        var vars = SailfishTransmitter.MergeVariables(config, new Dictionary<string, object?>
                        {
                            ["infrastructureType"]  = provider,
                            ["isFromLocalService"]  = false
                        });
                        SailfishTransmitter.Enqueue(
                            "UpdateServiceDetails",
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
                            "  $serviceDisplayName: String,\n" +
                            "  $infrastructureType: String\n" +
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
                            "    serviceDisplayName: $serviceDisplayName,\n" +
                            "    infrastructureType: $infrastructureType\n" +
                            "  )\n" +
                            "}",
                            vars);
                    }

                    if (config.Debug)
                        System.Console.Error.WriteLine($"[eldazo] Cloud probe confirmed: {provider}");
                }
            }
            catch { /* Never throw from background probe */ }
        });
    }

    private static async Task<(bool found, string? provider)> ProbeAsync()
    {
        // One 150 ms token is shared by all three probes, so the whole probe finishes within
        // roughly that time.
        using var cts = new CancellationTokenSource(ProbeTimeout);
        var ct = cts.Token;

        // All three probes run in parallel — the first successful one in this order wins.
        var tasks = new[]
        {
            ProbeAwsAsync(ct),    // → "aws"
            ProbeGcpAsync(ct),    // → "gcp"
            ProbeAzureAsync(ct),  // → "azure"
        };

        // WhenAll waits for every probe, then priority is by array order: aws, then gcp, then
        // azure, regardless of which answered first.
        foreach (var t in await Task.WhenAll(tasks))
            if (t.found) return (true, t.provider);

        return (false, null);
    }

    // AWS IMDSv2 — PUT to get a token first (required by IMDSv2)
    private static async Task<(bool found, string provider)> ProbeAwsAsync(CancellationToken ct)
    {
        try
        {
            using var client = new HttpClient { Timeout = ProbeTimeout };
            // IMDSv2 needs a PUT with a TTL header before reads; the TTL is 60 seconds.
            var tokenReq = new HttpRequestMessage(HttpMethod.Put, "http://169.254.169.254/latest/api/token");
            tokenReq.Headers.TryAddWithoutValidation("X-aws-ec2-metadata-token-ttl-seconds", "60");
            // Any HTTP response, including an error status, counts as found, because only
            // exceptions or timeouts mark a miss.
            await client.SendAsync(tokenReq, ct);
            return (true, "aws");
        }
        catch { return (false, "aws"); }
    }

    // GCP Compute Metadata — requires Metadata-Flavor header
    private static async Task<(bool found, string provider)> ProbeGcpAsync(CancellationToken ct)
    {
        try
        {
            using var client = new HttpClient { Timeout = ProbeTimeout };
            // This hostname resolves only inside that provider's network, so a failed DNS lookup
            // reports not found.
            var req = new HttpRequestMessage(HttpMethod.Get, "http://metadata.google.internal/computeMetadata/v1/instance/id");
            req.Headers.TryAddWithoutValidation("Metadata-Flavor", "Google");
            await client.SendAsync(req, ct);
            return (true, "gcp");
        }
        catch { return (false, "gcp"); }
    }

    // Azure IMDS — requires Metadata: true header
    private static async Task<(bool found, string provider)> ProbeAzureAsync(CancellationToken ct)
    {
        try
        {
            using var client = new HttpClient { Timeout = ProbeTimeout };
            // This uses the same link-local address as the AWS probe; a response to either request
            // marks that provider found.
            var req = new HttpRequestMessage(HttpMethod.Get, "http://169.254.169.254/metadata/instance?api-version=2021-02-01");
            req.Headers.TryAddWithoutValidation("Metadata", "true");
            await client.SendAsync(req, ct);
            return (true, "azure");
        }
        catch { return (false, "azure"); }
    }
}
