/*
 * Defines immutable records for a challenge decision, an appeal receipt linked to a decision id,
 * and an explanation-reply receipt, each property mapped to a camelCase JSON name through
 * JsonPropertyName. The decision view nests a required appeal view and an optional case context.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengeDecisionView
{
    [JsonPropertyName("decisionId")]
    public required Guid DecisionId { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    /// <summary>
    /// Stored as an unparsed JsonElement, so the effects payload can take any shape; if the field
    /// is absent it stays default, whose ValueKind is Undefined, so check before reading it.
    /// </summary>
    [JsonPropertyName("effects")]
    public System.Text.Json.JsonElement Effects { get; init; }

    [JsonPropertyName("availableAtUtc")]
    public DateTimeOffset? AvailableAtUtc { get; init; }

    [JsonPropertyName("dueAtUtc")]
    public DateTimeOffset? DueAtUtc { get; init; }

    [JsonPropertyName("appeal")]
    public required ChallengeDecisionAppealView Appeal { get; init; }

    /// <summary>
    /// A plain bool, so a missing field reads as false.
    /// </summary>
    [JsonPropertyName("canAppeal")]
    public bool CanAppeal { get; init; }

    [JsonPropertyName("officialCorrectionRequired")]
    public bool OfficialCorrectionRequired { get; init; }

    [JsonPropertyName("context")]
    public ChallengeCaseContextDto? Context { get; init; }
}

public sealed record ChallengeAppealReceipt
{
    [JsonPropertyName("appealId")]
    public required Guid AppealId { get; init; }

    [JsonPropertyName("decisionId")]
    public required Guid DecisionId { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    /// <summary>
    /// Unlike the decision view's nullable DueAtUtc, this one is required and non-nullable.
    /// </summary>
    [JsonPropertyName("dueAtUtc")]
    public required DateTimeOffset DueAtUtc { get; init; }
}

public sealed record ChallengeExplanationReplyReceipt
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("answeredAtUtc")]
    public required DateTimeOffset AnsweredAtUtc { get; init; }
}
