using System.Text.Json;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Lap segment whose frames and evidence are requested to be committed.
/// </summary>
public sealed record CompetitiveLapCommitRequest(
    Guid OperationId,
    Guid AttemptId,
    long ParticipantGeneration,
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    int LapNumber,
    IReadOnlyList<TelemetryFrameSlim> Frames,
    long? ChannelMask,
    JsonElement Evidence);
