/*
 * Sends a presence call through ApiClient once at start and then every 60 seconds on a background
 * loop until stopped. Start does nothing while a loop is running. Stop cancels and drops the
 * token, so a later Start begins a new loop, and Dispose just calls Stop.
 */
namespace SeldeVel.Client.Services;

public sealed class PresenceHeartbeatService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private readonly ApiClient _api;
    private CancellationTokenSource? _cts;

    public PresenceHeartbeatService(ApiClient api)
    {
        _api = api;
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _ = LoopAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken token)
    {
        await _api.SendPresenceAsync().ConfigureAwait(false);
        using PeriodicTimer timer = new(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                await _api.SendPresenceAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose() => Stop();
}
