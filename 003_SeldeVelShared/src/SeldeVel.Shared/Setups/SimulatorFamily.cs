namespace SeldeVel.Shared.Setups;

/// <summary>Where a simulator's setup data fundamentally comes from.</summary>
public enum SimulatorFamily
{
    /// <summary>Native files under an installation folder on the same PC.</summary>
    PcFiles,

    /// <summary>A console receiving parsed 3D-array commands over UDP.</summary>
    ConsoleUdp,

    /// <summary>A connection style that is neither (reserved for future needs).</summary>
    Other
}
