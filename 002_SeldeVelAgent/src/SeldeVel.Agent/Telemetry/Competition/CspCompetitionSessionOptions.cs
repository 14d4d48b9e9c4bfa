/*
 * Carries the size and count limits for a CSP bootstrap protocol, plus the option and descriptor
 * records that hold them. Validate rejects a limit set that is non-positive or inconsistent. Min
 * merges a bootstrap limit set with a profile limit set field by field. The descriptor record also
 * controls which identifiers appear when it is serialized to JSON.
 */
using System.Collections.Immutable;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record BootstrapProtocolLimitsV1(
    int MaxHelloBytes, int MaxEnvelopeBytes, int MaxJsonDepth,
    int MaxQueuedBytes, int MaxQueuedMessages, int MaxSetupBytes,
    int MaxDiagnosticsPerAttempt)
{
    public void Validate(string parameterName)
    {
        // Zero counts as invalid, the same as a negative value.
        if (MaxHelloBytes <= 0 || MaxEnvelopeBytes <= 0 || MaxJsonDepth <= 0 ||
            MaxQueuedBytes <= 0 || MaxQueuedMessages <= 0 || MaxSetupBytes <= 0 ||
            MaxDiagnosticsPerAttempt <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "All CSP protocol limits must be positive.");
        }

        // The hello and setup messages must each fit inside one envelope, and the queue must hold
        // at least one full envelope. For example, envelope 4096 with queued 2048 throws.
        if (MaxHelloBytes > MaxEnvelopeBytes || MaxSetupBytes > MaxEnvelopeBytes || MaxQueuedBytes < MaxEnvelopeBytes)
        {
            throw new ArgumentException("CSP protocol limits are internally inconsistent.", parameterName);
        }
    }

    /// <summary>
    /// Each field takes the stricter of the two values. For example, bootstrap envelope 65536 and
    /// profile envelope 16384 give 16384.
    /// </summary>
    public static BootstrapProtocolLimitsV1 Min(BootstrapProtocolLimitsV1 bootstrap, BootstrapProtocolLimitsV1 profile) => new(
        Math.Min(bootstrap.MaxHelloBytes, profile.MaxHelloBytes),
        Math.Min(bootstrap.MaxEnvelopeBytes, profile.MaxEnvelopeBytes),
        Math.Min(bootstrap.MaxJsonDepth, profile.MaxJsonDepth),
        Math.Min(bootstrap.MaxQueuedBytes, profile.MaxQueuedBytes),
        Math.Min(bootstrap.MaxQueuedMessages, profile.MaxQueuedMessages),
        Math.Min(bootstrap.MaxSetupBytes, profile.MaxSetupBytes),
        Math.Min(bootstrap.MaxDiagnosticsPerAttempt, profile.MaxDiagnosticsPerAttempt));
}

public sealed record CspCompetitionSessionOptions(
    Guid AttemptId,
    Guid ProfileId,
    string DescriptorPath,
    BootstrapProtocolLimitsV1 BootstrapLimits,
    BootstrapProtocolLimitsV1 ProfileLimits);

public sealed record CspPersonalSessionOptions(
    Guid CaptureSessionId,
    string DescriptorPath,
    BootstrapProtocolLimitsV1 BootstrapLimits,
    BootstrapProtocolLimitsV1 ProfileLimits);

public sealed record CspCompetitionDescriptorV1(
    string Kind,
    int DescriptorVersion,
    int ProtocolVersion,
    Guid AttemptId,
    Guid ProfileId,
    string SessionNonce,
    string Endpoint,
    string TokenHeader,
    string Token,
    BootstrapProtocolLimitsV1 Limits,
    Guid CaptureSessionId = default)
{
    /// <summary>
    /// Redeclaring the positional property lets it carry the attribute. A Guid.Empty value is left
    /// out of the JSON when writing, while CaptureSessionId is always written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public Guid AttemptId { get; init; } = AttemptId;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public Guid ProfileId { get; init; } = ProfileId;
}
