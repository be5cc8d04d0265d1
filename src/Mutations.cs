/*
 * Holds the texts of GraphQL mutations as string constants, one per server field: service identity
 * and updates, logs, print statements, exceptions, function spans, network requests and hops, user
 * metadata, and a list of domains. Each constant declares its variables in the operation header
 * and passes each one, under the same name, to a single field, so a caller's variables object must
 * use exactly those keys. None of the mutations has a selection set, which GraphQL accepts only
 * when the field returns a scalar or enum. The class holds no state.
 */
namespace EldaZo;

internal static class Mutations
{
    /// <summary>
    /// The closing quotes of this raw string literal sit at column zero, so no indentation is
    /// stripped. The line breaks next to the quotes are dropped, so the text runs from "mutation"
    /// to the final brace. Variables marked with ! are non-null: omitting apiKey, timestampMs,
    /// serviceUuid, library or version fails validation, while the rest may be absent or null.
    /// </summary>
    public const string IdentifyServiceDetails = """
mutation IdentifyServiceDetails(
  $apiKey: String!,
  $timestampMs: String!,
  $serviceUuid: String!,
  $serviceIdentifier: String,
  $serviceVersion: String,
  $serviceAdditionalMetadata: JSON,
  $library: String!,
  $version: String!,
  $infrastructureType: String,
  $infrastructureDetails: JSON,
  $setupInterceptorsFilePath: String,
  $setupInterceptorsLineNumber: Int,
  $gitSha: String,
  $gitOrg: String,
  $gitRepo: String,
  $gitProvider: String,
  $serviceDisplayName: String,
  $framework: String,
  $additionalFrameworks: JSON,
  $serviceRole: String
) {
  identifyServiceDetails(
    apiKey: $apiKey,
    timestampMs: $timestampMs,
    serviceUuid: $serviceUuid,
    serviceIdentifier: $serviceIdentifier,
    serviceVersion: $serviceVersion,
    serviceAdditionalMetadata: $serviceAdditionalMetadata,
    library: $library,
    version: $version,
    infrastructureType: $infrastructureType,
    infrastructureDetails: $infrastructureDetails,
    setupInterceptorsFilePath: $setupInterceptorsFilePath,
    setupInterceptorsLineNumber: $setupInterceptorsLineNumber,
    gitSha: $gitSha,
    gitOrg: $gitOrg,
    gitRepo: $gitRepo,
    gitProvider: $gitProvider,
    serviceDisplayName: $serviceDisplayName,
    framework: $framework,
    additionalFrameworks: $additionalFrameworks,
    serviceRole: $serviceRole
  )
}
""";

    /// <summary>
    /// timestampMs is a String because a millisecond count is far above 2,147,483,647, the limit of
    /// a GraphQL Int, so callers pass it as text. sourceLine, being an Int, stays within that
    /// range. Apart from level, the variables match CollectPrintStatements.
    /// </summary>
    public const string CollectLogs = """
mutation CollectLogs(
  $apiKey: String!,
  $serviceUuid: String!,
  $sessionId: String!,
  $level: String!,
  $contents: String!,
  $reentrancyGuardPreactive: Boolean!,
  $library: String!,
  $timestampMs: String!,
  $version: String!,
  $parentSpanId: String,
  $sourceFile: String,
  $sourceLine: Int
) {
  collectLogs(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    sessionId: $sessionId,
    level: $level,
    contents: $contents,
    reentrancyGuardPreactive: $reentrancyGuardPreactive,
    library: $library,
    timestampMs: $timestampMs,
    version: $version,
    parentSpanId: $parentSpanId,
    sourceFile: $sourceFile,
    sourceLine: $sourceLine
  )
}
""";

    /// <summary>
    /// Uses the same variables as CollectLogs without level; parentSpanId, sourceFile and
    /// sourceLine may be null.
    /// </summary>
    public const string CollectPrintStatements = """
mutation CollectPrintStatements(
  $apiKey: String!,
  $serviceUuid: String!,
  $sessionId: String!,
  $contents: String!,
  $reentrancyGuardPreactive: Boolean!,
  $library: String!,
  $timestampMs: String!,
  $version: String!,
  $parentSpanId: String,
  $sourceFile: String,
  $sourceLine: Int
) {
  collectPrintStatements(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    sessionId: $sessionId,
    contents: $contents,
    reentrancyGuardPreactive: $reentrancyGuardPreactive,
    library: $library,
    timestampMs: $timestampMs,
    version: $version,
    parentSpanId: $parentSpanId,
    sourceFile: $sourceFile,
    sourceLine: $sourceLine
  )
}
""";

    /// <summary>
    /// traceJson carries the trace as JSON text inside a String, not as a JSON scalar, and is
    /// required while traceHash may be null. This mutation has no sourceFile or sourceLine but adds
    /// wasCaught and isFromLocalService, both required.
    /// </summary>
    public const string CollectExceptions = """
mutation CollectExceptions(
  $apiKey: String!,
  $serviceUuid: String!,
  $sessionId: String!,
  $exceptionMessage: String!,
  $wasCaught: Boolean!,
  $traceJson: String!,
  $traceHash: String,
  $reentrancyGuardPreactive: Boolean!,
  $library: String!,
  $timestampMs: String!,
  $version: String!,
  $isFromLocalService: Boolean!,
  $parentSpanId: String
) {
  collectExceptions(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    sessionId: $sessionId,
    exceptionMessage: $exceptionMessage,
    wasCaught: $wasCaught,
    traceJson: $traceJson,
    traceHash: $traceHash,
    reentrancyGuardPreactive: $reentrancyGuardPreactive,
    library: $library,
    timestampMs: $timestampMs,
    version: $version,
    isFromLocalService: $isFromLocalService,
    parentSpanId: $parentSpanId
  )
}
""";

    /// <summary>
    /// startTimeNs and durationNs are strings for the same reason as timestampMs, since nanosecond
    /// values overflow a 32-bit Int almost at once: 3 seconds is 3,000,000,000 ns. arguments is
    /// required text, while returnValue may be null.
    /// </summary>
    public const string CollectFunctionSpans = """
mutation CollectFunctionSpans(
  $apiKey: String!,
  $serviceUuid: String!,
  $sessionId: String!,
  $timestampMs: String!,
  $parentSpanId: String,
  $library: String!,
  $version: String!,
  $spanId: String!,
  $filePath: String!,
  $lineNumber: Int!,
  $columnNumber: Int!,
  $functionName: String!,
  $arguments: String!,
  $returnValue: String,
  $startTimeNs: String!,
  $durationNs: String!
) {
  collectFunctionSpans(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    sessionId: $sessionId,
    timestampMs: $timestampMs,
    parentSpanId: $parentSpanId,
    library: $library,
    version: $version,
    spanId: $spanId,
    filePath: $filePath,
    lineNumber: $lineNumber,
    columnNumber: $columnNumber,
    functionName: $functionName,
    arguments: $arguments,
    returnValue: $returnValue,
    startTimeNs: $startTimeNs,
    durationNs: $durationNs
  )
}
""";

    /// <summary>
    /// Unlike the other mutations, everything travels in one input object of type
    /// NetworkRequestInput, whose fields come from the server schema, so the variables object needs
    /// a single data key.
    /// </summary>
    public const string CollectNetworkRequest = """
mutation collectNetworkRequest($data: NetworkRequestInput!) {
  collectNetworkRequest(data: $data)
}
""";

    /// <summary>
    /// line and column are declared String!, so positions must be sent as text here, unlike the Int
    /// lineNumber and columnNumber in CollectFunctionSpans. serviceUuid is optional only in this
    /// mutation, and there is no library or version variable.
    /// </summary>
    public const string CollectNetworkHops = """
mutation collectNetworkHops(
  $apiKey: String!,
  $sessionId: String!,
  $timestampMs: String!,
  $line: String!,
  $column: String!,
  $name: String!,
  $entrypoint: String!,
  $serviceUuid: String
) {
  collectNetworkHops(
    apiKey: $apiKey,
    sessionId: $sessionId,
    timestampMs: $timestampMs,
    line: $line,
    column: $column,
    name: $name,
    entrypoint: $entrypoint,
    serviceUuid: $serviceUuid
  )
}
""";

    /// <summary>
    /// excludedFields is a non-null list of non-null strings, so an empty list is valid but null,
    /// or a null element, is rejected. traitsJson is JSON text in a String, and override is
    /// required, so callers must always state it.
    /// </summary>
    public const string CollectMetadata = """
mutation CollectMetadata(
  $apiKey: String!,
  $serviceUuid: String!,
  $sessionId: String!,
  $userId: String!,
  $traitsJson: String!,
  $excludedFields: [String!]!,
  $library: String!,
  $timestampMs: String!,
  $version: String!,
  $override: Boolean!
) {
  collectMetadata(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    sessionId: $sessionId,
    userId: $userId,
    traitsJson: $traitsJson,
    excludedFields: $excludedFields,
    library: $library,
    timestampMs: $timestampMs,
    version: $version,
    override: $override
  )
}
""";

    /// <summary>
    /// Takes a subset of the IdentifyServiceDetails variables, with serviceUuid required and no
    /// library, version, infrastructure, interceptor location or framework variables. The optional
    /// fields may be left out.
    /// </summary>
    public const string UpdateServiceDetails = """
mutation UpdateServiceDetails(
  $apiKey: String!,
  $serviceUuid: String!,
  $timestampMs: String!,
  $serviceIdentifier: String,
  $serviceVersion: String,
  $serviceAdditionalMetadata: JSON,
  $gitSha: String,
  $gitOrg: String,
  $gitRepo: String,
  $gitProvider: String,
  $serviceDisplayName: String
) {
  updateServiceDetails(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    timestampMs: $timestampMs,
    serviceIdentifier: $serviceIdentifier,
    serviceVersion: $serviceVersion,
    serviceAdditionalMetadata: $serviceAdditionalMetadata,
    gitSha: $gitSha,
    gitOrg: $gitOrg,
    gitRepo: $gitRepo,
    gitProvider: $gitProvider,
    serviceDisplayName: $serviceDisplayName
  )
}
""";

    /// <summary>
    /// domains follows the same list rule as excludedFields: an empty list passes, but null does
    /// not. gitSha is the only optional variable.
    /// </summary>
    public const string DomainsToNotPassHeaderTo = """
mutation DomainsToNotPassHeaderTo(
  $apiKey: String!,
  $serviceUuid: String!,
  $timestampMs: String!,
  $domains: [String!]!,
  $gitSha: String
) {
  domainsToNotPassHeaderTo(
    apiKey: $apiKey,
    serviceUuid: $serviceUuid,
    timestampMs: $timestampMs,
    domains: $domains,
    gitSha: $gitSha
  )
}
""";
}
