namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// The account and service origin that own a local session. The no-login space has no account
/// (<see cref="Guid.Empty"/>) and its own fixed origin.
/// </summary>
public sealed record SessionOwnerScope(Guid AccountId, string ServiceOrigin)
{
    public const string NoLoginOrigin = "local:no-login";

    public static SessionOwnerScope NoLogin { get; } = new(Guid.Empty, NoLoginOrigin);

    public bool IsNoLogin => AccountId == Guid.Empty;

    public static SessionOwnerScope Create(Guid accountId, string serviceOrigin)
        => new(accountId, ApiServiceOrigin.Normalize(serviceOrigin));
}
