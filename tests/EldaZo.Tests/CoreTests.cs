/*
 * Tests what the library posts to the collector for each public entry point. CoreTests covers
 * setup details and header domains, silent behaviour without an API key, Identify,
 * UpdateServiceDetails, exception capture, console and ILogger capture, and the gzip batch that
 * Shutdown sends. RuleTests builds configs directly and covers git details read from a temporary
 * .git folder or from CI variables. It also covers route and domain skip rules, override header
 * parsing and culture independence, and carrying a context snapshot into another task.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Xunit;

namespace EldaZo.Tests;

public class CoreTests : TelemetryTest
{
    [Fact]
    public void Setup_posts_service_details_and_header_domains()
    {
        SailfishVeritas.Setup(Builder().SetServiceIdentifier("orders").SetGitSha("abc123").SetGitOrg("acme")
            .SetGitRepo("shop").SetGitProvider("github").SetDomainsToNotPropagateHeadersTo(["partner.example"]).Build());

        var details = Collector.WaitFor("IdentifyServiceDetails");
        Assert.Equal("orders", details.GetProperty("serviceIdentifier").GetString());
        Assert.Equal("abc123", details.GetProperty("gitSha").GetString());
        Assert.Equal("acme", details.GetProperty("gitOrg").GetString());
        Assert.Equal("shop", details.GetProperty("gitRepo").GetString());
        Assert.Equal("github", details.GetProperty("gitProvider").GetString());
        Assert.Equal("C#", details.GetProperty("library").GetString());
        Assert.Equal("aspnet-core", details.GetProperty("framework").GetString());
        Assert.Equal("backend", details.GetProperty("serviceRole").GetString());
        Assert.Equal("test-key", details.GetProperty("apiKey").GetString());
        // timestampMs is a Unix-millisecond string. The range requires it to be no later than now
        // and at most 60 seconds old.
        var sentAt = long.Parse(details.GetProperty("timestampMs").GetString()!);
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentAt, 0, 60_000);

        // The skip domains given to the builder arrive as a separate DomainsToNotPassHeaderTo
        // operation, holding exactly the one configured domain.
        var domains = Collector.WaitFor("DomainsToNotPassHeaderTo").GetProperty("domains");
        Assert.Equal("partner.example", Assert.Single(domains.EnumerateArray()).GetString());
    }

    [Fact]
    public void Setup_without_api_key_stays_uninitialized_and_silent()
    {
        // Only the endpoint is given. With no API key the library stays uninitialized, so the
        // Identify and Shutdown that follow must post nothing, not even service details.
        SailfishVeritas.Setup(graphqlEndpoint: Collector.Url);
        SailfishVeritas.Identify("u-1");

        Assert.False(SailfishVeritas.IsInitialized);
        SailfishVeritas.Shutdown();
        Assert.Empty(Collector.Posts);
    }

    [Fact]
    public void Identify_posts_user_traits_and_session()
    {
        Setup();
        // The context is set by hand here, so the session id comes from it without any middleware.
        SailfishContext.Current = new SailfishContext("session-7");
        SailfishVeritas.Identify("user-1", new Dictionary<string, object> { ["plan"] = "pro" });

        var metadata = Collector.WaitFor("CollectMetadata");
        Assert.Equal("user-1", metadata.GetProperty("userId").GetString());
        // Traits go out as one JSON string, not as a nested object.
        Assert.Equal("""{"plan":"pro"}""", metadata.GetProperty("traitsJson").GetString());
        Assert.Equal("session-7", metadata.GetProperty("sessionId").GetString());
    }

    [Fact]
    public void UpdateServiceDetails_posts_the_given_values()
    {
        Setup();
        SailfishVeritas.UpdateServiceDetails(serviceVersion: "2.0.1", gitSha: "def456");

        var update = Collector.WaitFor("UpdateServiceDetails");
        Assert.Equal("2.0.1", update.GetProperty("serviceVersion").GetString());
        Assert.Equal("def456", update.GetProperty("gitSha").GetString());
    }

    [Fact]
    public void CaptureException_posts_frames_and_causes_once_per_failure()
    {
        Setup();
        // The same failure is thrown and captured twice, yet exactly one CollectExceptions post is
        // expected, so repeats of one failure are sent once.
        for (var i = 0; i < 2; i++)
        {
            try { ThrowWrapped(); }
            catch (Exception ex) { SailfishVeritas.CaptureException(ex); }
        }

        var captured = Collector.WaitFor("CollectExceptions");
        Assert.Equal("outer", captured.GetProperty("exceptionMessage").GetString());
        using var trace = JsonDocument.Parse(captured.GetProperty("traceJson").GetString()!);
        Assert.NotEmpty(trace.RootElement.GetProperty("frames").EnumerateArray());
        // The wrapped ArgumentException is expected as the single entry in causes, while the
        // top-level message is the outer one.
        Assert.Equal("inner", Assert.Single(trace.RootElement.GetProperty("causes").EnumerateArray())
            .GetProperty("exceptionMessage").GetString());
        // Shutdown comes before counting, so nothing still queued can be missed.
        SailfishVeritas.Shutdown();
        Assert.Single(Collector.Sent("CollectExceptions"));
    }

    private static void ThrowWrapped()
    {
        try { throw new ArgumentException("inner"); }
        catch (Exception ex) { throw new InvalidOperationException("outer", ex); }
    }

    [Fact]
    public void Console_lines_are_posted_until_shutdown_except_ignored_ones()
    {
        // Lines matching this pattern are expected to be written through but never posted.
        SetEnv("SF_LOG_IGNORE_REGEX", "^healthcheck");
        Setup();
        Console.WriteLine("healthcheck ok");
        Console.WriteLine("order placed");

        // Waiting first ensures "order placed" has arrived before Shutdown. The line printed after
        // Shutdown must then be absent, leaving exactly one captured line.
        Collector.WaitFor("CollectPrintStatements");
        SailfishVeritas.Shutdown();
        Console.WriteLine("after shutdown");
        Assert.Equal(["order placed"], Collector.Sent("CollectPrintStatements").Select(v => v.GetProperty("contents").GetString()));
    }

    [Fact]
    public void ILogger_posts_logs_with_the_mapped_level()
    {
        Setup();
        // The provider is used directly. The category appears in brackets before the formatted
        // message, and LogWarning maps to "warn".
        var logger = new SailfishLoggerProvider().CreateLogger("Orders");
        logger.LogWarning("stock low: {Count}", 3);

        var log = Collector.WaitFor("CollectLogs");
        Assert.Equal("warn", log.GetProperty("level").GetString());
        Assert.Equal("[Orders] stock low: 3", log.GetProperty("contents").GetString());
    }

    [Fact]
    public void Shutdown_flushes_queued_items_as_one_gzip_array()
    {
        // With Open reset before setup and set only just before Shutdown, the two Identify
        // operations are expected together in the last post, gzipped and as an array.
        SetEnv("SF_NBPOST_GZIP", "1");
        Collector.Open.Reset();
        Setup();
        // Waiting here keeps the setup operations out of the batch that must hold only "a" and
        // "b".
        Collector.WaitFor("IdentifyServiceDetails");
        SailfishVeritas.Identify("a");
        SailfishVeritas.Identify("b");
        Collector.Open.Set();
        SailfishVeritas.Shutdown();

        var last = Collector.Posts[^1];
        Assert.True(last.Gzip);
        Assert.True(last.Batch);
        Assert.Equal(["a", "b"], last.Operations.Select(o => o.GetProperty("variables").GetProperty("userId").GetString()));
    }
}

public class RuleTests : TelemetryTest
{
    /// <summary>
    /// GitConfig clears all these variables, so CI values in the test environment cannot take
    /// precedence over the temporary .git folder.
    /// </summary>
    private static readonly string[] GitVariables =
    [
        "GIT_SHA", "VERCEL_GIT_COMMIT_SHA", "GITHUB_SHA", "CI_COMMIT_SHA", "BITBUCKET_COMMIT", "CIRCLE_SHA1",
        "HEROKU_SLUG_COMMIT", "RENDER_GIT_COMMIT", "RAILWAY_GIT_COMMIT_SHA", "CODEBUILD_RESOLVED_SOURCE_VERSION",
        "GIT_ORG", "GIT_REPO", "GIT_PROVIDER", "VERCEL_GIT_REPO_OWNER", "VERCEL_GIT_REPO_SLUG", "GITHUB_REPOSITORY",
        "CI_PROJECT_NAMESPACE", "CI_PROJECT_NAME", "BITBUCKET_REPO_OWNER", "BITBUCKET_REPO_SLUG",
        "CIRCLE_PROJECT_USERNAME", "CIRCLE_PROJECT_REPONAME"
    ];

    private static readonly string Sha = new('a', 40);

    /// <summary>
    /// Writes a .git folder with HEAD, an origin URL, and an optional loose ref for main and
    /// packed-refs text, then builds a fresh config.
    /// </summary>
    private SailfishConfig GitConfig(string head, string remoteUrl, string? looseRef, string? packedRefs)
    {
        foreach (var name in GitVariables) SetEnv(name, null);
        var git = Path.Combine(EnterTempDirectory(), ".git");
        Directory.CreateDirectory(Path.Combine(git, "refs", "heads"));
        File.WriteAllText(Path.Combine(git, "HEAD"), head + "\n");
        File.WriteAllText(Path.Combine(git, "config"), $"[core]\n\tbare = false\n[remote \"origin\"]\n\turl = {remoteUrl}\n");
        if (looseRef != null) File.WriteAllText(Path.Combine(git, "refs", "heads", "main"), looseRef + "\n");
        if (packedRefs != null) File.WriteAllText(Path.Combine(git, "packed-refs"), packedRefs);
        return new SailfishConfig.Builder().Build();
    }

    [Fact]
    public void Git_details_come_from_the_git_folder()
    {
        // An ssh URL of the form "git@host:org/repo.git" is expected to give org "acme", repo
        // "shop", and the sha from the loose ref.
        var ssh = GitConfig("ref: refs/heads/main", "git@github.com:acme/shop.git", Sha, null);
        Assert.Equal((Sha, "acme", "shop", "github"), (ssh.GitSha, ssh.GitOrg, ssh.GitRepo, ssh.GitProvider));

        // In packed-refs, the comment line, the other branch and the "^" peeled line must be
        // passed over so that main's line supplies the sha.
        var packed = $"# pack-refs with: peeled\n{new string('b', 40)} refs/heads/other\n{Sha} refs/heads/main\n^{new string('c', 40)}\n";
        var https = GitConfig("ref: refs/heads/main", "https://gitlab.example.com/team/api.git", null, packed);
        Assert.Equal((Sha, "team", "api", "gitlab"), (https.GitSha, https.GitOrg, https.GitRepo, https.GitProvider));

        // A HEAD holding a bare sha is taken as the sha itself. For this host the whole host name
        // is expected as the provider.
        var detached = GitConfig(Sha, "https://git.example.org/o/r", null, null);
        Assert.Equal((Sha, "git.example.org"), (detached.GitSha, detached.GitProvider));
    }

    [Fact]
    public void Ci_variables_take_precedence_over_the_git_folder()
    {
        GitConfig("ref: refs/heads/main", "git@github.com:acme/shop.git", Sha, null);
        // The "org/repo" value is expected to split into org and repo, and both CI values win over
        // the folder's.
        SetEnv("GITHUB_REPOSITORY", "ci-org/ci-repo");
        SetEnv("GITHUB_SHA", "cafe");

        var config = new SailfishConfig.Builder().Build();
        Assert.Equal(("cafe", "ci-org", "ci-repo", "github"), (config.GitSha, config.GitOrg, config.GitRepo, config.GitProvider));
    }

    [Fact]
    public void Routes_and_domains_are_skipped_by_exact_prefix_and_subdomain()
    {
        // "/health*" is a prefix match, while "/metrics" matches only as a whole path,
        // case-insensitively. A domain matches itself or its subdomains, but not a name that
        // merely ends with the same letters.
        SetEnv("SF_DISABLE_INBOUND_NETWORK_TRACING_ON_ROUTES", "/health*, /metrics");
        var config = new SailfishConfig.Builder().SetDomainsToNotPropagateHeadersTo(["partner.example"]).Build();

        Assert.True(config.ShouldSkipRoute("/healthz"));
        Assert.True(config.ShouldSkipRoute("/METRICS"));
        Assert.False(config.ShouldSkipRoute("/metrics/cpu"));
        Assert.True(config.ShouldSkipDomain("partner.example"));
        Assert.True(config.ShouldSkipDomain("api.partner.example"));
        Assert.False(config.ShouldSkipDomain("mypartner.example"));
    }

    [Fact]
    public void Override_header_parses_nine_fields_and_tells_when_capture_is_suppressed()
    {
        // Parsed the same on a host whose culture writes decimals with a comma.
        var saved = CultureInfo.CurrentCulture;
        // The current culture uses a comma decimal separator, so "0.5" and "0.25" parse correctly
        // only if Parse ignores the current culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        CultureInfo.CurrentCulture = comma;
        OverrideHeader parsed;
        try { parsed = OverrideHeader.Parse("1-0-2-0.5-1-0.25-1-1-0")!; }
        finally { CultureInfo.CurrentCulture = saved; }
        // The third and fourth fields, 2 and 0.5, are expected as byte limits of 2 MiB and 512
        // KiB.
        Assert.Equal((true, false, 2 * 1024 * 1024, 1024 * 512, true, true, true, false),
            (parsed.CaptureArgs, parsed.CaptureReturn, parsed.ArgLimitBytes, parsed.RetLimitBytes,
             parsed.CaptureChildren, parsed.SamplingEnabled, parsed.EldaZoEnabled, parsed.ParseJson));
        Assert.False(parsed.IsCaptureSuppressed());

        // A header with eight fields instead of nine is rejected as null.
        Assert.Null(OverrideHeader.Parse("1-1-1-1-1-1-1-1"));
        // A 0 in the seventh field, or in the sixth as on the next line, is expected to suppress
        // capture.
        Assert.True(OverrideHeader.Parse("1-1-1-1-1-1-0-0-0")!.IsCaptureSuppressed());
        Assert.True(OverrideHeader.Parse("1-1-1-1-1-0-1-1-0")!.IsCaptureSuppressed());
    }

    [Fact]
    public async Task Context_snapshot_carries_ids_into_another_flow()
    {
        // The snapshot is taken here and restored inside Task.Run, and all four values must come
        // back there.
        var snapshot = new SailfishContext("s-1") { RequestId = "r-1", ParentSpanId = "p-1", OverrideHeader = "h" }.CreateSnapshot();

        var restored = await Task.Run(() =>
        {
            SailfishContext.RestoreSnapshot(snapshot);
            return (SailfishContext.GetSessionId(), SailfishContext.GetRequestId(), SailfishContext.GetParentSpanId(),
                SailfishContext.Current!.OverrideHeader);
        });
        Assert.Equal(("s-1", "r-1", "p-1", "h"), restored);
    }
}
