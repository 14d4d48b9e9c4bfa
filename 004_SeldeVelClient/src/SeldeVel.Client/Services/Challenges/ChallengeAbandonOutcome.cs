namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// Outcome of an abandon request, with an optional error <paramref name="Code"/> and the
/// <paramref name="ParticipantGeneration"/> reported for the registration.
/// </summary>
public sealed record ChallengeAbandonOutcome(
    bool Ok,
    string? Code = null,
    long? ParticipantGeneration = null);

/// <summary>Resolved absolute link for a requirement; <paramref name="Label"/> is the visible text.</summary>
public sealed record ChallengeRequirementLink(string Label, string Address);

/// <summary>Optional download links, instructions and additional requirement links.</summary>
public sealed record ChallengeRequirementDetails(
    string? CarDownload,
    string? TrackDownload,
    string? Instructions,
    IReadOnlyList<ChallengeRequirementLink> AdditionalLinks);
