/*
 * Builds a configuration snapshot for a telemetry SDK. The private constructor, reached only
 * through Builder.Build, resolves each setting in turn: values set on the builder first, then
 * environment variables, then CI variables, then, for git metadata, files in the nearest enclosing
 * .git directory, and finally a built-in default. Every setting is fixed at construction except
 * InfrastructureType and IsLocal, which RefineInfrastructure can later overwrite. ShouldSkipRoute
 * and ShouldSkipDomain match per-request routes and hosts against the lists resolved at build
 * time. Git and hostname detection catch their own exceptions, so missing files or permissions
 * leave null or fall back rather than failing the build.
 */
using System.Diagnostics;

namespace EldaZo;

/// <summary>
/// SailFish configuration. Construct via <see cref="SailfishConfig.Builder"/>.
/// All env vars read at build time.
/// </summary>
public sealed class SailfishConfig
{
    public const string Library = "C#";
    public const string TracingHeader = "X-Sf3-Rid";
    public const string ParentSessionHeader = "X-Sf4-Prid";
    public const string FuncSpanOverrideHeader = "X-Sf3-FunctionSpanCaptureOverride";
    public const string TelemetryOutboundHeader = "X-Sf3-TelemetryOutbound";
    public const string NonSessionApplogs = "nonsession-applogs";

    /// <summary>SDK version from loaded assembly — one instance per DLL, never overwritten.</summary>
    public static readonly string Version =
        typeof(SailfishConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // ── credentials / identity ──────────────────────────────────────────
    public string ApiKey { get; }
    public string GraphqlEndpoint { get; }
    /// <summary>
    /// Not settable on the builder. Unless SFT_SERVICE_UUID is set, each constructed instance gets
    /// a fresh random GUID, so two Build calls yield two different identities.
    /// </summary>
    public string ServiceUuid { get; }
    public string ServiceIdentifier { get; }
    public string ServiceVersion { get; }
    public string ServiceDisplayName { get; }
    public Dictionary<string, string>? ServiceAdditionalMetadata { get; }

    // ── debug / git ─────────────────────────────────────────────────────
    public bool Debug { get; }
    public string? GitSha { get; }
    public string? GitOrg { get; }
    public string? GitRepo { get; }
    public string? GitProvider { get; }

    // ── transport ───────────────────────────────────────────────────────
    public int BatchMax { get; }
    public int FlushMs { get; }
    public bool GzipEnabled { get; }
    public bool Http2Enabled { get; }
    public int ConnectTimeoutMs { get; }
    public int TotalTimeoutMs { get; }

    // ── feature: function spans ─────────────────────────────────────────
    public bool FuncSpanEnable { get; }
    public bool FuncSpanCaptureArguments { get; }
    public bool FuncSpanCaptureReturnValue { get; }
    public int FuncSpanArgLimitBytes { get; }
    public int FuncSpanReturnLimitBytes { get; }
    public bool FuncSpanEnableSampling { get; }
    public double FuncSpanSampleRate { get; }
    public bool FuncSpanAutoCaptureChildren { get; }
    public bool FuncSpanParseJsonStrings { get; }
    public bool FuncSpanCaptureLocals { get; }

    // ── feature: network hops ───────────────────────────────────────────
    public bool NetworkCaptureRequestBody { get; }
    public bool NetworkCaptureResponseBody { get; }
    public bool NetworkCaptureRequestHeaders { get; }
    public bool NetworkCaptureResponseHeaders { get; }
    public int NetworkRequestLimitBytes { get; }
    public int NetworkResponseLimitBytes { get; }
    public List<string> DomainsToNotPropagateHeadersTo { get; }
    public List<string> RoutesToSkipNetworkHops { get; }
    public List<string> DisableInboundTracingOnRoutes { get; }

    // ── feature: print logs ─────────────────────────────────────────────
    public bool DisablePrintCapture { get; }
    public System.Text.RegularExpressions.Regex? LogIgnoreRegex { get; }

    // ── runtime soft locks ──────────────────────────────────────────────
    public string? InfrastructureType { get; private set; }
    /// <summary>
    /// InfrastructureType (declared just above) and IsLocal are the only properties with private
    /// setters. They hold the construction-time guess until RefineInfrastructure replaces them.
    /// </summary>
    public bool IsLocal { get; private set; }

    // ── exception ───────────────────────────────────────────────────────
    public int ExceptionStackDepth { get; }
    public bool ExceptionCaptureLocals { get; }

    /// <summary>
    /// Reads the environment at the moment Build runs, so later changes to variables have no effect
    /// on an existing instance. For most string settings a builder value wins even over a set
    /// variable, because the ?? chain stops at the first non-null.
    /// </summary>
    private SailfishConfig(Builder builder)
    {
        ApiKey = builder.ApiKey ?? GetEnv("SAILFISH_API_KEY") ?? "";
        GraphqlEndpoint = builder.GraphqlEndpoint ??
            GetEnv("SAILFISH_GRAPHQL_ENDPOINT") ??
            "https://api-service.telemetry.example/graphql/";
        ServiceUuid = GetEnv("SFT_SERVICE_UUID") ?? Guid.NewGuid().ToString();
        ServiceIdentifier = builder.ServiceIdentifier ?? GetEnv("SERVICE_IDENTIFIER") ?? "";
        ServiceVersion = builder.ServiceVersion ?? GetEnv("SERVICE_VERSION") ?? "";
        // Unlike ServiceIdentifier and ServiceVersion, which fall back to "", the display name
        // stays null when neither source supplies it.
        ServiceDisplayName = builder.ServiceDisplayName ?? GetEnv("SERVICE_DISPLAY_NAME");
        ServiceAdditionalMetadata = builder.ServiceAdditionalMetadata;

        // debug / git — priority: Builder > env vars > CI vars > .git/ auto-detect
        Debug = GetEnvBool("SF_DEBUG");
        // Variables are tried left to right and the first non-null wins. The .git directory scan
        // runs only when the builder and every listed variable leave the value null, because ??
        // short-circuits.
        GitSha = builder.GitSha ?? GetEnv("GIT_SHA") ?? GetEnv("VERCEL_GIT_COMMIT_SHA") ?? GetEnv("GITHUB_SHA") ?? GetEnv("CI_COMMIT_SHA") ?? GetEnv("BITBUCKET_COMMIT") ?? GetEnv("CIRCLE_SHA1") ?? GetEnv("HEROKU_SLUG_COMMIT") ?? GetEnv("RENDER_GIT_COMMIT") ?? GetEnv("RAILWAY_GIT_COMMIT_SHA") ?? GetEnv("CODEBUILD_RESOLVED_SOURCE_VERSION") ?? DetectGitShaFromDirectory();
        // Both lookups run on every build, even when builder values make them unneeded. Each git
        // field then picks its own first non-null source, so GitOrg and GitRepo can come from
        // different places, e.g. org from the builder and repo from the CI variables.
        var gitHubInfo = DetectGitRemoteInfo();
        var ciOrgRepo = DetectCiOrgRepo();
        GitOrg = builder.GitOrg ?? GetEnv("GIT_ORG") ?? GetEnv("VERCEL_GIT_REPO_OWNER") ?? ciOrgRepo?.org ?? gitHubInfo?.org;
        GitRepo = builder.GitRepo ?? GetEnv("GIT_REPO") ?? GetEnv("VERCEL_GIT_REPO_SLUG") ?? ciOrgRepo?.repo ?? gitHubInfo?.repo;
        // Provider has no CI-variable source; it comes from the builder, GIT_PROVIDER, or the host
        // in the origin remote URL.
        GitProvider = builder.GitProvider ?? GetEnv("GIT_PROVIDER") ?? gitHubInfo?.provider;

        // GetEnvInt keeps only positive integers, so SF_NBPOST_BATCH_MAX=0 or "abc" both give 512.
        BatchMax = GetEnvInt("SF_NBPOST_BATCH_MAX", 512);
        FlushMs = GetEnvInt("SF_NBPOST_FLUSH_MS", 2);
        GzipEnabled = GetEnv("SF_NBPOST_GZIP") == "1";
        Http2Enabled = GetEnv("SF_NBPOST_HTTP2") == "1";
        ConnectTimeoutMs = GetEnvInt("SF_NBPOST_CONNECT_TIMEOUT", 100);
        TotalTimeoutMs = GetEnvInt("SF_NBPOST_TOTAL_TIMEOUT", 700);

        // The flag is inverted, so function spans are on unless SF_FUNCSPAN_DISABLE is "true" or
        // "1".
        FuncSpanEnable = !GetEnvBool("SF_FUNCSPAN_DISABLE");
        FuncSpanCaptureArguments = GetEnvBool("SF_FUNCSPAN_CAPTURE_ARGUMENTS");
        FuncSpanCaptureReturnValue = GetEnvBool("SF_FUNCSPAN_CAPTURE_RETURN_VALUE");
        // The variable is read in megabytes and converted to bytes: unset gives 1 × 1024 × 1024 =
        // 1048576, and "3" gives 3145728.
        FuncSpanArgLimitBytes = GetEnvInt("SF_FUNCSPAN_ARG_LIMIT_MB", 1) * 1024 * 1024;
        FuncSpanReturnLimitBytes = GetEnvInt("SF_FUNCSPAN_RETURN_LIMIT_MB", 1) * 1024 * 1024;
        FuncSpanEnableSampling = GetEnvBool("SF_FUNCSPAN_ENABLE_SAMPLING");
        FuncSpanSampleRate = GetEnvDouble("SF_FUNCSPAN_SAMPLE_RATE", 1.0);
        FuncSpanAutoCaptureChildren = GetEnvBool("SF_FUNCSPAN_AUTOCAPTURE_ALL_CHILD_FUNCTIONS");
        FuncSpanParseJsonStrings = GetEnvBool("SF_FUNCSPAN_PARSE_JSON_STRINGS");
        FuncSpanCaptureLocals = GetEnvBool("SF_FUNCSPAN_CAPTURE_LOCALS");

        NetworkCaptureRequestBody = GetEnvBool("SF_NETWORKHOP_CAPTURE_REQUEST_BODY");
        NetworkCaptureResponseBody = GetEnvBool("SF_NETWORKHOP_CAPTURE_RESPONSE_BODY");
        NetworkCaptureRequestHeaders = GetEnvBool("SF_NETWORKHOP_CAPTURE_REQUEST_HEADERS");
        NetworkCaptureResponseHeaders = GetEnvBool("SF_NETWORKHOP_CAPTURE_RESPONSE_HEADERS");
        NetworkRequestLimitBytes = GetEnvInt("SF_NETWORKHOP_REQUEST_LIMIT_MB", 1) * 1024 * 1024;
        NetworkResponseLimitBytes = GetEnvInt("SF_NETWORKHOP_RESPONSE_LIMIT_MB", 1) * 1024 * 1024;
        // Both lists come only from the builder and are stored as the same List objects the caller
        // passed; there is no environment fallback.
        DomainsToNotPropagateHeadersTo = builder.DomainsToNotPropagateHeadersTo ?? new List<string>();
        RoutesToSkipNetworkHops = builder.RoutesToSkipNetworkHops ?? new List<string>();
        var disableRoutesEnv = GetEnv("SF_DISABLE_INBOUND_NETWORK_TRACING_ON_ROUTES");
        DisableInboundTracingOnRoutes = disableRoutesEnv != null
            ? disableRoutesEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : new List<string>();

        DisablePrintCapture = GetEnvBool("SF_DISABLE_PRINT_CAPTURE");
        var ignorePattern = GetEnv("SF_LOG_IGNORE_REGEX");
        // The pattern is compiled once here. An invalid pattern makes the Regex constructor throw
        // ArgumentException, which escapes Build.
        LogIgnoreRegex = ignorePattern != null ? new System.Text.RegularExpressions.Regex(ignorePattern, System.Text.RegularExpressions.RegexOptions.Compiled) : null;

        // IsLocal resolves in three steps. SF_IS_LOCAL wins when set, but only the exact lowercase
        // "true" counts, so "1" or "TRUE" give false, unlike GetEnvBool. Any detected platform
        // then forces false. Otherwise the hostname check decides.
        InfrastructureType = DetectInfrastructure();
        var isLocalEnv = GetEnv("SF_IS_LOCAL");
        if (isLocalEnv != null)
            IsLocal = isLocalEnv == "true";
        else if (InfrastructureType != null)
            IsLocal = false;
        else
            IsLocal = IsHostnameLocal();

        // Default depth of 50; non-positive or unparsable values also fall back to 50.
        ExceptionStackDepth = GetEnvInt("SAILFISH_EXCEPTION_STACK_DEPTH_CODE_TRACE_DEPTH", 50);
        ExceptionCaptureLocals = GetEnvBool("SF_EXCEPTION_CAPTURE_LOCALS");
    }

    // ── git metadata auto-detection ───────────────────────────────────

    /// <summary>Reads .git/ files directly (no process calls). Finds the enclosing git
    /// repo by walking up from the current working directory.</summary>
    private static string? DetectGitShaFromDirectory()
    {
        // Stops at the first ancestor that has a .git directory and returns null if HEAD or the
        // ref can't be resolved there; it does not keep climbing. A .git that is a file rather
        // than a directory fails Directory.Exists, so the walk continues past it.
        try
        {
            string? dir = Directory.GetCurrentDirectory();
            while (dir != null)
            {
                string gitDir = Path.Combine(dir, ".git");
                if (Directory.Exists(gitDir))
                {
                    string headPath = Path.Combine(gitDir, "HEAD");
                    if (!File.Exists(headPath)) return null;
                    string head = File.ReadAllText(headPath).Trim();

                    // A HEAD without "ref:" is taken as a bare commit id and cut to its first 40
                    // characters; anything shorter yields null.
                    if (!head.StartsWith("ref:"))
                        return head.Length >= 40 ? head[..40] : null;

                    // For HEAD "ref: refs/heads/main" the ref name is "refs/heads/main", read from
                    // .git/refs/heads/main with separators adapted to the platform.
                    string refName = head["ref:".Length..].Trim();
                    string refPath = Path.Combine(gitDir, refName.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(refPath))
                    {
                        string sha = File.ReadAllText(refPath).Trim();
                        return sha.Length >= 40 ? sha[..40] : null;
                    }

                    // Fallback when the loose ref file is absent. Each packed-refs line is "<sha>
                    // <ref>". Lines starting with "#" are headers and lines starting with "^"
                    // carry peeled tag ids, so both are skipped.
                    string packedRefs = Path.Combine(gitDir, "packed-refs");
                    if (File.Exists(packedRefs))
                    {
                        foreach (var line in File.ReadLines(packedRefs))
                        {
                            if (line.StartsWith("#") || line.StartsWith("^")) continue;
                            var parts = line.Split(' ', 2);
                            if (parts.Length == 2 && parts[1].Trim() == refName)
                                return parts[0].Length >= 40 ? parts[0][..40] : null;
                        }
                    }
                    return null;
                }
                // GetParent returns null at the filesystem root, which ends the loop.
                dir = Directory.GetParent(dir)?.FullName;
            }
        }
        catch { /* swallow — not in a git repo, or no permissions */ }
        return null;
    }

    /// <summary>Auto-detect org, repo, and provider from .git/config remote URL.
    /// Supports GitHub and other git hosts (GitLab, Bitbucket, etc.).
    /// Returns null tuple if no .git/config exists — does not throw.</summary>
    private static (string? org, string? repo, string? provider)? DetectGitRemoteInfo()
    {
        // Uses the first .git/config found walking up from the working directory. It returns null
        // when that file has no origin url or the url matches neither pattern in ParseGitUrl.
        try
        {
            string? dir = Directory.GetCurrentDirectory();
            while (dir != null)
            {
                string configPath = Path.Combine(dir, ".git", "config");
                if (File.Exists(configPath))
                {
                    string? url = ParseGitRemoteUrl(configPath);
                    if (url == null) return null;
                    return ParseGitUrl(url);
                }
                dir = Directory.GetParent(dir)?.FullName;
            }
        }
        catch { /* swallow — not in a git repo, or no permissions */ }
        return null;
    }

    /// <summary>CI-specific org/repo detection: GITHUB_REPOSITORY "owner/name",
    /// CI_PROJECT_NAMESPACE + CI_PROJECT_NAME, BITBUCKET_REPO_OWNER + SLUG, CIRCLE_PROJECT_USERNAME + REPONAME.</summary>
    private static (string? org, string? repo)? DetectCiOrgRepo()
    {
        // GitHub Actions: GITHUB_REPOSITORY = "owner/name"
        var ghRepo = GetEnv("GITHUB_REPOSITORY");
        // Splits on the first slash only: "team/app" gives ("team", "app"), while "team/" fails
        // the non-empty check and falls through to the GitLab, Bitbucket and CircleCI variables.
        if (!string.IsNullOrEmpty(ghRepo))
        {
            var parts = ghRepo.Split('/', 2);
            if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]))
                return (parts[0], parts[1]);
        }

        // GitLab CI: CI_PROJECT_NAMESPACE + CI_PROJECT_NAME
        var glNamespace = GetEnv("CI_PROJECT_NAMESPACE");
        var glName = GetEnv("CI_PROJECT_NAME");
        if (!string.IsNullOrEmpty(glNamespace) && !string.IsNullOrEmpty(glName))
            return (glNamespace, glName);

        // Bitbucket (Pipelines or legacy): BITBUCKET_REPO_OWNER + BITBUCKET_REPO_SLUG
        var bbOwner = GetEnv("BITBUCKET_REPO_OWNER");
        var bbRepo = GetEnv("BITBUCKET_REPO_SLUG");
        if (!string.IsNullOrEmpty(bbOwner) && !string.IsNullOrEmpty(bbRepo))
            return (bbOwner, bbRepo);

        // CircleCI: CIRCLE_PROJECT_USERNAME + CIRCLE_PROJECT_REPONAME
        var circleUser = GetEnv("CIRCLE_PROJECT_USERNAME");
        var circleRepo = GetEnv("CIRCLE_PROJECT_REPONAME");
        if (!string.IsNullOrEmpty(circleUser) && !string.IsNullOrEmpty(circleRepo))
            return (circleUser, circleRepo);

        return null;
    }

    /// <summary>Parse remote.origin.url from a .git/config file.</summary>
    private static string? ParseGitRemoteUrl(string gitConfigPath)
    {
        // Tracks whether the current line lies inside the [remote "origin"] section. Any other
        // section header ends it, and the first url line inside it is returned. "url =
        // git@host:team/app.git" yields "git@host:team/app.git".
        bool inOrigin = false;
        foreach (var line in File.ReadLines(gitConfigPath))
        {
            var trimmed = line.Trim();
            if (trimmed == "[remote \"origin\"]")
            {
                inOrigin = true;
                continue;
            }
            if (trimmed.StartsWith('['))
            {
                inOrigin = false;
                continue;
            }
            if (inOrigin && trimmed.StartsWith("url"))
            {
                var eqIdx = trimmed.IndexOf('=');
                if (eqIdx >= 0)
                    return trimmed[(eqIdx + 1)..].Trim();
            }
        }
        return null;
    }

    /// <summary>Extract org, repo, and source control type from a git remote URL.</summary>
    private static (string? org, string? repo, string? provider)? ParseGitUrl(string url)
    {
        // SSH: git@github.com:org/repo.git
        var sshMatch = System.Text.RegularExpressions.Regex.Match(url, @"^git@([^:]+):([^/]+)/(.+?)(?:\.git)?$");
        if (sshMatch.Success)
        {
            var host = sshMatch.Groups[1].Value;
            var org = sshMatch.Groups[2].Value;
            var repo = sshMatch.Groups[3].Value;
            return (org, repo, DetectProvider(host));
        }

        // HTTPS: https://github.com/org/repo.git
        var httpsMatch = System.Text.RegularExpressions.Regex.Match(url, @"^https?://([^/]+)/([^/]+)/(.+?)(?:\.git)?$");
        if (httpsMatch.Success)
        {
            var host = httpsMatch.Groups[1].Value;
            var org = httpsMatch.Groups[2].Value;
            var repo = httpsMatch.Groups[3].Value;
            return (org, repo, DetectProvider(host));
        }

        return null;
    }

    /// <summary>Normalize a hostname to a source control provider name.</summary>
    private static string DetectProvider(string host)
    {
        // A substring test, so a self-hosted "github.corp.test" also maps to "github". The checks
        // run in this order and the first hit wins.
        if (host.Contains("github")) return "github";
        if (host.Contains("gitlab")) return "gitlab";
        if (host.Contains("bitbucket")) return "bitbucket";
        // Unknown hosts are returned as-is
        return host;
    }

    // ── runtime infrastructure detection ──────────────────────────────

    /// <summary>Best-effort cloud/container platform detection from well-known env vars.</summary>
    private static string? DetectInfrastructure()
    {
        // The first variable found wins in the listed order, so the order decides the result when
        // several are set. The /.dockerenv file is checked last, and an exception there is ignored
        // and treated as no match.
        if (GetEnv("KUBERNETES_SERVICE_HOST") != null) return "kubernetes";
        if (GetEnv("AWS_EXECUTION_ENV") != null) return "aws-ecs";
        if (GetEnv("AWS_LAMBDA_FUNCTION_NAME") != null) return "aws-lambda";
        if (GetEnv("GOOGLE_CLOUD_PROJECT") != null) return "gcp";
        if (GetEnv("AZURE_FUNCTIONS_ENVIRONMENT") != null) return "azure-functions";
        if (GetEnv("VERCEL") != null) return "vercel";
        if (GetEnv("NETLIFY") != null) return "netlify";
        if (GetEnv("FLY_APP_NAME") != null) return "fly";
        if (GetEnv("RENDER_SERVICE_ID") != null) return "render";
        if (GetEnv("RAILWAY_ENVIRONMENT") != null) return "railway";
        try { if (File.Exists("/.dockerenv")) return "docker"; } catch { }
        return null;
    }

    /// <summary>Best-effort hostname-based is-local detection.</summary>
    private static bool IsHostnameLocal()
    {
        // Any machine name containing "local" in any case counts, e.g. "dev-localbox". An empty
        // name or an exception is also treated as local.
        try
        {
            var host = Environment.MachineName;
            if (string.IsNullOrEmpty(host)) return true;
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.Contains("local", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch { return true; }
    }

    private static string? GetEnv(string name) => Environment.GetEnvironmentVariable(name);
    /// <summary>
    /// Case-insensitive: "TRUE" and "1" give true; "yes", empty or unset give false.
    /// </summary>
    private static bool GetEnvBool(string name) =>
        GetEnv(name)?.ToLowerInvariant() is "true" or "1";
    /// <summary>
    /// Unparsable, zero and negative values all fall back to defaultValue.
    /// </summary>
    private static int GetEnvInt(string name, int defaultValue) =>
        int.TryParse(GetEnv(name), out var v) && v > 0 ? v : defaultValue;
    /// <summary>
    /// Unlike GetEnvInt there is no range check: negative values or values above 1.0 pass through
    /// as given, and parsing uses the invariant culture's decimal point.
    /// </summary>
    private static double GetEnvDouble(string name, double defaultValue) =>
        double.TryParse(GetEnv(name), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

    /// <summary>Called by transport layer after first HTTP response to refine infrastructure detection.</summary>
    internal void RefineInfrastructure(string? provider, bool isLocal)
    {
        // A null provider keeps the current InfrastructureType, but IsLocal is overwritten
        // unconditionally, replacing even a value set from SF_IS_LOCAL.
        if (provider != null) InfrastructureType = provider;
        IsLocal = isLocal;
    }

    /// <summary>True if path matches any pattern in <see cref="DisableInboundTracingOnRoutes"/>.
    /// Patterns ending with <c>*</c> match by prefix; all others match exactly.</summary>
    public bool ShouldSkipRoute(string path)
    {
        foreach (var pattern in DisableInboundTracingOnRoutes)
        {
            if (pattern.EndsWith("*"))
            {
                if (path.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (path.Equals(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>True if host matches any entry in <see cref="DomainsToNotPropagateHeadersTo"/>.</summary>
    public bool ShouldSkipDomain(string host)
    {
        // The leading dot makes this a subdomain match: "internal.test" matches
        // "api.internal.test" but not "notinternal.test". Case is ignored.
        foreach (var skip in DomainsToNotPropagateHeadersTo)
            if (host.Equals(skip, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + skip, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // ── Builder ────────────────────────────────────────────────────────

    public sealed class Builder
    {
        /// <summary>
        /// Fields left unset stay null, which tells the constructor to fall back to environment
        /// variables or defaults.
        /// </summary>
        internal string? ApiKey, GraphqlEndpoint, ServiceIdentifier, ServiceVersion,
            ServiceDisplayName, GitSha, GitOrg, GitRepo, GitProvider;
        internal Dictionary<string, string>? ServiceAdditionalMetadata;
        internal List<string>? DomainsToNotPropagateHeadersTo, RoutesToSkipNetworkHops;

        /// <summary>
        /// Each setter overwrites the previous value, so the last call wins, and returns the same
        /// builder for chaining. Passing null stores null and restores the fallback.
        /// </summary>
        public Builder SetApiKey(string apiKey) { ApiKey = apiKey; return this; }
        public Builder SetGraphqlEndpoint(string endpoint) { GraphqlEndpoint = endpoint; return this; }
        public Builder SetServiceIdentifier(string id) { ServiceIdentifier = id; return this; }
        public Builder SetServiceVersion(string version) { ServiceVersion = version; return this; }
        public Builder SetServiceDisplayName(string name) { ServiceDisplayName = name; return this; }
        public Builder SetGitSha(string sha) { GitSha = sha; return this; }
        public Builder SetGitOrg(string org) { GitOrg = org; return this; }
        public Builder SetGitRepo(string repo) { GitRepo = repo; return this; }
        public Builder SetGitProvider(string provider) { GitProvider = provider; return this; }
        public Builder SetServiceAdditionalMetadata(Dictionary<string, string> metadata)
        { ServiceAdditionalMetadata = metadata; return this; }
        public Builder SetDomainsToNotPropagateHeadersTo(List<string> domains)
        { DomainsToNotPropagateHeadersTo = domains; return this; }
        public Builder SetRoutesToSkipNetworkHops(List<string> routes)
        { RoutesToSkipNetworkHops = routes; return this; }

        /// <summary>
        /// Each call reads the environment again and builds an independent instance, each with its
        /// own ServiceUuid when SFT_SERVICE_UUID is unset.
        /// </summary>
        public SailfishConfig Build() => new(this);
    }
}
