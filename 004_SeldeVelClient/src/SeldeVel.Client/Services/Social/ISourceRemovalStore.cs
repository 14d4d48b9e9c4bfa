/*
 * Declares the persistence a source removal needs, with every lookup scoped by account and service
 * origin. It creates a removal, fetches one by operation id, finds or lists open ones, advances a
 * removal's state with an optional failure code and acknowledged remote epoch, and closes it. It
 * also reads or records a source's epoch and whether it was ever shared.
 */
namespace SeldeVel.Client.Services.Social;

/// <summary>Durable record of the source removals and source epochs of one account and service.</summary>
public interface ISourceRemovalStore
{
    Task CreateAsync(SourceRemoval removal, CancellationToken cancellationToken = default);

    Task<SourceRemoval?> GetAsync(Guid accountId, string serviceOrigin, Guid removalOperationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up by source (kind and local id) rather than by operation id, and only among open
    /// removals.
    /// </summary>
    Task<SourceRemoval?> FindOpenAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SourceRemoval>> ListOpenAsync(Guid accountId, string serviceOrigin,
        CancellationToken cancellationToken = default);

    Task<SourceRemoval> AdvanceAsync(SourceRemoval removal, SourceRemovalState state, string? failureCode = null,
        long? remoteAckEpoch = null, CancellationToken cancellationToken = default);

    Task CloseAsync(SourceRemoval removal, CancellationToken cancellationToken = default);

    Task<SourceEpochRecord> EpochAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId,
        CancellationToken cancellationToken = default);

    Task RecordEpochAsync(Guid accountId, string serviceOrigin, string kind, Guid sourceLocalId, long epoch,
        bool everShared, CancellationToken cancellationToken = default);
}
