using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>Metadata of one challenge entry version.</summary>
public sealed record EntryDetailDto(
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("entryVersionId")] Guid EntryVersionId,
    [property: JsonPropertyName("rankingStatus")] string RankingStatus,
    [property: JsonPropertyName("revisionKind")] string RevisionKind,
    [property: JsonPropertyName("own")] bool Own,
    [property: JsonPropertyName("result")] LeaderboardRowDto Result,
    [property: JsonPropertyName("telemetry")] EntryArtifactLinkDto Telemetry,
    [property: JsonPropertyName("setup")] EntryArtifactLinkDto Setup,
    [property: JsonPropertyName("report")] EntryReportLinkDto? Report = null);
