/*
 * Declares immutable records that System.Text.Json fills from the challenge list, leaderboard and
 * own-entry JSON responses. The property: target puts each JsonPropertyName on the generated
 * property, so renaming a C# parameter leaves the wire name unchanged. Page records pair an item
 * list with an optional cursor string.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengePageDto(
    [property: JsonPropertyName("items")] IReadOnlyList<ChallengeCardDto> Items,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);
/// <summary>
/// Times are whole milliseconds held in long, so a LapTimeMs of 83456 is 83.456 seconds. PilotId is
/// nullable, so it may be absent when other fields are present.
/// </summary>
public sealed record LeaderboardRowDto(
    [property: JsonPropertyName("entryVersionId")] Guid EntryVersionId,
    [property: JsonPropertyName("position")] int Position,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("anonymized")] bool Anonymized,
    [property: JsonPropertyName("pilotId")] Guid? PilotId,
    [property: JsonPropertyName("lapTimeMs")] long LapTimeMs,
    [property: JsonPropertyName("deltaToLeaderMs")] long DeltaToLeaderMs,
    [property: JsonPropertyName("sectorsMs")] IReadOnlyList<long> SectorsMs,
    [property: JsonPropertyName("achievedAtUtc")] DateTimeOffset AchievedAtUtc);

/// <summary>
/// State, RankingStatus and RevisionKind are plain strings, so unfamiliar values deserialize
/// without the error an enum would raise.
/// </summary>
public sealed record LeaderboardPageDto(
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("rankingStatus")] string RankingStatus,
    [property: JsonPropertyName("rankingRevision")] long RankingRevision,
    [property: JsonPropertyName("revisionKind")] string RevisionKind,
    [property: JsonPropertyName("totalEntries")] int TotalEntries,
    [property: JsonPropertyName("items")] IReadOnlyList<LeaderboardRowDto> Items,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);

/// <summary>
/// Same timing fields as a leaderboard row, without nickname, anonymity or pilot data.
/// </summary>
public sealed record MyEntryDto(
    [property: JsonPropertyName("entryVersionId")] Guid EntryVersionId,
    [property: JsonPropertyName("position")] int Position,
    [property: JsonPropertyName("lapTimeMs")] long LapTimeMs,
    [property: JsonPropertyName("deltaToLeaderMs")] long DeltaToLeaderMs,
    [property: JsonPropertyName("sectorsMs")] IReadOnlyList<long> SectorsMs,
    [property: JsonPropertyName("achievedAtUtc")] DateTimeOffset AchievedAtUtc);
