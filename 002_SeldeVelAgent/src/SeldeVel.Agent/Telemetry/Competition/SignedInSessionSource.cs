namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>The session the Client signed in with, as the anchor producer reads it.</summary>
public sealed class SignedInSessionSource : ILocalSessionSource
{
    public LocalSession? Read() =>
        LocalSessionIdentity.TryReadCurrent(out var snapshot) && snapshot is not null
            ? new LocalSession(snapshot.Verified.Scope.AccountId, snapshot.BearerToken)
            : null;
}
