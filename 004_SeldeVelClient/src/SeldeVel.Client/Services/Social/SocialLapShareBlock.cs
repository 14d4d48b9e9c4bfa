namespace SeldeVel.Client.Services.Social;

/// <summary>Why a session's laps cannot be shared (None: they can).</summary>
public enum SocialLapShareBlock
{
    None,
    UnsupportedSimulator,
    IdentityUnavailable,
    CaptureUnknown
}
