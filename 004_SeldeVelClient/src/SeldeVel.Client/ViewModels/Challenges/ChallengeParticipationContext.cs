/*
 * Groups the challenge, its rule version, content manifest, capability profile, participant
 * generation and root path into one immutable record.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels.Challenges;

public sealed record ChallengeParticipationContext(
    ChallengeDto Challenge,
    ChallengeRuleVersionDto Rule,
    ContentManifestDto Manifest,
    CompetitionCapabilityProfileDto CapabilityProfile,
    long ParticipantGeneration,
    string AssettoCorsaRoot);
