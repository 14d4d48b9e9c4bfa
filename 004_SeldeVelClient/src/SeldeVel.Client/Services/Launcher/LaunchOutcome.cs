/*
 * Results that a game launch attempt reports, carried by OwnedLaunchResult.
 */
namespace SeldeVel.Client.Services.Launcher;

public enum LaunchOutcome
{
    Started,
    AlreadyRunning,
    PathMissing,
    Failed
}
