namespace SeldeVel.Shared.Challenges;

/// <summary>How the setup fact for a lap was adopted, independent of provenance source.</summary>
public enum LapSetupStage
{
    /// <summary>
    /// Initial is the zero default, and values follow declaration order.
    /// </summary>
    Initial,
    History,
    Final
}
