/*
 * Describes one event of an attempt's journal as it crosses JSON, with wire names fixed by
 * JsonPropertyName rather than the serializer's naming policy. All properties are init-only, and
 * all but three are required, so the whole event is set in one object initializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record AttemptJournalEventDto
{
    [JsonPropertyName("eventId")]
    public required Guid EventId { get; init; }

    [JsonPropertyName("attemptId")]
    public required Guid AttemptId { get; init; }

    [JsonPropertyName("participantGeneration")]
    public required long ParticipantGeneration { get; init; }

    [JsonPropertyName("segmentId")]
    public Guid? SegmentId { get; init; }

    [JsonPropertyName("lapId")]
    public Guid? LapId { get; init; }

    [JsonPropertyName("agentEpochId")]
    public required Guid AgentEpochId { get; init; }

    /// <summary>
    /// JsonElement keeps this evidence as raw JSON, with no typed shape checked here.
    /// </summary>
    [JsonPropertyName("bootEpochEvidence")]
    public required JsonElement BootEpochEvidence { get; init; }

    [JsonPropertyName("sequence")]
    public required long Sequence { get; init; }

    [JsonPropertyName("eventType")]
    public required string EventType { get; init; }

    /// <summary>
    /// Both counter values stay strings. The ticks divided by the frequency give seconds:
    /// "30000000" ticks at "10000000" per second is 3 seconds.
    /// </summary>
    [JsonPropertyName("qpcTicks")]
    public required string QpcTicks { get; init; }

    [JsonPropertyName("qpcFrequency")]
    public required string QpcFrequency { get; init; }

    [JsonPropertyName("wallClockUtcDiagnostic")]
    public required DateTimeOffset WallClockUtcDiagnostic { get; init; }

    [JsonPropertyName("anchorIds")]
    public required IReadOnlyList<Guid> AnchorIds { get; init; }

    [JsonPropertyName("payloadDigest")]
    public required string PayloadDigest { get; init; }

    /// <summary>
    /// Nullable and not required, unlike EventDigest, so it may be left out.
    /// </summary>
    [JsonPropertyName("previousEventDigest")]
    public string? PreviousEventDigest { get; init; }

    [JsonPropertyName("eventDigest")]
    public required string EventDigest { get; init; }

    [JsonPropertyName("payload")]
    public required JsonElement Payload { get; init; }
}
