namespace SeldeVel.Client.Services;

/// <summary>
/// The update pipeline's state machine.
/// </summary>
public enum UpdatePipelineState
{
    /// <summary>
    /// Idle is member zero, so an uninitialised pipeline state is Idle.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Pending,
    Failed,
    Switching
}
