/*
 * Defines two immutable evidence records that serialize to JSON, with each property mapped to a
 * camelCase name through JsonPropertyName. Setup evidence holds its contents as raw JsonElement
 * values, so their nested shape passes through without being bound to typed classes. Lap-time
 * evidence is mostly typed, but it keeps tick counts as strings and coverage as raw JSON. Every
 * member is required, so an object initializer must set each one or the code will not compile.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Each member is a JsonElement or a list of them, so the setup states, changes, coverage,
/// reproduction and public copy keep whatever JSON structure they were given.
/// </summary>
public sealed record SetupEvidenceDto
{
    [JsonPropertyName("baseInitial")]
    public required System.Text.Json.JsonElement BaseInitial { get; init; }
    [JsonPropertyName("baseFinal")]
    public required System.Text.Json.JsonElement BaseFinal { get; init; }
    [JsonPropertyName("effectiveInitial")]
    public required System.Text.Json.JsonElement EffectiveInitial { get; init; }
    [JsonPropertyName("effectiveFinal")]
    public required System.Text.Json.JsonElement EffectiveFinal { get; init; }
    [JsonPropertyName("changes")]
    public required IReadOnlyList<System.Text.Json.JsonElement> Changes { get; init; }
    [JsonPropertyName("coverage")]
    public required System.Text.Json.JsonElement Coverage { get; init; }
    [JsonPropertyName("reproduction")]
    public required System.Text.Json.JsonElement Reproduction { get; init; }
    [JsonPropertyName("publicCopy")]
    public required System.Text.Json.JsonElement PublicCopy { get; init; }
}

public sealed record LapTimeEvidenceDto
{
    [JsonPropertyName("clockModelId")]
    public required string ClockModelId { get; init; }
    [JsonPropertyName("anchorIds")]
    public required IReadOnlyList<Guid> AnchorIds { get; init; }
    [JsonPropertyName("canonicalAnchorId")]
    public required Guid CanonicalAnchorId { get; init; }
    [JsonPropertyName("finishQpcWindow")]
    public required QpcWindowDto FinishQpcWindow { get; init; }
    /// <summary>
    /// The tick value is held as text, so it is written as a JSON string rather than a number and
    /// keeps all its digits.
    /// </summary>
    [JsonPropertyName("nominalFinishQpcTicks")]
    public required string NominalFinishQpcTicks { get; init; }
    [JsonPropertyName("computedFinishUtcTicks")]
    public required string ComputedFinishUtcTicks { get; init; }
    [JsonPropertyName("completionEstimateUtc")]
    public required DateTimeOffset CompletionEstimateUtc { get; init; }
    /// <summary>
    /// The earliest and latest values bound the finish as a range, alongside the single completion
    /// estimate above.
    /// </summary>
    [JsonPropertyName("finishEarliestUtc")]
    public required DateTimeOffset FinishEarliestUtc { get; init; }
    [JsonPropertyName("finishLatestUtc")]
    public required DateTimeOffset FinishLatestUtc { get; init; }
    [JsonPropertyName("timeEvidenceRevision")]
    public required int TimeEvidenceRevision { get; init; }
    [JsonPropertyName("coverage")]
    public required System.Text.Json.JsonElement Coverage { get; init; }
    [JsonPropertyName("ambiguityReasons")]
    public required IReadOnlyList<string> AmbiguityReasons { get; init; }
}
