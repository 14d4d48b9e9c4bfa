using System;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// Display context of a challenge case.
/// </summary>
public sealed record ChallengeCaseContextDto
{
    /// <summary>Desafío de origen del caso.</summary>
    [JsonPropertyName("challengeId")]
    public required Guid ChallengeId { get; init; }

    /// <summary>Título del desafío de origen.</summary>
    [JsonPropertyName("challengeTitle")]
    public required string ChallengeTitle { get; init; }

    /// <summary>Tiempo de vuelta impugnado (ms).</summary>
    [JsonPropertyName("lapTimeMs")]
    public required long LapTimeMs { get; init; }

    /// <summary>Instante UTC del tiempo impugnado.</summary>
    [JsonPropertyName("achievedAtUtc")]
    public required DateTimeOffset AchievedAtUtc { get; init; }
}

/// <summary>
/// Notice posted by the organizers.
/// </summary>
public sealed record ChallengeNoticeView
{
    /// <summary>Notice kind.</summary>
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    /// <summary>Reason; null if unknown.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>Instant the snapshot came into effect, UTC.</summary>
    [JsonPropertyName("effectiveAtUtc")]
    public DateTimeOffset? EffectiveAtUtc { get; init; }

    /// <summary>Instant (UTC) until which the notice remains valid.</summary>
    [JsonPropertyName("endsAtUtc")]
    public DateTimeOffset? EndsAtUtc { get; init; }

    /// <summary>True when the notice has no expiry.</summary>
    [JsonPropertyName("permanent")]
    public bool Permanent { get; init; }

    /// <summary>Instant (UTC) at which the notice was submitted.</summary>
    [JsonPropertyName("submittedAtUtc")]
    public DateTimeOffset? SubmittedAtUtc { get; init; }

    /// <summary>Notice state.</summary>
    [JsonPropertyName("state")]
    public string? State { get; init; }

    /// <summary>Final resolution.</summary>
    [JsonPropertyName("resolution")]
    public string? Resolution { get; init; }

    /// <summary>Instant (UTC) at which the notice was resolved.</summary>
    [JsonPropertyName("resolvedAtUtc")]
    public DateTimeOffset? ResolvedAtUtc { get; init; }

    /// <summary>True when an official correction is pending.</summary>
    [JsonPropertyName("officialCorrectionPending")]
    public bool OfficialCorrectionPending { get; init; }
}

/// <summary>
/// One optional case-scoped message from the organizers.
/// </summary>
public sealed record ChallengeExplanationView
{
    /// <summary>Identificador público estable.</summary>
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    /// <summary>Comunicación de la organización.</summary>
    [JsonPropertyName("message")]
    public required string Message { get; init; }

    /// <summary>Estado del acuse de recibo.</summary>
    [JsonPropertyName("state")]
    public required string State { get; init; }

    /// <summary>Instante (UTC) a partir del que es válido.</summary>
    [JsonPropertyName("availableAtUtc")]
    public required DateTimeOffset AvailableAtUtc { get; init; }

    /// <summary>Instante (UTC) a partir del que se marca como vencido.</summary>
    [JsonPropertyName("dueAtUtc")]
    public required DateTimeOffset DueAtUtc { get; init; }

    /// <summary>Instante (UTC) del acuse de recibo, si lo hubo.</summary>
    [JsonPropertyName("answeredAtUtc")]
    public DateTimeOffset? AnsweredAtUtc { get; init; }

    /// <summary>Respuesta del participante.</summary>
    [JsonPropertyName("answer")]
    public string? Answer { get; init; }

    /// <summary>True si todavía admite una respuesta del participante.</summary>
    [JsonPropertyName("canReply")]
    public bool CanReply { get; init; }

    /// <summary>Case-scoped context, if any.</summary>
    [JsonPropertyName("context")]
    public ChallengeCaseContextDto? Context { get; init; }
}

/// <summary>
/// Appeal state of a published decision.
/// </summary>
public sealed record ChallengeDecisionAppealView
{
    /// <summary>Appeal state.</summary>
    [JsonPropertyName("state")]
    public required string State { get; init; }

    /// <summary>Appeal identifier, if any.</summary>
    [JsonPropertyName("appealId")]
    public Guid? AppealId { get; init; }

    /// <summary>Resolution of the appeal, if decided.</summary>
    [JsonPropertyName("resolution")]
    public string? Resolution { get; init; }

    /// <summary>Motivo de la resolución de la impugnación, if decided.</summary>
    [JsonPropertyName("resolutionReason")]
    public string? ResolutionReason { get; init; }

    /// <summary>Instant (UTC) at which the appeal was resolved.</summary>
    [JsonPropertyName("resolvedAtUtc")]
    public DateTimeOffset? ResolvedAtUtc { get; init; }
}
