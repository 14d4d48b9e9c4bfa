/*
 * None is the zero default of the enum; the five blocking reasons follow with implicit values 1-5.
 */
namespace SeldeVel.Shared.Challenges;

/// <summary>Missing-metadata/provenance reasons preventing lap-switch conclusions.</summary>
public enum LapSetupBlock
{
    None,
    NoPayload,
    ConnectorUnavailable,
    ReproductionNotValid,
    NotAFullSetup,
    CoverageConflict
}
