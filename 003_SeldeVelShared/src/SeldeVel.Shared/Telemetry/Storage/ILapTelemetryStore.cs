using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Local store for lap telemetry frames, the competitive attempt journal and
/// local lap commit intents.
/// </summary>
public interface ILapTelemetryStore
{
    Task RegisterSessionAsync(Guid sessionId, string simulatorId, string trackName, string carModel);

    /// <summary>
    /// channelMask is a nullable long, matching the long-backed LapChannelMask bit pattern.
    /// </summary>
    Task SaveLapFramesAsync(
        Guid sessionId,
        int lapNumber,
        int sequenceIndex,
        List<TelemetryFrameSlim> frames,
        List<float[]>? trackOutline = null,
        long? channelMask = null);

    /// <summary>
    /// The argument order differs from SaveLapFramesAsync: sequenceIndex comes before lapNumber
    /// here.
    /// </summary>
    Task<List<TelemetryFrameSlim>> LoadLapFramesAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs = 0);

    /// <summary>
    /// Opens the complete observed lap artifact and returns its publication mask
    /// only with the audited density and monotonic-time proof.
    /// </summary>
    Task<LapTraceFile> LoadLapTraceAsync(
        Guid sessionId,
        int sequenceIndex,
        int lapNumber,
        int lapTimeMs = 0);

    Task<List<float[]>> GetTrackOutlineAsync(Guid sessionId);

    Task InitializeCompetitionJournalAsync();

    Task AppendAttemptJournalEventAsync(AttemptJournalEventDto entry);

    Task<IReadOnlyList<AttemptJournalEventDto>> ListAttemptJournalEventsAsync(Guid attemptId);

    /// <summary>
    /// An intent must be registered before MarkLapCommitDurableAsync can find it by operation id.
    /// </summary>
    Task RegisterLapCommitIntentAsync(LocalLapCommitIntent intent);

    Task<bool> MarkLapCommitDurableAsync(Guid operationId, string digestSha256, DateTimeOffset committedAtUtc);

    Task<IReadOnlyList<LocalLapCommitIntent>> ListLapCommitIntentsAsync(Guid attemptId);
}
