namespace EldaZo;

/// <summary>
/// Parsed representation of the incoming <c>EldaZo-Override-Header</c>.
///
/// Format (positional, '-' separator):
///   captureArgs-captureReturn-argLimitMB-retLimitMB-captureChildren-sampleRate-samplingEnabled-eldaZoEnabled-parseJson
///
/// Positions:
///   [0] captureArgs       ("1"/"0")
///   [1] captureReturn     ("1"/"0")
///   [2] argLimitMB        (double)
///   [3] retLimitMB        (double)
///   [4] captureChildren   ("1"/"0")
///   [5] sampleRate        (double)
///   [6] samplingEnabled   ("1"/"0")
///   [7] eldaZoEnabled
///   [8] parseJson
/// </summary>
public sealed class OverrideHeader
{
    public bool   CaptureArgs      { get; }
    public bool   CaptureReturn    { get; }
    public double ArgLimitMB       { get; }
    public double RetLimitMB       { get; }
    public bool   CaptureChildren  { get; }
    public double SampleRate       { get; }
    public bool   SamplingEnabled  { get; }
    public bool   EldaZoEnabled    { get; }
    public bool   ParseJson        { get; }

    /// <summary>The original raw header string.</summary>
    public string RawValue { get; }

    private OverrideHeader(
        bool captureArgs, bool captureReturn, double argLimitMB, double retLimitMB,
        bool captureChildren, double sampleRate, bool samplingEnabled,
        bool eldaZoEnabled, bool parseJson, string rawValue)
    {
        CaptureArgs      = captureArgs;
        CaptureReturn    = captureReturn;
        ArgLimitMB       = argLimitMB;
        RetLimitMB       = retLimitMB;
        CaptureChildren  = captureChildren;
        SampleRate       = sampleRate;
        SamplingEnabled  = samplingEnabled;
        EldaZoEnabled    = eldaZoEnabled;
        ParseJson        = parseJson;
        RawValue         = rawValue;
    }

    /// <summary>
    /// Parse an override header string into a new <see cref="OverrideHeader"/> instance.
    /// Returns null if the string cannot be parsed.
    /// </summary>
    public static OverrideHeader? Parse(string? headerValue)
    {
        if (string.IsNullOrEmpty(headerValue)) return null;

        // Any '-' inside a field, such as a negative number, shifts every later position, so "-1"
        // as a limit would break the layout.
        var parts = headerValue.Split('-');
        // Fewer than nine fields yields null rather than partial defaults; extra trailing fields
        // are ignored.
        if (parts.Length < 9) return null;

        // Any value other than exactly "1", including "true" or " 1", reads as false.
        var captureArgs      = parts[0] == "1";
        var captureReturn    = parts[1] == "1";
        // Unparseable numbers fall back to 1.0 MB, not zero, so a malformed limit still allows
        // capture.
        var argLimitMB       = ParseDouble(parts[2], 1.0);
        var retLimitMB       = ParseDouble(parts[3], 1.0);
        var captureChildren  = parts[4] == "1";
        // A malformed rate also defaults to 1.0, which never suppresses capture in
        // IsCaptureSuppressed.
        var sampleRate       = ParseDouble(parts[5], 1.0);
        var samplingEnabled  = parts[6] == "1";
        var eldaZoEnabled    = parts[7] == "1";
        var parseJson        = parts[8] == "1";

        return new OverrideHeader(
            captureArgs:      captureArgs,
            captureReturn:    captureReturn,
            argLimitMB:       argLimitMB,
            retLimitMB:       retLimitMB,
            captureChildren:  captureChildren,
            sampleRate:       sampleRate,
            samplingEnabled:  samplingEnabled,
            eldaZoEnabled:    eldaZoEnabled,
            parseJson:        parseJson,
            rawValue:         headerValue);
    }

    /// <summary>
    /// Returns true when this override header instructs the agent to suppress all
    /// span capture — either because the library is disabled (EldaZoEnabled=false)
    /// or because sampling is enabled with a zero rate (SampleRate &lt;= 0).
    /// </summary>
    public bool IsCaptureSuppressed() =>
        !EldaZoEnabled || (SamplingEnabled && SampleRate <= 0.0);

    /// <summary>Argument limit in bytes.</summary>
    public int ArgLimitBytes => (int)(ArgLimitMB * 1024 * 1024);
    /// <summary>
    /// The cast truncates and can overflow for large values; 1.5 MB gives 1572864 bytes, but
    /// anything near 2048 MB exceeds int range.
    /// </summary>
    public int RetLimitBytes => (int)(RetLimitMB * 1024 * 1024);

    /// <summary>
    /// Parsing uses the invariant culture, so "0.5" reads the same where the decimal separator is
    /// a comma.
    /// </summary>
    private static double ParseDouble(string s, double defaultValue)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
}
