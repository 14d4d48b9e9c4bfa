namespace SeldeVel.Shared.Challenges;

/// <summary>Diagnostic scalar grammar recorded by an AC reset-anchor setup capture.</summary>
public enum AcSetupValueEncoding
{
    /// <summary>
    /// Values follow declaration order, so new members belong at the end.
    /// </summary>
    String,
    BooleanZeroOne,
    Integer,
    LinearNumber
}
