/*
 * Reads a pilot profile by id, and reads or saves privacy preferences.
 */
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.Services.Social;

public interface IPilotProfiles
{
    Task<ChallengeApiResult<PilotProfileModel>> PilotProfileAsync(
        Guid pilotId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<PrivacyPreferencesModel>> PrivacyAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A save sends all four settings at once, with friendRequests as a string, plus the expected
    /// version number.
    /// </summary>
    Task<ChallengeApiResult<PrivacyPreferencesModel>> SavePrivacyAsync(
        bool showRealName,
        bool showSimRig,
        bool showPc,
        string friendRequests,
        long expectedVersion,
        CancellationToken cancellationToken = default);
}
