using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Services.Social;

// How the client presents social data on the diary's cards. The lap's profile is shown as a name everyone can read;
// a profile that is not recognised is shown with the "unknown" label.
public static class SocialLapPresentation
{
    /// <summary>
    /// Matching is exact and case-sensitive. The two pista identifiers share one label, and null or
    /// any other value gets the unknown label.
    /// </summary>
    public static string? ProfileLabel(string? profile) => profile switch
    {
        "reduced" => Loc.T("diary.social.profileReduced"),
        "extended" => Loc.T("diary.social.profileExtended"),
        "pista-0.9.0.0-steam-26407113-assets-v1" or "pista-0.9.0.5-steam-26592096-assets-v1" => Loc.T("diary.social.profilePista"),
        _ => Loc.T("diary.social.profileUnknown"),
    };
}
