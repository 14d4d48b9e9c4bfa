using IRSDKSharper;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Agent.Services
{
    public class SetupWatcher
    {
        // --- Assetto Corsa ---
        // Reads the selected setup file from the default setups root.
        public static SetupSnapshot ReadAssettoCorsaSetup(string? carModel, string? trackName, string? setupName)
        {
            var root = AssettoCorsaSetupIO.GetDefaultRoot();
            // A null track name is passed as an empty string, and both out values are discarded.
            return AssettoCorsaSetupIO.ReadSetup(root, carModel, trackName ?? string.Empty, setupName,
                out _, out _);
        }
    }
}
