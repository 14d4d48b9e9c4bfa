namespace SeldeVel.Client.Services.Launcher;

public enum InstallSource
{
    None,
    SteamLibrary,
    WindowsUninstall,
    KnownPath,
    EaApp,
    EpicStore
}

public enum LaunchOutcome
{
    Started,
    AlreadyRunning,
    PathMissing,
    Failed
}
