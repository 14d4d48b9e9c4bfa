namespace SeldeVel.Shared.Challenges;

/// <summary>Relationship between captured setup payloads and the evaluated lap interval.</summary>
public enum LapSetupCoverage
{
    /// <summary>
    /// Complete is the zero default, not Unknown, so an unset value reads as complete.
    /// </summary>
    Complete,
    Incomplete,
    Conflict,
    Unknown
}
