namespace SeldeVel.Shared.Simulators;

/// <summary>
/// Canonical identity for a racing simulator. These identifiers are stable
/// across the domain and crossed the wire in <c>_telemetry_sessions.simulator_id</c>;
/// the local companion agent still emits legacy lowercase spellings, so wire names
/// are supplied per-use rather than inferred from the enum.
/// </summary>
public enum SimulatorId
{
    /// <summary>
    /// Unknown is the zero default. Values follow declaration order, so inserting a member shifts
    /// every later number.
    /// </summary>
    Unknown,
    AssettoCorsa,
    AssettoCorsa2,
    AssettoCorsaCompetizione,
    iRacing,
    LeMansUltimate,
    AMS2,
    F123,
    F124,
    F125,
    PISTAMotorsport
}
