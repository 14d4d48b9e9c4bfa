namespace SeldeVel.Shared.Challenges;

/// <summary>Boundary-provenance state for a segmented lap-time bucket.</summary>
public enum LapTimeEvidenceStatus
{
    /// <summary>
    /// Qualified is the zero default, so an unset status reads as qualified.
    /// </summary>
    Qualified,
    Ambiguous
}
