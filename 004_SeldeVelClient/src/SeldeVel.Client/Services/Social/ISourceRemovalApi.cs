using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.Services.Social;

public interface ISourceRemovalApi
{
    /// <summary>Withdraws every publication of a local source (a setup or a lap) before it is removed here.</summary>
    Task<ChallengeApiResult<SourceRemovalAckDto>> WithdrawSourceAsync(
        string kind,
        Guid sourceLocalId,
        Guid removalOperationId,
        long sourceEpoch,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<SourceRemovalAckDto>> SourceRemovalAsync(
        Guid removalOperationId,
        CancellationToken cancellationToken = default);
}
