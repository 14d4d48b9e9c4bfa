namespace SeldeVel.Client.Services.Social;

/// <summary>What removing a local source does once its publications are withdrawn.</summary>
public enum SourceRemovalAction
{
    MoveToTrash,
    Delete
}

/// <summary>A recorded removal's progress: recorded, sent and waiting for the server's withdrawal, withdrawn
/// remotely (the local step remains), or refused by the server.</summary>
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

/// <summary>The local step of a source removal (trash or delete the setup, the lap, ...).</summary>
public interface ISourceRemovalLocal
{
    Task ApplyAsync(Guid sourceLocalId, SourceRemovalAction action, CancellationToken cancellationToken = default);
}
