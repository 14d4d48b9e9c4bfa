using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Cryptographic proof that a conserved journal event reached the resident authority.</summary>
public sealed record AttemptJournalReceipt(Guid EventId, long Sequence, string EventDigest);

/// <summary>The participant and time authority epoch into which a local artifact is being recovered.</summary>
public sealed record AttemptJournalContext(
    Guid AttemptId,
    long ParticipantGeneration,
    Guid AgentEpochId,
    JsonElement BootEpochEvidence,
    long QpcFrequency);
