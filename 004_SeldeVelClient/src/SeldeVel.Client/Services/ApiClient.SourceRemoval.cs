/*
 * Asks the service to withdraw what was shared from a local setup or lap, and lets the caller read
 * that removal's state back by the same operation id.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.Services;

/// <summary>Withdrawing what was shared from a setup or lap before it is removed here.</summary>
public sealed partial class ApiClient : ISourceRemovalApi
{
    /// <summary>
    /// The operation id doubles as the idempotency key, so retrying one removal reuses the same
    /// key.
    /// </summary>
    public Task<ChallengeApiResult<SourceRemovalAckDto>> WithdrawSourceAsync(
        string kind, Guid sourceLocalId, Guid removalOperationId, long sourceEpoch,
        CancellationToken cancellationToken = default) =>
        CallAsync<SourceRemovalAckDto>(HttpMethod.Post, "/api/social/source-removals",
            new { removalOperationId, kind, sourceLocalId, sourceEpoch }, cancellationToken,
            idempotencyKey: removalOperationId.ToString("D"));

    /// <summary>
    /// Reads back the acknowledgement by operation id.
    /// </summary>
    public Task<ChallengeApiResult<SourceRemovalAckDto>> SourceRemovalAsync(
        Guid removalOperationId, CancellationToken cancellationToken = default) =>
        CallAsync<SourceRemovalAckDto>(HttpMethod.Get, $"/api/social/source-removals/{removalOperationId:D}",
            cancellationToken: cancellationToken);
}
