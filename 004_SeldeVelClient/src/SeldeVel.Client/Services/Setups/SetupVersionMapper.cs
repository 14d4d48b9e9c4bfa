using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// Keeps the local transport model away from simulator-specific readers.
/// </summary>
public static class SetupVersionMapper
{
    /// <summary>
    /// Returns the snapshot for the active selection.
    /// </summary>
    public static SetupSnapshot ToSnapshot(SetupVersionDto version) => version.Snapshot;
}
