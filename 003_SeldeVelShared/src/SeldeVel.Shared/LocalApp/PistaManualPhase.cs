namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Supported PISTA PC2 timing-layout phase IDs. Numeric 0-4 remains the stored/wire ID.
/// </summary>
public enum PistaManualPhase
{
    /// <summary>None, Soporte, or any ID not yet assigned a competition by our contract.</summary>
    Unspecified = 0,
    /// <summary>
    /// Practice through Final take 1-4 implicitly because they follow Unspecified = 0.
    /// </summary>
    Practice = 1,
    Qualifying = 2,
    Heat = 3,
    Final = 4
}
