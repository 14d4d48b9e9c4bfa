namespace SeldeVel.Client.Services.Social;

/// <summary>What happens to a local source once its publications are withdrawn.</summary>
public enum SourceRemovalAction
{
    MoveToTrash,
    Delete
}

/// <summary>Where a source removal stands: requested here, sent and waiting for the service, withdrawn
/// remotely (only the local step is left), or refused by the service.</summary>
public enum SourceRemovalState
{
    Requested,
    WaitingForRemoteWithdrawal,
    RemoteWithdrawn,
    Rejected
}

public enum RemovalOutcomeKind
{
    Completed,
    PendingLocal,
    PendingRemote,
    Rejected,
    NoSession
}

/// <summary>Durable record of the source removals and source epochs of one account and service.</summary>
public interface ISourceRemovalStore
{
    Task CreateAsync(SourceRemoval removal, CancellationToken cancellationToken = default);

    Task<SourceRemoval?> GetAsync(Guid accountId, string serviceOrigin, Guid removalOperationId,
        CancellationToken cancellationToken = default);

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

/// <summary>The local step of a source removal: trash or delete the source here.</summary>
public interface ISourceRemovalLocal
{
    Task ApplyAsync(Guid sourceLocalId, SourceRemovalAction action, CancellationToken cancellationToken = default);
}
