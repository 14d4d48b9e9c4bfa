/*
 * Drives launching a title from the hub. It checks first-run configuration, collects a play tool
 * through a dialog when one is needed, and then keeps a modal progress dialog open while
 * GameLaunchService starts the game and waits for it. The _isLaunching flag, set only around that
 * modal dialog, turns a second Play call during a launch into a no-op. Challenge launches skip the
 * dialog and go through ChallengeLaunchService, which prepares, starts the process and restores
 * state after it exits. Secondary and global tools are started directly and only report failures.
 */
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.Setups;
using System.IO;

namespace SeldeVel.Client.Services.Launcher;

public sealed class PlayTitleOrchestrator
{
    private readonly TitleLaunchStore _titles;
    private readonly SetupPathSettingsStore _paths;
    private readonly SetupConnectorRegistry _connectors;
    private readonly ChallengeLaunchService _challengeLaunches;
    private bool _isLaunching;

    public PlayTitleOrchestrator(
        TitleLaunchStore titles,
        SetupPathSettingsStore paths,
        SetupConnectorRegistry? connectors = null,
        ChallengeLaunchService? challengeLaunches = null)
    {
        _titles = titles;
        _paths = paths;
        // Collaborators that are not supplied get default instances, so callers may pass only the
        // two stores.
        _connectors = connectors ?? new SetupConnectorRegistry();
        _challengeLaunches = challengeLaunches ?? new ChallengeLaunchService();
    }

    /// <summary>
    /// A title needs configuration when it is not configured yet, or when it supports setups but
    /// has no setups root saved.
    /// </summary>
    public bool NeedsFirstConfig(string catalogId)
    {
        var cfg = _titles.Get(catalogId);
        if (!cfg.IsConfigured) return true;
        return _connectors.SupportsSetups(catalogId) && string.IsNullOrWhiteSpace(_paths.GetRoot(catalogId));
    }

    /// <summary>
    /// Returns false when the dialog is cancelled, and in that case no stored configuration
    /// changes.
    /// </summary>
    public bool TryConfigureFirstLaunch(string catalogId, bool forChallenge = false)
    {
        var entry = SimulatorCatalog.Get(catalogId);
        var name = entry?.DisplayName ?? catalogId;
        var existing = _titles.Get(catalogId);
        var dialog = new FirstLaunchDialogViewModel(catalogId, name, _paths.GetRoot(catalogId), existing.DetectedInstallPath, _connectors.SupportsSetups(catalogId), forChallenge);
        if (new FirstLaunchDialog(dialog).ShowDialog() != true)
            return false;

        // A blank tool name falls back to the executable's file name without extension, so
        // C:\Games\ac\acs.exe becomes acs.
        var tool = new LaunchTool
        {
            Name = string.IsNullOrWhiteSpace(dialog.ToolName) ? Path.GetFileNameWithoutExtension(dialog.ToolPath) : dialog.ToolName.Trim(),
            Path = WindowsPathFormat.Normalize(dialog.ToolPath),
        };
        var cfg = _titles.Get(catalogId);
        cfg.Tools.Add(tool);
        // A challenge setup adds the tool without replacing the play tool of a title that is
        // already configured. A normal first launch always makes the new tool the play tool.
        if (!forChallenge || !cfg.IsConfigured) cfg.PlayToolId = tool.Id;
        _titles.SaveTitle(catalogId, cfg);
        // The setups root is saved only when the dialog offered a setups field.
        if (dialog.SupportsSetups) _paths.SetRoot(catalogId, dialog.SetupRoot.Trim());

        return true;
    }

    public void Play(string catalogId, bool ensureAgent)
    {
        if (_isLaunching) return;
        var entry = SimulatorCatalog.Get(catalogId);
        // Titles marked as coming soon are ignored without any message.
        if (entry?.IsComingSoon == true) return;

        if (NeedsFirstConfig(catalogId))
        {
            if (!TryConfigureFirstLaunch(catalogId)) return;
        }

        // Configuration is read again here so that a tool chosen in the first-launch dialog is
        // used.
        var cfg = _titles.Get(catalogId);
        var tool = cfg.PlayTool;
        if (tool is null || string.IsNullOrWhiteSpace(tool.Path))
        {
            ConfirmDialog.Error(Loc.T("hub.noPlayTool"), Loc.T("hub.play"));
            return;
        }

        // If the title is already running, the user is told so instead of a second instance being
        // started.
        if (GameLaunchService.IsTitleRunning(catalogId, tool.Path))
        {
            ConfirmDialog.Alert(Loc.T("hub.alreadyRunning"), Loc.T("hub.play"), ConfirmDialogKind.Information);
            return;
        }

        var displayName = entry?.DisplayName ?? catalogId;
        var progress = new LaunchProgressDialogViewModel(displayName);
        var dialog = new LaunchProgressDialog(progress);
        var cancellation = new CancellationTokenSource();
        var started = false;
        // ShowDialog blocks, so the launch starts from Loaded, and the started flag stops a
        // repeated Loaded event from launching twice.
        dialog.Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            await RunLaunchAsync(catalogId, tool.Path, ensureAgent, displayName, progress, cancellation.Token);
        };
        // Closing the dialog cancels the token, so RunLaunchAsync stops waiting for the game.
        dialog.Closed += (_, _) =>
        {
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
        };
        _isLaunching = true;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            // Cancelling again after ShowDialog returns covers every exit path, and _isLaunching
            // is reset even if the dialog throws.
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            _isLaunching = false;
        }
    }

    /// <summary>
    /// Always uses the Assetto catalog id for both the running check and the process start. When
    /// the process really started, restoring after it exits is begun without being awaited.
    /// </summary>
    public async Task<ChallengeLaunchTransaction> PlayChallengeAsync(
        ChallengeLaunchRequest request,
        string playPath,
        bool ensureAgent,
        CancellationToken cancellationToken = default)
    {
        var launched = await _challengeLaunches.PrepareAndLaunchAsync(
            request,
            () => GameLaunchService.IsTitleRunning(CatalogId.Assetto, playPath),
            () => GameLaunchService.LaunchChallengeProcess(CatalogId.Assetto, playPath, ensureAgent).ProcessBinding,
            cancellationToken).ConfigureAwait(true);
        if (launched.Status == ChallengeLaunchStatus.ProcessStarted) _challengeLaunches.RestoreWhenProcessExitsAsync(launched);
        return launched;
    }

    /// <summary>
    /// Reports through the dialog's view model. AlreadyRunning counts as ready, PathMissing and
    /// Failed show different errors, and otherwise it waits up to GameStartTimeout for the process.
    /// </summary>
    private static async Task RunLaunchAsync(
        string catalogId,
        string playPath,
        bool ensureAgent,
        string displayName,
        LaunchProgressDialogViewModel progress,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTime.UtcNow;
        try
        {
            progress.SetLaunching(ensureAgent ? Loc.T("hub.preparingListener") : Loc.T("hub.openingTitle", displayName));
            // Yielding at Render priority lets the first message paint before LaunchPlay, a
            // synchronous call, occupies the UI thread.
            await YieldUiAsync();
            // If the dialog was closed during the yield, nothing is started.
            if (cancellationToken.IsCancellationRequested) return;

            var outcome = GameLaunchService.LaunchPlay(catalogId, playPath, ensureAgent);
            if (outcome == LaunchOutcome.AlreadyRunning)
            {
                progress.SetReady();
                return;
            }
            if (outcome == LaunchOutcome.PathMissing)
            {
                progress.SetFailed(Loc.T("hub.playNotFound"));
                return;
            }
            if (outcome == LaunchOutcome.Failed)
            {
                progress.SetFailed(Loc.T("hub.programLaunchFailed"));
                return;
            }

            progress.SetLaunching(Loc.T("hub.waitingGame"));
            var running = await GameLaunchService.WaitUntilRunningAsync(catalogId, playPath, GameStartTimeout, cancellationToken);
            // Keeps the loader up for at least 700 ms from the start. If the game is detected
            // after 250 ms, a further 450 ms delay follows before the final state.
            var remaining = MinimumLoaderVisible - (DateTime.UtcNow - startedAt);
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining, cancellationToken);
            // A game that is not running by the timeout gets the timed-out state rather than an
            // error.
            if (running) progress.SetReady();
            else progress.SetTimedOut();
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // El usuario cerro el loader durante el arranque: no es un error.
        }
        catch (Exception)
        {
            // Any other exception becomes the generic launch-failed message, so nothing escapes
            // the async Loaded handler.
            progress.SetFailed(Loc.T("hub.programLaunchFailed"));
        }
    }

    private static async Task YieldUiAsync()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF dispatcher, a 40 ms delay is used in place of the render yield.
        if (dispatcher is null) { await Task.Delay(40); return; }
        await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }

    public void LaunchSecondary(string path)
    {
        var outcome = GameLaunchService.LaunchSecondary(path);
        // Only PathMissing and Failed show an error, and any other outcome stays silent, as in
        // LaunchGlobal below.
        if (outcome is LaunchOutcome.PathMissing or LaunchOutcome.Failed)
            ConfirmDialog.Error(Loc.T("hub.toolLaunchFailed"), Loc.T("hub.tool"));
    }

    public void LaunchGlobal(string path)
    {
        var outcome = GameLaunchService.LaunchGlobalTool(path);
        if (outcome is LaunchOutcome.PathMissing or LaunchOutcome.Failed)
            ConfirmDialog.Error(Loc.T("hub.shortcutLaunchFailed"), Loc.T("hub.tools"));
    }

    /// <summary>
    /// GameStartTimeout bounds WaitUntilRunningAsync, and MinimumLoaderVisible is the shortest time
    /// the progress dialog shows before its final state.
    /// </summary>
    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan MinimumLoaderVisible = TimeSpan.FromMilliseconds(700);
}
