using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Storage-agnostic seam between the agent pipeline and a racing simulator's native
/// setup folder. An implementation owns only the bytes on that simulator's side; it
/// never touches the wire model, SeldeVel's per-install archive, or any other
/// game's files.
/// </summary>
public interface ISetupConnector
{
    /// <summary>The <see cref="SeldeVel.Shared.Simulators.SimulatorId"/> this connector serves.</summary>
    string SimulatorId { get; }

    /// <summary>A human-readable name for UI and logs.</summary>
    string DisplayName { get; }

    /// <summary>
    /// NotFileBased pairs with GetDefaultRootHint returning empty. No status removes the need for a
    /// root: every listing, read and write still takes an explicit rootPath.
    /// </summary>
    SetupConnectorStatus Status { get; }

    /// <summary>
    /// File extensions this connector recognizes, lowercase, without the leading
    /// dot (for example "ini", "svm"). Used by listing to decide whether a native
    /// file belongs in this connector's family.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<string> NativeExtensions { get; }

    /// <summary>The best-guess default install root for this simulator, or empty if
    /// this connector is not file-based. A suggestion only; the user's explicit
    /// configuration always takes precedence.</summary>
    string GetDefaultRootHint();

    /// <summary>
    /// Lists native setup files for exactly one car/track cell, in the game's own
    /// on-disk layout. Paths inside the result are relative to the simulator root.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId);

    /// <summary>Reads one native setup file into a snapshot.</summary>
    SetupSnapshot ReadSetup(string rootPath, string carId, string trackId, string nativeName);

    /// <summary>
    /// Writes exactly one native setup file. <paramref name="libraryName"/> is a safe leaf
    /// name, not a map key.
    /// </summary>
    void WriteSetup(string rootPath, string carId, string trackId, string libraryName, SeldeVel.Shared.DTOs.SetupSnapshot payload, string? rawText = null);
}
