namespace SeldeVel.Client.ViewModels;

/// <summary>Where a title launch stands in the launch progress dialog.</summary>
public enum LaunchProgressPhase
{
    Launching,
    Ready,
    Failed,
    TimedOut
}
