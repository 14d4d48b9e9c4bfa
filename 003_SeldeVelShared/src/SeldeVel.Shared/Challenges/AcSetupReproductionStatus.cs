namespace SeldeVel.Shared.Challenges;

/// <summary>Non-normative validation state for reproducing a captured AC JSON object.</summary>
public enum AcSetupReproductionStatus
{
    /// <summary>
    /// Declaration order sets the numeric values, so reordering changes any stored number.
    /// </summary>
    EquivalentForProfile,
    ProfileNotQualified,
    UnsupportedCar,
    MissingProperty,
    InvalidSource,
    RoundtripFailed
}
