/*
 * Immutable records describing a copied challenge setup: its artifact, raw bytes, SHA-256 digest
 * text, change history and suggested name, plus the IDs and name of a saved setup.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengeSetupHistory(
    string Coverage,
    IReadOnlyList<CompetitiveSetupChangeDto> Changes,
    int OmittedChanges)
{
    /// <summary>
    /// Counts listed and omitted changes together, so 3 listed plus 2 omitted gives 5.
    /// </summary>
    public int ChangeCount => Changes.Count + OmittedChanges;
    public bool HadChanges => ChangeCount > 0;
    /// <summary>
    /// Always true, whatever the history holds.
    /// </summary>
    public bool CopyIsStatic => true;
}

public sealed record ChallengeSetupCopy(
    SetupArtifactDto Artifact,
    ReadOnlyMemory<byte> OriginalBytes,
    string DigestSha256,
    ChallengeSetupHistory History,
    string SuggestedName);

public sealed record SavedChallengeSetup(
    Guid SetupId,
    Guid VersionId,
    string Name);
