namespace SeldeVel.Client.Services;

/// <summary>Which product areas this build ships switched on.</summary>
public static class ReleaseFeatures
{
    /// <summary>Pilots, friends, profiles, notifications and lap/setup sharing.</summary>
    public static bool SocialPlatform { get; } = true;

    /// <summary>Challenges (time attack).</summary>
    public static bool TimeAttack { get; } = true;
}
