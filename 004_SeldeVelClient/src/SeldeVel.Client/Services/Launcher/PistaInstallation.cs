/*
 * Describes one found Pista Motorsport install, including its paths and source.
 */
namespace SeldeVel.Client.Services.Launcher;

public sealed record PistaInstallation(
    string Root,
    string Executable,
    string SetupRoot,
    InstallSource Source,
    string? SteamBuildId);
