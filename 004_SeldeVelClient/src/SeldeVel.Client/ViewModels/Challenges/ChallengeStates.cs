namespace SeldeVel.Client.ViewModels.Challenges;

/// <summary>The list a challenge belongs to: open now, not yet open, or closed.</summary>
public enum ChallengeSection
{
    Active,
    Upcoming,
    History
}

/// <summary>Whether the service offers challenges to this account, as the last lightweight read found it.</summary>
public enum ChallengesAvailability
{
    /// <summary>
    /// Holds until the first availability read finishes; CheckFailed is a read that failed, not a
    /// service answer.
    /// </summary>
    Unknown,
    Available,
    Unavailable,
    CheckFailed
}

/// <summary>How one time compares with the one it is set against.</summary>
public enum SectorTrend
{
    /// <summary>
    /// None means no comparison was made, for example when sector counts differ; Same means a
    /// difference of exactly zero.
    /// </summary>
    None,
    Faster,
    Slower,
    Same
}

/// <summary>Where one preflight check stands.</summary>
public enum PreflightCheckState
{
    Waiting,
    Checking,
    Passed,
    Failed
}
