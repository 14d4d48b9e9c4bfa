namespace SeldeVel.Shared.Telemetry.Storage;

using SeldeVel.Shared.Artifacts;

/// <summary>Immutable car, track and layout identity. Null layout id is meaningful.</summary>
public sealed record SessionIdentity(string? CarId, string? TrackId, string LayoutKind, string? LayoutId)
{
    public const string Named = "named";
    public const string Default = "default";
    /// <summary>
    /// Car and track must both pass the library-component check, and the layout must be exact.
    /// </summary>
    public bool IsComplete => SetupArtifactCodec.IsSafeLibraryComponent(CarId) && SetupArtifactCodec.IsSafeLibraryComponent(TrackId) && IsExactLayout(LayoutKind, LayoutId);
    /// <summary>
    /// "named" needs a valid layout id; "default" needs a null id. Any other kind is never exact.
    /// </summary>
    public static bool IsExactLayout(string? kind, string? id) =>
        kind == Named && SetupArtifactCodec.IsSafeLibraryComponent(id) ? true :
        kind == Default && id is null;
    public static bool IsPresentAndComplete(SessionIdentity? identity) => identity is not null && identity.IsComplete;
}

/// <summary>Internal sensitive owner residue. It deliberately has no session list, count, age, free-space or reusable-data field.</summary>
public sealed record SessionOwnershipRecord(
    Shared.LocalApp.SessionOwnerScope Scope,
    Guid SessionId,
    SessionCaptureState State,
    SessionProvenance Provenance,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    string SimulatorId,
    string TokenFingerprint,
    bool ClosedDateCorrupt);
