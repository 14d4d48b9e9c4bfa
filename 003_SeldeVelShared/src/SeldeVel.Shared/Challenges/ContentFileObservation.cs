namespace SeldeVel.Shared.Challenges;

/// <summary>Exact-file content observation without discovery, parsing, repair, or modification.</summary>
public enum ContentFileObservation
{
    /// <summary>
    /// Match is the zero default, so assign explicitly rather than rely on zero.
    /// </summary>
    Match,
    Mismatch,
    Missing,
    InvalidReference,
    AmbiguousPath,
    ReadError,
    UnsupportedPlatform
}
