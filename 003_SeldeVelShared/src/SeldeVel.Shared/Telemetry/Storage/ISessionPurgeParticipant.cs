using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// One storage domain that owns local rows for a physically deleted session.
/// Declaring a participant is a hard obligation: the registry refuses to
/// construct without all of them, so cleanup cannot be narrower than what was
/// deleted. Each participant must prove no committed row carries the scoped
/// session identity on return, never resurrect a row, and stay idempotent when
/// its subject is already absent.
/// </summary>
public interface ISessionPurgeParticipant
{
    string Name { get; }

    /// <summary>
    /// Scope and session id together select the rows. A cancelled purge may stop partway, so a
    /// rerun must stay idempotent.
    /// </summary>
    Task PurgeAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken);
}
