using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using Velopack;

namespace SeldeVel.Client.Services;

/// <summary>
/// The Client's updates over Velopack, on the channel chosen in settings (stable or beta): background and manual
/// checks, download, apply with a restart (held back while a live capture runs), channel switches and the check a
/// second launch asks for. The last check and the last attempt persist in app-settings.json.
/// </summary>
public sealed partial class UpdateService : ObservableObject
{
    /// <summary>
    /// Four hours between background checks.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    private readonly AppSettingsStore _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdateManager? _manager;
    private VelopackAsset? _pending;

    public static UpdateService? Current { get; private set; }

    [ObservableProperty] private UpdatePipelineState _state = UpdatePipelineState.Idle;
    [ObservableProperty] private string? _availableVersion;
    [ObservableProperty] private string? _failureReason;
    [ObservableProperty] private DateTime? _lastCheckUtc;

    /// <summary>The last attempt as JSON: version, outcome, reason, timestampUtc.</summary>
    [ObservableProperty] private string? _lastAttemptSummary;

    /// <summary>True while telemetry is being captured live; a restart to apply waits until it is not.</summary>
    public Func<bool>? IsLiveCaptureActive { get; set; }

    public UpdateService(AppSettingsStore settings)
    {
        _settings = settings;
        _lastCheckUtc = settings.Current.LastCheckUtc;
        _lastAttemptSummary = settings.Current.LastAttempt;
        // Current always points at the most recently constructed instance.
        Current = this;
    }

    /// <summary>
    /// Anything but "stable" in any casing, including null, means beta.
    /// </summary>
    private string Channel =>
        string.Equals(_settings.Current.UpdateChannel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "beta";

    /// <summary>Checks now and then every few hours, while automatic updates are on.</summary>
    public void StartBackgroundChecks() => _ = RunBackgroundChecksAsync();

    private async Task RunBackgroundChecksAsync()
    {
        // The do-while form runs the first check at once, then one per tick. The auto-update
        // setting is read on every pass, so turning it off stops checks from the next tick.
        using var timer = new PeriodicTimer(CheckInterval);
        do
        {
            if (_settings.Current.AutoUpdateEnabled)
                await CheckForUpdatesAsync(manual: false, apply: true);
        } while (await timer.WaitForNextTickAsync());
    }

    /// <summary>
    /// Checks the current channel and downloads a newer release; with <paramref name="apply"/> it then offers the
    /// restart. A check already in flight makes this one a no-op. Manual checks report a failure to the user.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual, bool apply)
    {
        // A zero timeout drops a check that overlaps another instead of queueing it.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            await CheckCoreAsync(Channel, UpdatePipelineState.Checking, manual, apply, switchChannel: false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Moves to <paramref name="channel"/>: its latest release is taken even when older than this one. The channel is
    /// stored only once its feed answered, so a failed switch leaves the previous channel in force.
    /// </summary>
    public async Task SwitchChannelAsync(string channel, bool apply)
    {
        // A channel switch waits for the gate, so it runs after a check in flight rather than
        // being dropped.
        await _gate.WaitAsync();
        try
        {
            await CheckCoreAsync(channel, UpdatePipelineState.Switching, manual: true, apply, switchChannel: true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>A second launch of the Client: a downloaded update is offered again, else a check runs as in the background.</summary>
    public Task CheckOnRelaunchAsync()
    {
        // A download already waiting is offered again without a new check.
        if (State == UpdatePipelineState.Pending) return ApplyPendingNowAsync(confirm: true);
        return _settings.Current.AutoUpdateEnabled ? CheckForUpdatesAsync(manual: false, apply: true) : Task.CompletedTask;
    }

    /// <summary>Restarts into the downloaded release, after the user's confirmation when <paramref name="confirm"/>.</summary>
    public async Task ApplyPendingNowAsync(bool confirm)
    {
        // With no check run in this process, a fresh manager on the current channel supplies any
        // release already staged for restart.
        var manager = _manager ?? new UpdateManager(new UpdateOptions { ExplicitChannel = Channel });
        var pending = _pending ?? manager.UpdatePendingRestart;
        if (pending is null) return;
        var version = pending.Version.ToString();

        // During live capture the state stays Pending and the attempt is logged as "deferred".
        if (IsLiveCaptureActive?.Invoke() == true)
        {
            State = UpdatePipelineState.Pending;
            RecordAttempt(version, "deferred", "live-capture");
            return;
        }
        if (confirm && !ConfirmDialog.Confirm(Loc.T("updates.applyConfirm", version), Loc.T("updates.applyTitle"), ConfirmDialogKind.Question))
        {
            State = UpdatePipelineState.Pending;
            RecordAttempt(version, "postponed", null);
            return;
        }

        // Logged before applying, since a successful apply restarts the process and nothing after
        // it runs.
        RecordAttempt(version, "applying", null);
        try
        {
            manager.ApplyUpdatesAndRestart(pending);
        }
        catch (Exception ex)
        {
            Fail(version, ex.Message);
        }
    }

    private async Task CheckCoreAsync(string channel, UpdatePipelineState busy, bool manual, bool apply, bool switchChannel)
    {
        State = busy;
        FailureReason = null;
        string? version = null;
        try
        {
            // Downgrades are allowed only on a channel switch, so a regular check never installs
            // an older release.
            var manager = new UpdateManager(new UpdateOptions { ExplicitChannel = channel, AllowVersionDowngrade = switchChannel });
            var update = await manager.CheckForUpdatesAsync();
            LastCheckUtc = DateTime.UtcNow;
            var checkedAt = LastCheckUtc;
            _settings.Update(s =>
            {
                s.LastCheckUtc = checkedAt;
                if (switchChannel) s.UpdateChannel = channel;
            });
            _manager = manager;

            // No newer release, but one downloaded earlier may still await restart. In that case
            // the state is Pending, not UpToDate.
            if (update is null)
            {
                _pending = manager.UpdatePendingRestart;
                AvailableVersion = _pending?.Version.ToString();
                State = _pending is null ? UpdatePipelineState.UpToDate : UpdatePipelineState.Pending;
                return;
            }

            version = update.TargetFullRelease.Version.ToString();
            AvailableVersion = version;
            State = UpdatePipelineState.Downloading;
            await manager.DownloadUpdatesAsync(update);
            _pending = update.TargetFullRelease;
            State = UpdatePipelineState.Pending;
            RecordAttempt(version, "downloaded", null);
        }
        catch (Exception ex)
        {
            // The version is still null if the failure came before a release was known.
            // RecordAttempt then falls back to AvailableVersion or the running version.
            Fail(version, ex.Message);
            if (manual) ConfirmDialog.Error(Loc.T("updates.stateFailed", ex.Message));
            return;
        }

        // This is reached only after a successful check. With nothing pending,
        // ApplyPendingNowAsync returns at once.
        if (apply) await ApplyPendingNowAsync(confirm: true);
    }

    private void Fail(string? version, string reason)
    {
        FailureReason = reason;
        State = UpdatePipelineState.Failed;
        RecordAttempt(version, "failed", reason);
    }

    private void RecordAttempt(string? version, string outcome, string? reason)
    {
        var summary = JsonSerializer.Serialize(new
        {
            version = version ?? AvailableVersion ?? ClientVersionStatus.Current.Version.ToString(),
            outcome,
            reason,
            timestampUtc = DateTimeOffset.UtcNow,
        });
        LastAttemptSummary = summary;
        // A settings write failure is ignored. The in-memory summary still holds the attempt.
        try { _settings.Update(s => s.LastAttempt = summary); }
        catch (IOException) { }
    }
}
