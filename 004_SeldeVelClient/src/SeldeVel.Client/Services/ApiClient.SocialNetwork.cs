/*
 * Covers pilot search, friendships, blocks, public profiles and the pilot's own privacy settings,
 * each as one CallAsync call. List reads page by cursor. Resolving and removing friendships carry
 * the relationship version the caller holds. Every friendship and block change forwards an
 * idempotency key, while the privacy save relies on an expected version instead.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.Services;

/// <summary>Pilots and friendships: search, relationships, requests, blocks, public profiles and privacy.</summary>
public sealed partial class ApiClient : ISocialNetworkApi, IPilotProfiles
{
    /// <summary>
    /// The search text goes in as q with an optional cursor; no limit is sent.
    /// </summary>
    public Task<ChallengeApiResult<SocialPilotPage>> SearchPilotsAsync(
        string query, string? cursor = null, CancellationToken cancellationToken = default) =>
        CallAsync<SocialPilotPage>(HttpMethod.Get, "/api/social/pilots" + Query(("q", query), ("cursor", cursor)),
            cancellationToken: cancellationToken);

    /// <summary>
    /// The section picks which relationship list comes back; limit is 50 when the caller omits it.
    /// </summary>
    public Task<ChallengeApiResult<SocialRelationshipPage>> RelationshipsAsync(
        string section, string? cursor = null, int limit = 50, CancellationToken cancellationToken = default) =>
        CallAsync<SocialRelationshipPage>(HttpMethod.Get,
            "/api/social/relationships" + Query(("section", section), ("cursor", cursor), ("limit", limit)),
            cancellationToken: cancellationToken);

    /// <summary>
    /// Blocked pilots page the same way, also with a limit of 50 by default.
    /// </summary>
    public Task<ChallengeApiResult<BlockedPilotPage>> BlocksAsync(
        string? cursor = null, int limit = 50, CancellationToken cancellationToken = default) =>
        CallAsync<BlockedPilotPage>(HttpMethod.Get, "/api/social/blocks" + Query(("cursor", cursor), ("limit", limit)),
            cancellationToken: cancellationToken);

    /// <summary>
    /// A new request carries only the target pilot id, with no version.
    /// </summary>
    public Task<ChallengeApiResult<SocialRelationshipModel>> SendFriendRequestAsync(
        Guid pilotId, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<SocialRelationshipModel>(HttpMethod.Post, "/api/social/friend-requests", new { pilotId },
            cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary><paramref name="action"/>: accept | reject | cancel.</summary>
    public Task<ChallengeApiResult<SocialRelationshipModel>> ResolveFriendRequestAsync(
        Guid requestId, string action, long version, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<SocialRelationshipModel>(HttpMethod.Post,
            $"/api/social/friend-requests/{requestId:D}/{Uri.EscapeDataString(action)}", new { version },
            cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Removing a friend sends the relationship version in the body of a DELETE.
    /// </summary>
    public Task<ChallengeApiResult<SocialRelationshipModel>> RemoveFriendAsync(
        Guid pilotId, long version, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<SocialRelationshipModel>(HttpMethod.Delete, $"/api/social/friends/{pilotId:D}", new { version },
            cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>
    /// Blocking is a PUT with no body on the pilot's route; unblocking below is a DELETE on the
    /// same route.
    /// </summary>
    public Task<ChallengeApiResult<BlockStateModel>> BlockPilotAsync(
        Guid pilotId, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<BlockStateModel>(HttpMethod.Put, $"/api/social/blocks/{pilotId:D}",
            cancellationToken: cancellationToken, idempotencyKey: idempotencyKey);

    public Task<ChallengeApiResult<BlockStateModel>> UnblockPilotAsync(
        Guid pilotId, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<BlockStateModel>(HttpMethod.Delete, $"/api/social/blocks/{pilotId:D}",
            cancellationToken: cancellationToken, idempotencyKey: idempotencyKey);

    public Task<ChallengeApiResult<PilotProfileModel>> PilotProfileAsync(
        Guid pilotId, CancellationToken cancellationToken = default) =>
        CallAsync<PilotProfileModel>(HttpMethod.Get, $"/api/social/pilots/{pilotId:D}", cancellationToken: cancellationToken);

    /// <summary>
    /// Reads the signed-in pilot's own privacy settings from the me route.
    /// </summary>
    public Task<ChallengeApiResult<PrivacyPreferencesModel>> PrivacyAsync(CancellationToken cancellationToken = default) =>
        CallAsync<PrivacyPreferencesModel>(HttpMethod.Get, "/api/social/me/privacy", cancellationToken: cancellationToken);

    /// <summary>
    /// friendRequests is sent as the caller's string, and expectedVersion ties the save to the
    /// settings last read.
    /// </summary>
    public Task<ChallengeApiResult<PrivacyPreferencesModel>> SavePrivacyAsync(
        bool showRealName, bool showSimRig, bool showPc, string friendRequests, long expectedVersion,
        CancellationToken cancellationToken = default) =>
        CallAsync<PrivacyPreferencesModel>(HttpMethod.Put, "/api/social/me/privacy",
            new { showRealName, showSimRig, showPc, friendRequests, expectedVersion }, cancellationToken);
}
