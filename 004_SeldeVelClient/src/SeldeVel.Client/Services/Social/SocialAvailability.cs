namespace SeldeVel.Client.Services.Social;

/// <summary>Whether the social service answers for this account: not yet asked, available, absent on this
/// backend (NOT_FOUND), or the check failed.</summary>
public enum SocialAvailability
{
    Unknown,
    Available,
    Unavailable,
    Error
}
