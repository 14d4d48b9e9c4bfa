namespace SeldeVel.Shared.Challenges;

/// <summary>Audited AC competitive car-data family for the starting/restoring configuration.</summary>
public enum CompetitiveCarDataMode
{
    /// <summary>
    /// PackedAcd is the zero default, so an unset mode reads as packed.
    /// </summary>
    PackedAcd,
    LooseData,
}
