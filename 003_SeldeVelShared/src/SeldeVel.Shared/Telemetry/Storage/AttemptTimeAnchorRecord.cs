using System;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Append-only protocol-v4 clock-anchor fact for one attempt.
/// </summary>
/// <param name="AnchorId">Durable storage primary key.</param>
/// <param name="AttemptId">Parent telemetry attempt id.</param>
/// <param name="AnchorRequestId">Protocol-v4 clock-sync request id.</param>
/// <param name="EpochId">Server-issued clock epoch id.</param>
/// <param name="Trigger">Why the anchor was emitted.</param>
/// <param name="RequestQpc">Decimal-string source QPC request field.</param>
/// <param name="ResponseQpc">Decimal-string source QPC response field.</param>
/// <param name="QpcFrequency">Decimal-string source QPC frequency.</param>
/// <param name="ServerReceivedUtcTicks">Decimal-string server UTC ticks.</param>
/// <param name="ServerSentUtcTicks">Decimal-string server UTC ticks.</param>
/// <param name="RecordedAtUtc">App operational-clock timestamp.</param>
public sealed record AttemptTimeAnchorRecord(
    Guid AnchorId,
    Guid AttemptId,
    Guid AnchorRequestId,
    string EpochId,
    string Trigger,
    string RequestQpc,
    string ResponseQpc,
    string QpcFrequency,
    string ServerReceivedUtcTicks,
    string ServerSentUtcTicks,
    DateTimeOffset RecordedAtUtc);
