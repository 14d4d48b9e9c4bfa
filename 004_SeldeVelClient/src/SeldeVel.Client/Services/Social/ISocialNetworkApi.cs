/*
 * Pilot search, relationship and block listings, and the actions that change friendships and
 * blocks. Listings page by cursor, and the limit defaults to 50 for relationships and blocks. Each
 * state-changing call carries an idempotency key. Resolving a request and removing a friend also
 * carry a version number.
 */
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.Services.Social;

public interface ISocialNetworkApi
{
    /// <summary>
    /// Search takes only a query and a cursor, with no limit parameter, unlike the other two
    /// listings.
    /// </summary>
    Task<ChallengeApiResult<SocialPilotPage>> SearchPilotsAsync(
        string query,
        string? cursor = null,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialRelationshipPage>> RelationshipsAsync(
        string section,
        string? cursor = null,
        int limit = 50,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<BlockedPilotPage>> BlocksAsync(
        string? cursor = null,
        int limit = 50,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialRelationshipModel>> SendFriendRequestAsync(
        Guid pilotId,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The action is passed as a plain string, together with the request's version and an
    /// idempotency key.
    /// </summary>
    Task<ChallengeApiResult<SocialRelationshipModel>> ResolveFriendRequestAsync(
        Guid requestId,
        string action,
        long version,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SocialRelationshipModel>> RemoveFriendAsync(
        Guid pilotId,
        long version,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<BlockStateModel>> BlockPilotAsync(
        Guid pilotId,
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unblocking mirrors BlockPilotAsync: pilot id plus idempotency key, returning the block
    /// state.
    /// </summary>
    Task<ChallengeApiResult<BlockStateModel>> UnblockPilotAsync(
        Guid pilotId,
        string idempotencyKey,
        CancellationToken cancellationToken = default);
}
