using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>
/// The shell's connection badges: whether the saved backend answers and whether the Agent process runs,
/// refreshed on a timer and on demand.
/// </summary>
public sealed partial class ConnectionStatusService : ObservableObject
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private readonly ServerReachabilityProbe _probe = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Timer? _timer;

    // true=up, false=down, null=checking.
    [ObservableProperty]
    private bool? _serverReachable;

    [ObservableProperty]
    private bool _listenerProcessRunning;

    public void Start()
    {
        _timer ??= new Timer(_ => _ = RefreshSavedAsync(), null, TimeSpan.Zero, Interval);
    }

    /// <summary>Checks the backend saved in app-settings.json and the Agent process.</summary>
    public async Task RefreshSavedAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            ListenerProcessRunning = await Task.Run(() => AgentManager.IsRunning);
            ServerReachable = await _probe.IsReachableAsync(LocalAppSettings.ReadBackendUrl());
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
