/*
 * Records for a player's status in a challenge, the data needed to take part, a generic call
 * result and an imported reference lap; the JsonPropertyName attributes fix each JSON key name.
 */
using System.Text.Json.Serialization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// The player's own view of one challenge; Entry is nullable, so a payload without an entry still
/// deserializes.
/// </summary>
public sealed record ChallengeMeDto(
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("participantGeneration")] long ParticipantGeneration,
    [property: JsonPropertyName("joined")] bool Joined,
    [property: JsonPropertyName("abandoned")] bool Abandoned,
    [property: JsonPropertyName("competitiveState")] string CompetitiveState,
    [property: JsonPropertyName("emailVerified")] bool EmailVerified,
    [property: JsonPropertyName("canStartAttempt")] bool CanStartAttempt,
    [property: JsonPropertyName("entry")] MyEntryDto? Entry,
    [property: JsonPropertyName("rankingStatus")] string RankingStatus);

/// <summary>
/// Groups the challenge, its rule version, content manifest and capability profile with a
/// participant generation number.
/// </summary>
public sealed record ChallengeParticipationPayloadDto(
    [property: JsonPropertyName("challenge")] ChallengeDto Challenge,
    [property: JsonPropertyName("rule")] ChallengeRuleVersionDto Rule,
    [property: JsonPropertyName("manifest")] ContentManifestDto Manifest,
    [property: JsonPropertyName("capabilityProfile")] CompetitionCapabilityProfileDto CapabilityProfile,
    [property: JsonPropertyName("participantGeneration")] long ParticipantGeneration);

/// <summary>
/// Only Ok must be passed; Value falls back to default(T) and Code to null.
/// </summary>
public sealed record ChallengeReferenceResult<T>(
    bool Ok,
    T? Value = default,
    string? Code = null);

/// <summary>
/// Local-only view of an imported challenge reference lap.
/// </summary>
public sealed record ImportedChallengeLap(
    ReferenceLapPack Pack,
    IReadOnlyList<string> AvailableChannelIds,
    IReadOnlyList<string> AbsentChannelIds,
    string DigestSha256)
{
    /// <summary>
    /// Init-only and empty unless an object initializer sets it.
    /// </summary>
    public IReadOnlyList<string> PartialChannelIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Like PartialChannelIds, starts as an empty array.
    /// </summary>
    public IReadOnlyList<string> ExtendedChannelIds { get; init; } = Array.Empty<string>();
}
