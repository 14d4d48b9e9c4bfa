namespace SeldeVel.Client.Services.Social;

/// <summary>Where a friend stands towards a shared lap: never offered it, may be sent it again (the delivery
/// expired), holds it (pending or saved), or had it revoked.</summary>
public enum LapRecipientStanding
{
    NotOffered,
    CanSend,
    HasIt,
    Revoked
}
