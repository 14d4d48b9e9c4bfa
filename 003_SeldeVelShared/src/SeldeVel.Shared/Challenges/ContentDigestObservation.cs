namespace SeldeVel.Shared.Challenges;

/// <summary>Whether an exact file matches an explicitly expected SHA-256 digest.</summary>
public enum ContentDigestObservation
{
    /// <summary>
    /// Match is the zero default, so an unassigned observation reads as matching.
    /// </summary>
    Match,
    Mismatch,
    InvalidExpectedMetadata,
    ReadError
}
