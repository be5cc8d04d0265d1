using System.Text.Json;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;

namespace EldaZo;

/// <summary>
/// Global funcspan configuration — loaded from .sailfish file or env var overrides.
/// Per-file/function overrides are resolved at patch time via FuncspanConfigLoader.
/// </summary>
public sealed class FuncspanConfig
{
    /// <summary>When true, capture function argument values as span attributes.</summary>
    public bool CaptureArguments { get; init; }

    /// <summary>When true, capture return value as span attribute.</summary>
    public bool CaptureReturnValue { get; init; }

    /// <summary>Max serialized bytes per captured argument (in MB).</summary>
    public double ArgLimitMb { get; init; } = 1.0;

    /// <summary>Max serialized bytes for return value capture (in MB).</summary>
    public double ReturnLimitMb { get; init; } = 1.0;

    /// <summary>Fraction of calls to capture args/return (0.0–1.0).</summary>
    public double SampleRate { get; init; } = 1.0;

    /// <summary>When true, also emit spans for calls from non-patched externally → instrumented code.</summary>
    public bool AutocaptureAllChildren { get; init; }

    /// <summary>When true, use Bernoulli sampling at patch time for high-volume functions.</summary>
    public bool EnableSampling { get; init; }

    /// <summary>When true, spans created by EldaZo (HTTP, SQL, Supabase) also receive fs.return_value.
    /// Set false to keep instrumented spans free of function-level data.</summary>
    public bool CaptureEldaZo { get; init; } = true;

    /// <summary>When true, attempt to parse string args/returns as JSON and capture structured objects.</summary>
    public bool ParseJsonStrings { get; init; }

    /// <summary>Convert MB limits to bytes for use in FunctionPatchProxy.</summary>
    public int ArgLimitBytes => (int)(ArgLimitMb * 1024 * 1024);
    /// <summary>
    /// Casts truncate toward zero; 1.5 MB gives 1572864 bytes. Values above about 2047 MB overflow
    /// int.
    /// </summary>
    public int ReturnLimitBytes => (int)(ReturnLimitMb * 1024 * 1024);

    /// <summary>
    /// Creates a FuncspanConfig from environment-variable-based SailfishConfig.
    /// Used as the base layer before .sailfish overrides.
    /// </summary>
    internal static FuncspanConfig FromEnvConfig(SailfishConfig config) => new()
    {
        CaptureArguments      = config.FuncSpanCaptureArguments,
        CaptureReturnValue    = config.FuncSpanCaptureReturnValue,
        ArgLimitMb            = config.FuncSpanArgLimitBytes / (1024.0 * 1024.0),
        ReturnLimitMb         = config.FuncSpanReturnLimitBytes / (1024.0 * 1024.0),
        SampleRate            = config.FuncSpanSampleRate,
        AutocaptureAllChildren = config.FuncSpanAutoCaptureChildren,
        EnableSampling        = config.FuncSpanEnableSampling,
        CaptureEldaZo         = true,  // env-based path always captures
        ParseJsonStrings      = config.FuncSpanParseJsonStrings,
    };
}

/// <summary>
/// Loads .sailfish config files (YAML, TOML, JSON) and provides per-file/function funcspan config resolution.
/// </summary>
internal sealed class FuncspanConfigLoader
{
    /// <summary>
    /// Stays null when no config file is found or loading fails; callers must check for null.
    /// </summary>
    private static FuncspanConfigLoader? _instance;
    internal static FuncspanConfigLoader? Instance => _instance;

    // Cache resolved configs keyed by "filePath::functionName"
    private readonly Dictionary<string, FuncspanConfig> _cache = new();

    // Cache resolved pragma JSON elements keyed by file path (null = no pragmas found)
    private readonly Dictionary<string, JsonElement?> _pragmaCache = new();

    private const string PragmaPrefix = "// sailfish-funcspan:";
    private const int PragmaMaxLines  = 50; // only scan the file header region

    // Near-raw JSON document — everything else (yaml/toml) is converted to JSON first
    private readonly JsonDocument _document;
    private readonly JsonElement? _defaultSection;
    private readonly JsonElement? _filesSection;
    private readonly JsonElement? _functionsSection;
    private readonly string _configDir;

    private FuncspanConfigLoader(
        JsonDocument document,
        JsonElement? defaultSection,
        JsonElement? filesSection,
        JsonElement? functionsSection,
        string configDir)
    {
        _document       = document;
        _defaultSection = defaultSection;
        _filesSection   = filesSection;
        _functionsSection = functionsSection;
        _configDir      = configDir;
    }

    /// <summary>
    /// Load .sailfish file from CWD upward through all parent directories.
    /// Sets the static Instance (or null if no file found).
    /// Always called at startup whether or not funcspan is enabled — instance is used at patch time.
    /// </summary>
    internal static void Load()
    {
        try
        {
            // The walk ends at the first directory holding either form of config, so a nearer file
            // hides all configs further up.
            var (content, dir, format) = FindConfigFile();
            if (content is null || dir is null)
            {
                _instance = null;
                return;
            }

            var json = ConvertToJson(content, format);
            if (json is null)
            {
                _instance = null;
                return;
            }

            // The document is kept in the loader, not disposed here, because the section elements
            // stored below point into it and would be invalid once it was disposed.
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Extract optional "funcspan" wrapper key
            JsonElement funcspanRoot = root;
            // Both a root object with a "funcspan" key and a bare root are accepted; a wrapper key
            // found there takes over as the root.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("funcspan", out var wrapper))
                funcspanRoot = wrapper;

            JsonElement? defaultSection = funcspanRoot.ValueKind == JsonValueKind.Object &&
                                          funcspanRoot.TryGetProperty("default", out var def) ? def : null;
            JsonElement? filesSection = funcspanRoot.ValueKind == JsonValueKind.Object &&
                                        funcspanRoot.TryGetProperty("files", out var files) ? files : null;
            JsonElement? functionsSection = funcspanRoot.ValueKind == JsonValueKind.Object &&
                                             funcspanRoot.TryGetProperty("functions", out var funcs) ? funcs : null;

            _instance = new FuncspanConfigLoader(doc, defaultSection, filesSection, functionsSection, dir);
        }
        catch
        {
            // Any read or parse failure leaves no loader, so patching falls back to env-only
            // settings rather than failing startup.
            _instance = null;
        }
    }

    /// <summary>
    /// Resolve the final FuncspanConfig for a given file path and function name.
    /// Merges env vars → file config → per-file override → per-function override (cascade).
    /// Results are cached.
    /// </summary>
    internal FuncspanConfig Resolve(string? filePath, string functionName, SailfishConfig envConfig)
    {
        // A null filePath gives a key like "::Foo", which is separate from keys for real paths.
        var key = $"{filePath}::{functionName}";
        lock (_cache)
        {
            // The lock only guards the dictionary; two threads may both build the same entry, and
            // the last write wins with an equal value.
            if (_cache.TryGetValue(key, out var cached))
                return cached;
        }

        // Layer 0: env-based defaults
        var builder = new ConfigBuilder(envConfig);

        // Layer 1: [default] section from .sailfish
        if (_defaultSection.HasValue && _defaultSection.Value.ValueKind == JsonValueKind.Object)
            builder.Apply(_defaultSection.Value);

        // Layer 2: [files."pattern"] — applies to any file whose path matches
        if (filePath is not null && _filesSection.HasValue &&
            _filesSection.Value.ValueKind == JsonValueKind.Object)
        {
            // Patterns are tried in document order, so a more specific pattern must come before a
            // broader one.
            foreach (var prop in _filesSection.Value.EnumerateObject())
            {
                if (MatchesFilePattern(filePath, prop.Name, _configDir))
                {
                    builder.Apply(prop.Value);
                    break; // first match wins
                }
            }
        }

        // Layer 2.5: file-level pragma — // sailfish-funcspan: {...} in first N lines
        if (filePath is not null)
        {
            var pragma = GetFilePragma(filePath);
            if (pragma.HasValue && pragma.Value.ValueKind == JsonValueKind.Object)
                builder.Apply(pragma.Value);
        }

        // Layer 3: [functions."pattern"] — applies to specific functions
        if (functionName is not null && _functionsSection.HasValue &&
            _functionsSection.Value.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in _functionsSection.Value.EnumerateObject())
            {
                // filePath may be null here; file-qualified function patterns then match on the
                // function name alone.
                if (MatchesFunctionPattern(filePath, functionName, prop.Name, _configDir))
                {
                    builder.Apply(prop.Value);
                    break; // first match wins
                }
            }
        }

        var result = builder.Build();
        lock (_cache)
            _cache[key] = result;
        return result;
    }

    // ── File discovery ──────────────────────────────────────────────────────

    private static (string? content, string? dir, string format) FindConfigFile()
    {
        var dir = Directory.GetCurrentDirectory();
        while (dir is not null)
        {
            // Single-file form: <dir>/.sailfish (no extension — format auto-detected)
            var singleFile = Path.Combine(dir, ".sailfish");
            // A .sailfish path that is a directory fails File.Exists, so the directory form below
            // is checked next.
            if (File.Exists(singleFile))
                return (File.ReadAllText(singleFile), dir, "auto");

            // Multi-file form: <dir>/.sailfish/config.{json,toml,yaml,yml}
            var configDir = Path.Combine(dir, ".sailfish");
            if (Directory.Exists(configDir))
            {
                // The array order sets precedence when several config files exist: json, then
                // toml, then yaml, then yml.
                string[] candidates = ["config.json", "config.toml", "config.yaml", "config.yml"];
                foreach (var candidate in candidates)
                {
                    var path = Path.Combine(configDir, candidate);
                    if (!File.Exists(path)) continue;
                    var fmt = candidate.EndsWith(".json") ? "json"
                            : candidate.EndsWith(".toml") ? "toml" : "yaml";
                    return (File.ReadAllText(path), dir, fmt);
                }
            }

            var parent = Directory.GetParent(dir);
            // GetParent returns null at the filesystem root, which ends the loop.
            dir = parent?.FullName;
        }

        return (null, null, "");
    }

    // ── Format conversion → JSON ─────────────────────────────────────────────

    private static string? ConvertToJson(string content, string format)
    {
        // JSON — just validate it parses
        if (format == "json")
        {
            if (!TryParseJson(content)) return null;
            return content;
        }

        // TOML
        if (format == "toml")
            return ConvertTomlToJson(content);

        // YAML
        if (format == "yaml")
            return ConvertYamlToJson(content);

        // "auto" — try JSON first, then TOML, then YAML
        if (TryParseJson(content)) return content;
        // In auto mode a file that parses as both JSON and TOML is treated as JSON; YAML is tried
        // last because it accepts almost any text.
        var toml = ConvertTomlToJson(content);
        if (toml is not null) return toml;
        return ConvertYamlToJson(content);
    }

    internal static bool TryParseJson(string content)
    {
        // The parsed document is disposed at once; only validity is needed.
        try { JsonDocument.Parse(content).Dispose(); return true; }
        catch { return false; }
    }

    private static string? ConvertTomlToJson(string content)
    {
        try
        {
            var model = Toml.ToModel(content);
            var obj = ConvertTomlValue(model);
            return JsonSerializer.Serialize(obj);
        }
        catch { return null; }
    }

    /// <summary>
    /// Tomlyn tables and arrays become plain dictionaries and lists so System.Text.Json can
    /// serialize them.
    /// </summary>
    private static object? ConvertTomlValue(object? value) => value switch
    {
        TomlTable table => table.ToDictionary(kv => kv.Key, kv => ConvertTomlValue(kv.Value)),
        TomlArray arr   => arr.Select(ConvertTomlValue).ToList(),
        TomlTableArray ta => ta.Select(ConvertTomlValue).ToList(),
        _               => value // string, long, double, bool — pass through as-is
    };

    private static string? ConvertYamlToJson(string content)
    {
        try
        {
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder().Build();
            var obj = deserializer.Deserialize<object?>(new StringReader(content));
            // An empty or null YAML document counts as no config.
            if (obj is null) return null;
            var converted = ConvertYamlValue(obj);
            return JsonSerializer.Serialize(converted);
        }
        catch { return null; }
    }

    private static object? ConvertYamlValue(object? value) => value switch
    {
        Dictionary<object, object> dict =>
            dict.ToDictionary(kv => kv.Key?.ToString() ?? "", kv => ConvertYamlValue(kv.Value)),
        List<object> list => list.Select(ConvertYamlValue).ToList(),
        string s => ParseYamlScalar(s),
        _ => value
    };

    /// <summary>
    /// The default YamlDotNet deserializer gives scalars as strings, so they are typed here: "true"
    /// becomes bool, "3" long, "0.5" double. Quoted YAML values are coerced the same way.
    /// </summary>
    private static object? ParseYamlScalar(string s)
    {
        if (bool.TryParse(s, out var b)) return b;
        // long.TryParse uses the current culture, while the double parse below uses invariant
        // culture.
        if (long.TryParse(s, out var l)) return l;
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        return s;
    }

    // ── File pragma scanning ─────────────────────────────────────────────────

    /// <summary>
    /// Scan the first 50 lines of a source file for a funcspan configuration pragma:
    /// <code>// sailfish-funcspan: {"capture_arguments": true, "sample_rate": 0.1}</code>
    /// Returns the merged JSON object from all matching lines (last value wins per key).
    /// Returns null if no pragma lines are found.
    /// </summary>
    private JsonElement? GetFilePragma(string filePath)
    {
        lock (_pragmaCache)
        {
            if (_pragmaCache.TryGetValue(filePath, out var cached))
                return cached;
        }

        var result = ScanFilePragmas(filePath);
        lock (_pragmaCache)
            _pragmaCache[filePath] = result;
        return result;
    }

    private static JsonElement? ScanFilePragmas(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            // Collect merged properties from all pragma lines
            Dictionary<string, object?>? merged = null;

            var lineCount = 0;
            foreach (var line in File.ReadLines(filePath))
            {
                if (++lineCount > PragmaMaxLines) break;

                var trimmed = line.TrimStart();
                if (!trimmed.StartsWith(PragmaPrefix, StringComparison.Ordinal))
                    continue;

                // Text after the prefix must be one complete JSON object on that line.
                var json = trimmed[PragmaPrefix.Length..].Trim();
                if (string.IsNullOrEmpty(json)) continue;

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;

                    merged ??= new Dictionary<string, object?>();
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        // Last value for a key wins (per spec)
                        merged[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.True  => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => prop.Value.GetDouble(),
                            JsonValueKind.String => prop.Value.GetString(),
                            _ => null
                        };
                    }
                }
                catch { /* malformed pragma line — skip */ }
            }

            if (merged is null) return null;

            var mergedJson = JsonSerializer.Serialize(merged);
            using var mergedDoc = JsonDocument.Parse(mergedJson);
            // Clone detaches the element from mergedDoc, which is disposed on return.
            return mergedDoc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    // ── Glob matching ────────────────────────────────────────────────────────

    /// <summary>
    /// Matches a file path against a glob/suffix pattern.
    /// Patterns without wildcards match as a suffix of the relative path.
    /// </summary>
    private static bool MatchesFilePattern(string filePath, string pattern, string configDir)
    {
        // Normalize separators
        var normalizedPath    = Path.GetRelativePath(configDir, filePath).Replace('\\', '/');
        // Backslashes in patterns are turned into forward slashes, so Windows-style patterns match
        // the same paths.
        pattern = pattern.Replace('\\', '/');

        // Wildcard patterns are tried against both the relative path and the bare file name, so
        // "*.cs" matches files in subdirectories.
        if (pattern.Contains('*') || pattern.Contains('?'))
        {
            // Full glob matching
            if (GlobMatch(pattern, normalizedPath)) return true;
            // Also try matching just the filename
            if (GlobMatch(pattern, Path.GetFileName(filePath))) return true;
        }
        else
        {
            // Suffix matching: "app/context/emailDatabase.ts" matches ".../src/app/context/emailDatabase.ts"
            if (normalizedPath.EndsWith("/" + pattern, StringComparison.OrdinalIgnoreCase)) return true;
            // The suffix starts at a segment boundary, so "Db.ts" does not match "emailDb.ts".
            if (normalizedPath.Equals(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private static bool MatchesFunctionPattern(string? filePath, string functionName, string pattern, string configDir)
    {
        // Split "file_pattern::FunctionPattern" if present
        var sepIdx = pattern.IndexOf("::", StringComparison.Ordinal);
        // With "file::func", both parts must match, but a null filePath skips the file check.
        if (sepIdx >= 0)
        {
            var filePat = pattern[..sepIdx];
            var funcPat = pattern[(sepIdx + 2)..];
            if (!FuncNameMatch(functionName, funcPat)) return false;
            if (filePath is not null && !MatchesFilePattern(filePath, filePat, configDir)) return false;
            return true;
        }

        return FuncNameMatch(functionName, pattern);
    }

    private static bool FuncNameMatch(string functionName, string pattern)
    {
        // Exact match (case-insensitive)
        if (functionName.Equals(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        // Suffix match: "getProfile" matches "ProfileController.getProfile"
        if (functionName.EndsWith("." + pattern, StringComparison.OrdinalIgnoreCase)) return true;
        // Wildcard: "MyService.*"
        if (pattern.EndsWith(".*"))
        {
            // "MyService.*" keeps "MyService." with its dot, so it does not match "MyServiceImpl.Run".
            var prefix = pattern[..^1];
            return functionName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        // Full glob
        return pattern.Contains('*') && GlobMatch(pattern, functionName);
    }

    /// <summary>
    /// ** is swapped for a NUL placeholder before single * is handled, so it is not split into two
    /// [^/]* pieces.
    /// </summary>
    private static bool GlobMatch(string pattern, string input)
    {
        // Convert glob to regex: escape everything then un-escape * and ?
        var escaped = Regex.Escape(pattern)
            .Replace("\\*\\*", "\x00")        // temp placeholder for **
            .Replace("\\*", "[^/]*")           // * = any non-slash chars
            .Replace("\\?", "[^/]")            // ? = one non-slash char
            .Replace("\x00", ".*");             // ** = anything including slashes
        // The match is anchored at both ends, so the whole input must match the pattern.
        var regex = $"^{escaped}$";
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }

    // ── Config builder ───────────────────────────────────────────────────────

    private sealed class ConfigBuilder
    {
        private bool _captureArguments;
        private bool _captureReturnValue;
        private double _argLimitMb;
        private double _returnLimitMb;
        private double _sampleRate;
        private bool _autocaptureAllChildren;
        private bool _enableSampling;
        private bool _captureEldaZo;
        private bool _parseJsonStrings;

        /// <summary>
        /// The starting values repeat FuncspanConfig.FromEnvConfig; if one changes, the other must
        /// change the same way.
        /// </summary>
        public ConfigBuilder(SailfishConfig envConfig)
        {
            _captureArguments       = envConfig.FuncSpanCaptureArguments;
            _captureReturnValue     = envConfig.FuncSpanCaptureReturnValue;
            _argLimitMb             = envConfig.FuncSpanArgLimitBytes / (1024.0 * 1024.0);
            _returnLimitMb          = envConfig.FuncSpanReturnLimitBytes / (1024.0 * 1024.0);
            _sampleRate             = envConfig.FuncSpanSampleRate;
            _autocaptureAllChildren = envConfig.FuncSpanAutoCaptureChildren;
            _enableSampling         = envConfig.FuncSpanEnableSampling;
            _captureEldaZo          = true;
            _parseJsonStrings       = envConfig.FuncSpanParseJsonStrings;
        }

        public void Apply(JsonElement section)
        {
            // Non-object sections are ignored, so a scalar under a pattern key has no effect.
            if (section.ValueKind != JsonValueKind.Object) return;

            if (TryGetBool(section, "capture_arguments", out var ca)) _captureArguments = ca;
            // The include_ aliases are applied after the capture_ keys, so when both appear in one
            // section, include_ wins.
            if (TryGetBool(section, "include_arguments", out var ia)) _captureArguments = ia;
            if (TryGetBool(section, "capture_return_value", out var cr)) _captureReturnValue = cr;
            if (TryGetBool(section, "include_return_value", out var ir)) _captureReturnValue = ir;
            if (TryGetDouble(section, "arg_limit_mb", out var amb)) _argLimitMb = amb;
            if (TryGetDouble(section, "return_limit_mb", out var rmb)) _returnLimitMb = rmb;
            if (TryGetDouble(section, "sample_rate", out var sr)) _sampleRate = sr;
            if (TryGetBool(section, "autocapture_all_children", out var aac)) _autocaptureAllChildren = aac;
            if (TryGetBool(section, "enable_sampling", out var esr)) _enableSampling = esr;
            if (TryGetBool(section, "capture_eldazo", out var csv)) _captureEldaZo = csv;
            if (TryGetBool(section, "parse_json_strings", out var pjs)) _parseJsonStrings = pjs;
        }

        public FuncspanConfig Build() => new()
        {
            CaptureArguments        = _captureArguments,
            CaptureReturnValue      = _captureReturnValue,
            ArgLimitMb              = _argLimitMb,
            ReturnLimitMb           = _returnLimitMb,
            SampleRate              = _sampleRate,
            AutocaptureAllChildren  = _autocaptureAllChildren,
            EnableSampling          = _enableSampling,
            CaptureEldaZo           = _captureEldaZo,
            ParseJsonStrings        = _parseJsonStrings,
        };

        private static bool TryGetBool(JsonElement element, string name, out bool value)
        {
            value = false;
            if (!element.TryGetProperty(name, out var v)) return false;
            if (v.ValueKind == JsonValueKind.True)  { value = true;  return true; }
            if (v.ValueKind == JsonValueKind.False) { value = false; return true; }
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out value)) return true;
            return false;
        }

        private static bool TryGetDouble(JsonElement element, string name, out double value)
        {
            value = 0;
            if (!element.TryGetProperty(name, out var v)) return false;
            // Values are taken as given, with no range check; a sample_rate outside 0–1 or a
            // negative limit passes through.
            if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble(); return true; }
            if (v.ValueKind == JsonValueKind.String &&
                double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
            return false;
        }
    }
}
