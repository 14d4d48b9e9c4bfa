/*
 * Backs the settings screen with one WPF view model whose observable properties mirror the
 * persisted app settings. Values are loaded from the settings store at construction and written
 * back only by the save command, with two exceptions: the update channel and the AC capture mode
 * can be persisted on their own through dialogs. The local agent port is applied through the
 * store, then confirmed by waiting for the running agent to report the matching revision, and the
 * result is rendered from a status snapshot. Language, unit, connection and update-service events
 * re-raise the derived display properties, and tab switches trigger each tab's own refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SeldeVel.Client.Services;
using SeldeVel.Client.ViewModels.Social;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Dialogs;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Challenges;

using SeldeVel.Client;

namespace SeldeVel.Client.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;
    private readonly AppSettingsStore _settingsStore;
    /// <summary>
    /// Called by SaveAppSettings once the settings have been persisted, before the success dialog
    /// is shown.
    /// </summary>
    private readonly Action _onAppSettingsApplied;
    /// <summary>
    /// Used only by TestConnectionAsync; the reachability check runs against the normalized origin,
    /// not the raw text box value.
    /// </summary>
    private readonly ServerReachabilityProbe _probe = new();
    private readonly ConnectionStatusService _connection;
    private readonly SetupLibraryService _setupLib = new();
    /// <summary>
    /// Starts as null! and has no value until it is assigned through the internal setter after
    /// construction.
    /// </summary>
    public SessionCleanupController Cleanup { get; internal set; } = null!;
    public PrivacySettingsViewModel PrivacyVM { get; }
    private readonly CspCapabilityDetector _cspDetector = new();
    /// <summary>
    /// Initial placeholder until RefreshCspCapability runs. Its status falls to the default arm of
    /// RefreshCspStatusText, so an early language change shows the AC-missing text.
    /// </summary>
    private CspCapabilityResult _cspCapability =
        new(CspCapabilityStatus.AssettoCorsaMissing, null, "ac:missing", []);
    /// <summary>
    /// True only while LoadAppSettings copies stored values in, so the change handlers for AC mode
    /// and update channel skip their dialogs and channel switching.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Set around programmatic writes to SelectedUpdateChannel, both when loading and when
    /// reverting, so OnSelectedUpdateChannelChanged does not treat them as a user choice and start
    /// a channel switch.
    /// </summary>
    private bool _suppressChannelChange;
    /// <summary>
    /// Set around every programmatic write to UseExtendedAcTelemetry so
    /// OnUseExtendedAcTelemetryChanged returns early instead of re-checking availability and
    /// showing the info dialog again.
    /// </summary>
    private bool _suppressAcModeChange;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _launchOnStartup;
    /// <summary>
    /// The user's AC capture choice. SaveAppSettings persists "extended" only when this and
    /// IsExtendedAcTelemetryAvailable are both true.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UseReducedAcTelemetry))]
    private bool _useExtendedAcTelemetry;
    /// <summary>
    /// Computed by RefreshCspCapability: a compatible detection result plus a qualified capture
    /// profile on disk.
    /// </summary>
    [ObservableProperty] private bool _isExtendedAcTelemetryAvailable;
    /// <summary>
    /// Inverse view of UseExtendedAcTelemetry for a second radio button. Setting it to true turns
    /// extended off. Setting it to false changes nothing and only re-raises the notification, so
    /// the other button drives the switch back to extended.
    /// </summary>
    public bool UseReducedAcTelemetry
    {
        get => !UseExtendedAcTelemetry;
        set
        {
            if (value) UseExtendedAcTelemetry = false;
            OnPropertyChanged(nameof(UseReducedAcTelemetry));
        }
    }
    public string RequiredCspVersionText => Loc.T("settings.acCspRequired", "0.2.11");
    [ObservableProperty] private string _activeTab = "General";
    [ObservableProperty] private string _backendUrl = "https://api.seldevel.example";
    [ObservableProperty] private bool _showConnectionBadge = true;
    [ObservableProperty] private bool _autoUpdateEnabled = true;
    [ObservableProperty] private string _cspStatusText = string.Empty;
    /// <summary>
    /// Always holds "stable" or "beta" after loading or syncing, because every read from the store
    /// maps any value other than "stable" (case-insensitive) to "beta".
    /// </summary>
    [ObservableProperty] private string _selectedUpdateChannel = "beta"; // "stable" | "beta"
    public System.Collections.Generic.IReadOnlyList<UpdateChannelOption> UpdateChannelOptions { get; } = [
        new UpdateChannelOption { Code = "beta",   Label = "Beta" },
        new UpdateChannelOption { Code = "stable", Label = "Stable" },
    ];
    [ObservableProperty] private string _currentPasswordInput = string.Empty;
    [ObservableProperty] private string _newPasswordInput = string.Empty;
    [ObservableProperty] private string _confirmPasswordInput = string.Empty;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _newsletterEnabled;
    [ObservableProperty] private bool _challengeInformationEnabled;
    /// <summary>
    /// Gates SaveCommunicationsCommand together with IsCommunicationsBusy. It becomes false after a
    /// failed load or a version conflict, so saving stays disabled until the next successful load.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommunicationsCommand))]
    private bool _communicationsLoaded;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommunicationsCommand))]
    private bool _isCommunicationsBusy;
    /// <summary>
    /// Preference version returned by the last load or save. It is sent back with the next save so
    /// the server can answer VERSION_CONFLICT when its copy has moved on.
    /// </summary>
    private long _communicationsVersion;
    /// <summary>
    /// Last server value of the challenge-information flag. It is sent instead of the UI toggle
    /// when the time-attack feature is off.
    /// </summary>
    private bool _storedChallengeInformationEnabled;
    [ObservableProperty] private string _communicationsStatus = string.Empty;
    [ObservableProperty] private bool _isTestingConnection;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckUpdatesNowCommand))]
    private bool _isCheckingUpdates;
    public ObservableCollection<SetupSummaryDto> TrashItems { get; } = new();
    [ObservableProperty] private bool _agentPortIsCustom;
    [ObservableProperty] private string _agentCustomPortText = string.Empty;
    /// <summary>
    /// True for the whole apply sequence. It disables all three port commands and stops
    /// ApplyAgentPortSnapshot from overwriting the "applying" message.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyAgentPortCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryAgentPortCommand))]
    [NotifyCanExecuteChangedFor(nameof(UseAutomaticAgentPortCommand))]
    private bool _isApplyingAgentPort;
    [ObservableProperty] private string _agentPortPreferenceText = string.Empty;
    [ObservableProperty] private string _agentPortActiveText = string.Empty;
    [ObservableProperty] private string _agentPortMessage = string.Empty;
    [ObservableProperty] private bool _agentPortMessageIsError;
    [ObservableProperty] private string _agentPortWarningText = string.Empty;
    [ObservableProperty] private bool _agentPortShowRecovery;
    [ObservableProperty] private string _agentPortDraftError = string.Empty;
    /// <summary>
    /// Ticket gate for RefreshAgentPortStatusAsync. Only a refresh whose ticket is still the latest
    /// publishes its snapshot, so overlapping refreshes cannot show older data last.
    /// </summary>
    private readonly LatestWinsGate _agentPortRefreshGate = new();
    /// <summary>
    /// Reason code from the last failed port parse. It is kept separately from the displayed text
    /// so OnLanguageChanged can rebuild the message under the new language.
    /// </summary>
    private string? _agentPortDraftReason;
    /// <summary>
    /// Last published snapshot. A non-null value tells OnLanguageChanged that port texts exist and
    /// need rebuilding.
    /// </summary>
    private LocalAgentLinkSnapshot? _agentPortSnapshot;
    /// <summary>
    /// Outcome of the most recent apply, shown by ApplyAgentPortSnapshot when the snapshot reports
    /// no failure. It is cleared by a new draft, by a new apply, or when the snapshot contradicts
    /// it.
    /// </summary>
    private AgentPortAck? _agentPortAck;
    private enum AgentPortAckKind { Applied, NoResponse, Error }
    /// <summary>
    /// Port is set only for Applied and Text only for Error; NoResponse carries neither.
    /// </summary>
    private sealed record AgentPortAck(AgentPortAckKind Kind, int? Port, string? Text);
    /// <summary>
    /// Only the two header fields of the capture-profile JSON that HasQualifiedAcCaptureProfile
    /// checks; other properties in the file are ignored by deserialization.
    /// </summary>
    private sealed record AcCaptureProfileHeader(string? Status, string? CspVersion);
    /// <summary>
    /// Replaced with a freshly created list on every language change, which is why it has a private
    /// setter and an explicit change notification.
    /// </summary>
    public IReadOnlyList<UnitSystemOption> UnitSystemOptions { get; private set; } = UnitPreference.CreateOptions();

    public string VersionShortDisplay { get; } = ClientVersionStatus.Current.ShortDisplay;
    public string VersionFullDisplay { get; } = ClientVersionStatus.Current.FullDisplay;
    public bool SocialFeaturesEnabled => ReleaseFeatures.SocialPlatform;
    public bool TimeAttackEnabled => ReleaseFeatures.TimeAttack;
    /// <summary>
    /// Forgets the stored reason too, so a later language change does not bring back an error the
    /// user has already edited away. The text is written only when non-empty, which avoids a
    /// needless change notification.
    /// </summary>
    private void ClearAgentPortDraftError()
    {
        _agentPortDraftReason = null;
        if (AgentPortDraftError.Length > 0)
            AgentPortDraftError = string.Empty;
    }

    /// <summary>
    /// AgentPortIsAutomatic is computed from this flag, so it needs its own notification. Switching
    /// mode also drops any draft error that belonged to the other mode.
    /// </summary>
    partial void OnAgentPortIsCustomChanged(bool value)
    {
        OnPropertyChanged(nameof(AgentPortIsAutomatic));
        ClearAgentPortDraftError();
    }

    partial void OnAgentCustomPortTextChanged(string value)
    {
        ClearAgentPortDraftError();
        // A typed draft invalidates any force-refresh confirmation from a previous Apply.
        _agentPortAck = null;
    }

    /// <summary>
    /// Mirrors the UseReducedAcTelemetry pattern: true forces custom off, while false only
    /// re-raises the notification and leaves the custom radio button to set the mode.
    /// </summary>
    public bool AgentPortIsAutomatic
    {
        get => !AgentPortIsCustom;
        set
        {
            if (value) AgentPortIsCustom = false;
            OnPropertyChanged(nameof(AgentPortIsAutomatic));
        }
    }

    /// <summary>
    /// Custom mode with no port still renders, with "?" as the port argument.
    /// </summary>
    private static string DescribePreference(AgentPortPreference pref) =>
        pref.Mode == AgentPortMode.Custom
            ? Loc.T("settings.agentPort.custom", pref.CustomPort?.ToString() ?? "?")
            : Loc.T("settings.agentPort.auto");

    /// <summary>
    /// Prefers the port from the change record and falls back to the state file. For example, a
    /// null change port with state port 7000 gives "7000", and both null gives "?".
    /// </summary>
    private static string PortLabelOf(AgentEndpointChange change, AgentEndpointState? state) =>
        (change.RequestedPort ?? state?.RequestedPort)?.ToString() ?? "?";

    /// <summary>
    /// Takes a ticket before the off-thread reads so a refresh started later wins even if this one
    /// finishes last.
    /// </summary>
    public async Task RefreshAgentPortStatusAsync()
    {
        int ticket = _agentPortRefreshGate.Begin();
        TimeSpan? age = default;
        AgentEndpointInspection inspection =
            new(AgentEndpointInspectionResult.Missing, null);
        // RunningAge and the state-file inspection run on the thread pool. The captured locals are
        // read only after the await, and they keep their Missing/null defaults if the lambda
        // assigns nothing.
        await Task.Run(() =>
        {
            age = AgentManager.RunningAge;
            inspection = AgentEndpointStateFile.Inspect(
                LocalAppSettings.DirectoryPath);
        });
        // Runs on the awaiting context after Task.Run. A false result means a later Begin call has
        // taken over.
        if (!_agentPortRefreshGate.IsLatest(ticket))
        {
            // A newer refresh already published; this one is stale.
            return;
        }
        // A non-null running age is what counts as "agent running" here, and the same age is
        // passed as the age argument.
        LocalAgentLinkSnapshot snap = LocalAgentLink.Evaluate(
            inspection,
            age.HasValue,
            ClientVersionStatus.Current.AgentMismatch,
            age,
            ClientVersionStatus.Current.Version.ToString());
        // Kept so OnLanguageChanged knows a refresh is worth repeating.
        _agentPortSnapshot = snap;
        ApplyAgentPortSnapshot(snap, inspection.State);
    }

    /// <summary>
    /// Rebuilds every port text from the stored preference and the snapshot. The status message is
    /// only replaced when no apply is in progress, with the priority snapshot failure, then the
    /// last acknowledgement, then the waiting hint.
    /// </summary>
    private void ApplyAgentPortSnapshot(
        LocalAgentLinkSnapshot snapshot,
        AgentEndpointState? state)
    {
        // Reads the stored preference, not the draft typed in the UI. A preference that fails its
        // own validity check gets a dedicated text instead of a description.
        AgentPortPreference pref = _settingsStore.CurrentAgentPort;
        AgentPortPreferenceText = pref.IsValid
            ? DescribePreference(pref)
            : Loc.T("settings.agentPort.invalidStored");
        // Kinds not listed here fall back to the generic unavailable text.
        AgentPortActiveText = snapshot.Kind switch
        {
            LocalAgentLinkKind.Active =>
                Loc.T("settings.agentPort.inUse",
                    snapshot.ActivePort?.ToString() ?? "?"),
            LocalAgentLinkKind.AgentOff =>
                Loc.T("settings.agentPort.agentOff"),
            LocalAgentLinkKind.Waiting =>
                Loc.T("settings.agentPort.waiting"),
            LocalAgentLinkKind.MixedVersions =>
                Loc.T("settings.agentPort.mixed"),
            _ => Loc.T("settings.agentPort.unavailable"),
        };
        // Redundant mismatch text hides under MIXED_VERSIONS, whose own status
        // already carries the mismatch warning.
        AgentPortWarningText = snapshot.VersionMismatch &&
                               snapshot.Kind != LocalAgentLinkKind.MixedVersions
            ? Loc.T("settings.agentPort.versionWarning")
            : string.Empty;
        // During an apply the message shows the "applying" text set by ApplyAgentPortCoreAsync;
        // its finally block clears the flag before refreshing so the final message is written.
        if (!IsApplyingAgentPort)
        {
            // A committed confirmation that no longer matches the snapshot (the listed change
            // was superseded, or the bound port drifted) must not keep claiming success.
            AgentPortAck? ack = _agentPortAck;
            // Example: an Applied ack for port 9000 against an Active snapshot on 9001, or a
            // snapshot that is not Active, clears the ack and the success text disappears.
            if (ack?.Kind == AgentPortAckKind.Applied &&
                (snapshot.Kind != LocalAgentLinkKind.Active ||
                 snapshot.ActivePort != ack.Port))
            {
                ack = _agentPortAck = null;
            }
            // A no-response confirmation ("restart the listener") is stale once the
            // snapshot shows the agent reachable again.
            if (ack?.Kind == AgentPortAckKind.NoResponse &&
                snapshot.Kind == LocalAgentLinkKind.Active)
            {
                ack = _agentPortAck = null;
            }
            // A failure in the snapshot outranks any acknowledgement, so a successful-looking ack
            // never hides a failure the agent reports.
            if (snapshot.Failure is { } f)
            {
                AgentPortMessage = DescribeFailure(
                    f, state, snapshot.ActivePort);
                AgentPortMessageIsError = true;
            }
            else if (ack is not null)
            {
                // The Error arm shows the text prebuilt in the catch block of
                // ApplyAgentPortCoreAsync.
                AgentPortMessage = ack.Kind switch
                {
                    AgentPortAckKind.Applied =>
                        Loc.T("settings.agentPort.applied",
                            ack.Port?.ToString() ?? "?"),
                    AgentPortAckKind.NoResponse =>
                        Loc.T("settings.agentPort.noResponse"),
                    _ => ack.Text ?? string.Empty,
                };
                // Both NoResponse and Error are shown styled as errors.
                AgentPortMessageIsError = ack.Kind != AgentPortAckKind.Applied;
            }
            else
            {
                // With nothing to report, only the Waiting state shows a hint; every other kind
                // clears the message.
                AgentPortMessage = snapshot.Kind == LocalAgentLinkKind.Waiting
                    ? Loc.T("settings.agentPort.pendingStart")
                    : string.Empty;
                AgentPortMessageIsError = false;
            }
        }
        // Evaluated even during an apply. The recovery controls appear only for these four failure
        // outcomes and hide for any other outcome or when there is no failure.
        AgentPortShowRecovery = snapshot.Failure is { Outcome: "conflict" or
            "permission" or "invalid" or "failed" };
    }

    /// <summary>
    /// Builds one sentence: the outcome-specific core plus a suffix about the port still in use.
    /// Unrecognized outcomes use the generic failed text with the agent's detail, or an empty
    /// detail.
    /// </summary>
    private static string DescribeFailure(
        AgentEndpointChange failure,
        AgentEndpointState? state,
        int? activePort)
    {
        string label = PortLabelOf(failure, state);
        string core = failure.Outcome switch
        {
            "conflict" =>
                Loc.T("settings.agentPort.conflict", label),
            "permission" =>
                Loc.T("settings.agentPort.permission", label),
            "invalid" =>
                Loc.T("settings.agentPort.invalidAgent"),
            _ =>
                Loc.T("settings.agentPort.failed", label,
                    failure.Detail ?? ""),
        };
        // Example: a conflict on 7000 while the agent still listens on 5000 gives the conflict
        // text plus "kept 5000"; with no active port the suffix is the unavailable text.
        return activePort is int keep
            ? core + " "
                + Loc.T("settings.agentPort.keptPrevious", keep.ToString())
            : core
                + " "
                + Loc.T("settings.agentPort.unavailable");
    }

    /// <summary>
    /// Shared CanExecute for apply, retry and automatic. The attributes on IsApplyingAgentPort
    /// re-query it whenever the flag flips.
    /// </summary>
    private bool CanChangeAgentPort() => !IsApplyingAgentPort;

    [RelayCommand(CanExecute = nameof(CanChangeAgentPort))]
    private async Task ApplyAgentPortAsync()
    {
        // Only custom mode needs a parseable port; automatic mode skips validation and passes the
        // typed text through unchanged.
        if (AgentPortIsCustom &&
            !AgentPortPreference.TryParsePort(
                AgentCustomPortText, out int _, out string? reason))
        {
            // The reason code selects the localized message key, for example a reason "range"
            // would read key settings.agentPort.invalid.range. It is stored so a language change
            // can rebuild the same message.
            AgentPortDraftError = Loc.T("settings.agentPort.invalid." + reason);
            _agentPortDraftReason = reason;
            return;
        }
        // The parsed port is discarded; the raw text goes to the store, which does its own
        // parsing.
        await ApplyAgentPortCoreAsync(
            AgentPortIsCustom ? AgentPortMode.Custom : AgentPortMode.Auto,
            AgentCustomPortText);
    }

    /// <summary>
    /// Re-applies what is already stored rather than the current draft, so a retry after a conflict
    /// or permission failure repeats the last saved request.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeAgentPort))]
    private async Task RetryAgentPortAsync()
    {
        AgentPortPreference pref = _settingsStore.CurrentAgentPort;
        await ApplyAgentPortCoreAsync(pref.Mode, _settingsStore.Current.AgentCustomPortText);
    }

    /// <summary>
    /// Clearing the custom flag first also runs OnAgentPortIsCustomChanged, which removes any draft
    /// error before the apply.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeAgentPort))]
    private async Task UseAutomaticAgentPortAsync()
    {
        AgentPortIsCustom = false;
        await ApplyAgentPortCoreAsync(AgentPortMode.Auto, null);
    }

    /// <summary>
    /// Returns without work if an apply is already running, as a second guard besides the commands'
    /// CanExecute. Every exit path goes through the finally block, which clears the flag and
    /// refreshes the status.
    /// </summary>
    private async Task ApplyAgentPortCoreAsync(
        AgentPortMode mode, string? customText)
    {
        if (IsApplyingAgentPort) return;
        IsApplyingAgentPort = true;
        AgentPortDraftError = string.Empty;
        _agentPortDraftReason = null;
        // A previous acknowledgement must not survive into this attempt, or a stale success could
        // be shown for the new request.
        _agentPortAck = null;
        AgentPortMessage = Loc.T("settings.agentPort.applying");
        AgentPortMessageIsError = false;
        try
        {
            // The store returns the revision number for this change, and only an agent report
            // carrying exactly that revision counts as confirmation.
            long revision = _settingsStore.SetAgentPort(mode, customText);
            // Queried on the thread pool, like the refresh's reads, to keep the UI thread free.
            bool running =
                await Task.Run(() => AgentManager.IsRunning);
            if (!running)
            {
                // No live agent to consume the change: "saved, starts next
                // launch" is the confirmation in this state.
                return;
            }
            // Waits up to 8 seconds for a snapshot that reflects the revision. A null result or an
            // older last change both count as no response.
            LocalAgentLinkSnapshot? after = await
                LocalAgentLink.WaitForRevisionAsync(
                    revision, TimeSpan.FromSeconds(8), default);
            AgentEndpointChange? handled = after?.LastChange;
            // A mismatched revision means the agent has not handled this request yet, or a newer
            // one has replaced it.
            if (handled is null || handled.Revision != revision)
            {
                _agentPortAck = new AgentPortAck(
                    AgentPortAckKind.NoResponse, null, null);
                return;
            }
            // A non-success outcome sets no acknowledgement; the failure is then shown through
            // snapshot.Failure when the finally block refreshes.
            if (AgentChangeOutcome.IsSuccess(handled.Outcome))
            {
                _agentPortAck = new AgentPortAck(
                    AgentPortAckKind.Applied,
                    handled.ActivePort ?? after!.ActivePort,
                    null);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the store, the running check or the wait becomes an Error
            // acknowledgement whose text names the requested custom port, or "auto".
            _agentPortAck = new AgentPortAck(AgentPortAckKind.Error, null,
                Loc.T("settings.agentPort.failed",
                    mode == AgentPortMode.Custom ? (customText ?? "?") : "auto",
                    ex.Message));
        }
        finally
        {
            // Must be cleared before the refresh, because ApplyAgentPortSnapshot leaves the
            // message alone while the flag is set.
            IsApplyingAgentPort = false;
            await RefreshAgentPortStatusAsync();
        }
    }
    public IReadOnlyList<LanguageOption> LanguageOptions => LanguagePreference.Options;
    /// <summary>
    /// The getter reads the localizer directly, so this view model holds no copy of the language. A
    /// rejected code raises no notification and leaves the binding showing the current language.
    /// </summary>
    public string SelectedLanguageCode
    {
        get => Loc.Instance.CurrentLanguage;
        set
        {
            if (Loc.Instance.SetLanguage(value))
            {
                OnPropertyChanged(nameof(SelectedLanguageCode));
            }
        }
    }

    /// <summary>
    /// Null or blank values are ignored and leave the current system in place. Notification is
    /// raised only when SetSystem reports a change; OnUnitsChanged also re-raises it for changes
    /// made elsewhere.
    /// </summary>
    public string SelectedUnitSystem
    {
        get => UnitDisplay.Instance.CurrentSystem;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (UnitDisplay.Instance.SetSystem(value))
            {
                OnPropertyChanged(nameof(SelectedUnitSystem));
            }
        }
    }

    /// <summary>
    /// Read live from the connection service on every access. OnConnectionChanged, RestartListener
    /// and the General/System tab switch raise its notification.
    /// </summary>
    public bool ListenerProcessRunning => _connection.ListenerProcessRunning;

    /// <summary>
    /// Recomputed with the listener flag and re-raised on language change, since it is localized
    /// text.
    /// </summary>
    public string ListenerStatusText =>
        ListenerProcessRunning ? Loc.T("status.listenerActive")
                               : Loc.T("status.listenerInactive");

    /// <summary>
    /// Both password labels depend on HasPassword, whose attributes raise their notifications.
    /// </summary>
    public string PasswordActionLabel => HasPassword
        ? Loc.T("settings.changePassword") : Loc.T("settings.setPassword");

    public string PasswordButtonText => HasPassword
        ? Loc.T("settings.changePasswordBtn") : Loc.T("settings.setPasswordBtn");

    public string BackendUrlHint => Loc.T("settings.backendUrlHint", Loc.T("brand.name"));

    /// <summary>
    /// No update service means the idle text. Missing version or failure strings are passed as
    /// empty arguments rather than null.
    /// </summary>
    public string UpdateStatusText
    {
        get
        {
            var svc = UpdateService.Current;
            if (svc is null) return Loc.T("updates.stateIdle");
            return svc.State switch
            {
                UpdatePipelineState.Checking => Loc.T("updates.stateChecking"),
                UpdatePipelineState.UpToDate => Loc.T("updates.stateUpToDate"),
                UpdatePipelineState.Available => Loc.T("updates.stateAvailable", svc.AvailableVersion ?? ""),
                UpdatePipelineState.Downloading => Loc.T("updates.stateDownloading", svc.AvailableVersion ?? ""),
                UpdatePipelineState.Pending => Loc.T("updates.statePending", svc.AvailableVersion ?? ""),
                UpdatePipelineState.Failed => Loc.T("updates.stateFailed", svc.FailureReason ?? ""),
                UpdatePipelineState.Switching => Loc.T("updates.stateSwitching"),
                _ => Loc.T("updates.stateIdle"),
            };
        }
    }

    /// <summary>
    /// Prefers the live updater's check time and falls back to the stored one, formatted in local
    /// time with the current culture's short "g" pattern.
    /// </summary>
    public string LastCheckDisplay
    {
        get
        {
            var last = UpdateService.Current?.LastCheckUtc ?? _settingsStore.Current.LastCheckUtc;
            if (last is null) return Loc.T("settings.lastCheckNever");
            return Loc.T("settings.lastCheckAt", last.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));
        }
    }

    public string LastAttemptDisplay
    {
        get
        {
            // Prefer the live updater's memory; fall back to the disk-persisted last attempt.
            var raw = UpdateService.Current?.LastAttemptSummary ?? _settingsStore.Current.LastAttempt;
            // Null, empty or whitespace input shows the "none" text without attempting to parse.
            if (string.IsNullOrWhiteSpace(raw)) return Loc.T("settings.lastAttemptNone");
            // Example: {"version":"1.2","outcome":"ok"} without reason or timestamp gives the OK
            // text with an empty time. Any parse or type error falls into the bare catch below,
            // which shows the raw stored string.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                var r = doc.RootElement;
                var version = r.TryGetProperty("version", out var v) ? v.GetString() ?? "?" : "?";
                var outcome = r.TryGetProperty("outcome", out var o) ? o.GetString() ?? "?" : "?";
                var reason = r.TryGetProperty("reason", out var rs) ? rs.GetString() : null;
                // The timestamp is shown only when the property exists and parses as a
                // DateTimeOffset; otherwise the time argument is empty.
                var ts = r.TryGetProperty("timestampUtc", out var t) && t.TryGetDateTimeOffset(out var dto)
                    ? dto.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                    : "";
                if (string.IsNullOrWhiteSpace(reason)) return Loc.T("settings.lastAttemptOk", version, outcome, ts);
                return Loc.T("settings.lastAttemptDetail", version, outcome, ts, reason);
            }
            catch { return raw; }
        }
    }

    /// <summary>
    /// Visible only while an update is Pending, the state ApplyUpdateNowAsync acts on.
    /// </summary>
    public bool ShowApplyUpdateButton => UpdateService.Current?.State == UpdatePipelineState.Pending;

    /// <summary>
    /// Re-raised by OnTrashItemsChanged whenever the collection changes.
    /// </summary>
    public bool HasTrashItems => TrashItems.Count > 0;

    /// <summary>
    /// Copies the stored settings into the bound properties. The loading flag keeps the AC-mode and
    /// channel change handlers quiet, and the finally block resets both flags even if a read
    /// throws.
    /// </summary>
    public void LoadAppSettings()
    {
        _loadingSettings = true;
        try
        {
            var s = _settingsStore.Current;
            // The stored URL goes through ResolveBackendUrl before display, so what appears may
            // differ from the raw stored value.
            BackendUrl = LocalAppSettings.ResolveBackendUrl(s.BackendUrl);
            MinimizeToTray = s.MinimizeToTray;
            LaunchOnStartup = s.LaunchOnStartup;
            ShowConnectionBadge = s.ShowConnectionBadge;
            AutoUpdateEnabled = s.AutoUpdateEnabled;
            // Only "extended" (any case) turns extended on; any other stored value reads as
            // reduced.
            UseExtendedAcTelemetry = string.Equals(s.AcCaptureMode, "extended", StringComparison.OrdinalIgnoreCase);
            AgentPortIsCustom = string.Equals(
                s.AgentPortModeSetting, "custom", StringComparison.OrdinalIgnoreCase);
            AgentCustomPortText = s.AgentCustomPortText ?? string.Empty;
            // Redundant with _loadingSettings for this write, but it keeps the channel assignment
            // quiet in the same way RevertChannel does.
            _suppressChannelChange = true;
            SelectedUpdateChannel = string.Equals(s.UpdateChannel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "beta";
        }
        finally
        {
            _suppressChannelChange = false;
            _loadingSettings = false;
        }
    }

    /// <summary>
    /// Runs after every change to the extended flag. The reduced-mode notification is raised first,
    /// before any early return, so both radio buttons stay in sync.
    /// </summary>
    partial void OnUseExtendedAcTelemetryChanged(bool value)
    {
        OnPropertyChanged(nameof(UseReducedAcTelemetry));
        if (_suppressAcModeChange || _loadingSettings) return;
        // Example: the user picks extended while the capability check failed. The flag is set back
        // to false and the CSP status text explains why.
        if (value && !IsExtendedAcTelemetryAvailable)
        {
            // The nested write re-enters this handler; the flag makes that inner call return right
            // after its notification.
            _suppressAcModeChange = true;
            try { UseExtendedAcTelemetry = false; }
            finally { _suppressAcModeChange = false; }
            ConfirmDialog.Info(CspStatusText);
        }
    }

    /// <summary>
    /// Skips writes made while loading or reverting, and a value equal to the persisted channel, so
    /// only a real user choice starts a switch.
    /// </summary>
    partial void OnSelectedUpdateChannelChanged(string value)
    {
        if (_loadingSettings || _suppressChannelChange) return;
        // The persisted channel goes through the same stable-or-beta mapping used by
        // LoadAppSettings.
        var prev = string.Equals(_settingsStore.Current.UpdateChannel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "beta";
        if (string.Equals(value, prev, StringComparison.OrdinalIgnoreCase)) return;
        // Started without awaiting because property-change handlers are synchronous. The task
        // continues on the UI context and syncs the selection afterward.
        _ = ChangeUpdateChannelAsync(value, prev);
    }

    /// <summary>
    /// Example: persisted "stable", target "beta". The warning dialog appears, and declining puts
    /// the combo box back to "stable" without persisting anything.
    /// </summary>
    private async Task ChangeUpdateChannelAsync(string target, string previous)
    {
        // Moving from stable to beta: warn first.
        if (string.Equals(target, "beta", StringComparison.OrdinalIgnoreCase)
            && string.Equals(previous, "stable", StringComparison.OrdinalIgnoreCase)
            && !ConfirmDialog.Confirm(Loc.T("settings.channelBetaWarning"), Loc.T("updates.applyTitle"), ConfirmDialogKind.Warning))
        { RevertChannel(previous); return; }

        var svc = UpdateService.Current;
        // Without a live updater only the setting is stored, and the switch takes effect through
        // whatever reads the store later.
        if (svc is null) { PersistChannelOnly(target); return; }

        // The service both switches and applies; its result is not inspected here. The persisted
        // setting read afterward is taken as the outcome.
        await svc.SwitchChannelAsync(target, apply: true).ConfigureAwait(true);
        _settingsStore.Load();                                // synced from the effective persisted channel
        var now = string.Equals(_settingsStore.Current.UpdateChannel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "beta";
        // If the service kept a different channel, for example after a failed switch, the
        // selection snaps back to what is actually persisted.
        if (!string.Equals(SelectedUpdateChannel, now, StringComparison.OrdinalIgnoreCase)) RevertChannel(now);
        RefreshUpdateDisplay();
    }

    /// <summary>
    /// Writes the selection under suppression so the change handler does not treat the revert as a
    /// new user choice.
    /// </summary>
    private void RevertChannel(string channel)
    {
        _suppressChannelChange = true;
        try { SelectedUpdateChannel = channel; } finally { _suppressChannelChange = false; }
    }

    private void PersistChannelOnly(string channel)
        => _settingsStore.Update(s => s.UpdateChannel = channel);

    /// <summary>
    /// A null current user counts as having no password, which shows the "set password" wording.
    /// </summary>
    public void RefreshAccountState() => HasPassword = _apiClient.CurrentUser?.HasPassword ?? false;

    [RelayCommand]
    private void SwitchTab(string tab)
    {
        // Social nav hidden: the Privacy tab (which exposes `/social/me/privacy`) is
        // unreachable from the UI. Block the handler too, not just the button's Visibility
        // binding, so nothing can switch here (defense in depth).
        if (tab == "Privacy" && !SocialFeaturesEnabled)
        {
            return;
        }

        // The tab is set before the loads below, and the loads are not awaited; Privacy and
        // Account start their network reads in the background.
        ActiveTab = tab;
        if (tab == "Privacy") PrivacyVM.LoadAsync();
        // The trash refresh also purges expired items, so opening the tab can remove entries.
        if (tab == "Trash") RefreshTrash();
        // Account state comes from the cached current user; the communication preferences are
        // fetched from the server on each visit.
        if (tab == "Account")
        {
            RefreshAccountState();
            _ = LoadCommunicationsAsync();
        }
        // Both tabs show listener and agent-port status, so either one refreshes them.
        if (tab is "General" or "System")
        {
            OnPropertyChanged(nameof(ListenerProcessRunning));
            OnPropertyChanged(nameof(ListenerStatusText));
            RefreshUpdateDisplay();
            _ = RefreshAgentPortStatusAsync();
        }
        // Entering the tab may show the compatibility prompt, but only for a CSP fingerprint not
        // prompted before.
        if (tab == "AssettoCorsa")
        {
            RefreshCspCapability(showNewCompatibilityPrompt: true);
        }
    }

    /// <summary>
    /// Same detection as the tab switch, including the one-time prompt for a new fingerprint.
    /// </summary>
    [RelayCommand]
    private void RecheckCsp() => RefreshCspCapability(showNewCompatibilityPrompt: true);

    /// <summary>
    /// Opens the fixed external page through the shell. Any failure is shown as an error dialog
    /// instead of propagating.
    /// </summary>
    [RelayCommand]
    private void OpenOfficialCspSource()
    {
        try
        {
            // Third-party CSP patch host, not the app API.
            Process.Start(new ProcessStartInfo(
                "https://acstuff.club/patch/")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ConfirmDialog.Error(Loc.T("settings.acOfficialSourceFailed"), ex);
        }
    }

    /// <summary>
    /// Re-detects CSP from the install path and recomputes availability. If unavailable, extended
    /// is forced off. If available and prompting is allowed, the user is asked once per new
    /// fingerprint and the answer plus fingerprint are persisted together.
    /// </summary>
    private void RefreshCspCapability(bool showNewCompatibilityPrompt)
    {
        _cspCapability = _cspDetector.Detect(
            SeldeVel.Client.Services.TrackImageService.GetAssettoCorsaInstallPath());
        // Compatibility alone is not enough; a qualified capture profile on disk must also pass.
        IsExtendedAcTelemetryAvailable =
            _cspCapability.IsCompatible && HasQualifiedAcCaptureProfile();
        RefreshCspStatusText();
        // Forcing the flag off under suppression avoids the info dialog that a user-made change
        // would show.
        if (!IsExtendedAcTelemetryAvailable)
        {
            _suppressAcModeChange = true;
            try { UseExtendedAcTelemetry = false; }
            finally { _suppressAcModeChange = false; }
            return;
        }

        var settings = _settingsStore.Current;
        // An identical stored fingerprint means this installation was already answered, so the
        // current choice is left as it is.
        if (!showNewCompatibilityPrompt ||
            string.Equals(
                settings.AcCspPromptedFingerprint,
                _cspCapability.Fingerprint,
                StringComparison.Ordinal))
        {
            return;
        }

        // Extended is switched on before the dialog so the screen behind it shows the proposed
        // choice, then set to the answer.
        _suppressAcModeChange = true;
        try { UseExtendedAcTelemetry = true; }
        finally { _suppressAcModeChange = false; }
        bool keepExtended = ConfirmDialog.Confirm(
            Loc.T("settings.acCompatiblePrompt",
                _cspCapability.ProductVersion ?? ""),
            Loc.T("settings.acCompatibleTitle"),
            ConfirmDialogKind.Warning);
        _suppressAcModeChange = true;
        try { UseExtendedAcTelemetry = keepExtended; }
        finally { _suppressAcModeChange = false; }
        // Copied into a local so the update lambda does not read the field later.
        var fingerprint = _cspCapability.Fingerprint;
        try
        {
            // Mode and fingerprint are written in one update. An IOException is swallowed, leaving
            // the choice applied in memory only, so the prompt can return next time.
            _settingsStore.Update(s =>
            {
                s.AcCaptureMode = keepExtended ? "extended" : "reduced";
                s.AcCspPromptedFingerprint = fingerprint;
            });
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Reads only the profile header from the local data folder. A missing file, an unreadable file
    /// or malformed JSON all give false.
    /// </summary>
    private static bool HasQualifiedAcCaptureProfile()
    {
        try
        {
            var path = Path.Combine(
                LocalAppSettings.DirectoryPath,
                "ac-personal-capture-profile.json");
            var header = System.Text.Json.JsonSerializer.Deserialize
                <AcCaptureProfileHeader>(File.ReadAllBytes(path),
                    new System.Text.Json.JsonSerializerOptions
                        { PropertyNameCaseInsensitive = true });
            // The status must equal "QUALIFIED" exactly, since == is case-sensitive. A JSON null
            // document gives a null header and false, and a missing version is checked as an empty
            // string.
            return header?.Status == "QUALIFIED" &&
                   CspVersionPolicy.MeetsMinimum(header.CspVersion ?? string.Empty);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or InvalidOperationException)
        {
            // No or invalid capture profile means "not proven".
            return false;
        }
    }

    /// <summary>
    /// Maps the last detection result to text. Compatible shows a separate message when the capture
    /// profile is not qualified, which is why this runs after availability is computed.
    /// </summary>
    private void RefreshCspStatusText()
    {
        CspStatusText = _cspCapability.Status switch
        {
            CspCapabilityStatus.Compatible =>
                IsExtendedAcTelemetryAvailable
                    ? Loc.T("settings.acCspCompatible",
                        _cspCapability.ProductVersion ?? "")
                    : Loc.T("settings.acCaptureProfileUnavailable"),
            CspCapabilityStatus.VersionNotAccepted =>
                Loc.T("settings.acCspIncompatible",
                    _cspCapability.ProductVersion ?? "",
                    "0.2.11"),
            CspCapabilityStatus.VersionUnknown =>
                Loc.T("settings.acCspUnknown",
                    "0.2.11"),
            CspCapabilityStatus.RequiredApisMissing =>
                Loc.T("settings.acCspApisMissing",
                    "0.2.11"),
            CspCapabilityStatus.CspMissing =>
                Loc.T("settings.acCspMissing",
                    "0.2.11"),
            _ => Loc.T("settings.acMissing")
        };
    }

    /// <summary>
    /// Returns at once if a load or save is in flight. Any failure or missing data marks
    /// preferences as not loaded, which disables saving until a later load succeeds.
    /// </summary>
    private async Task LoadCommunicationsAsync()
    {
        if (IsCommunicationsBusy) return;
        IsCommunicationsBusy = true;
        CommunicationsStatus = string.Empty;
        try
        {
            var result = await _apiClient.CommunicationsAsync();
            if (!result.Success || result.Data is null)
            {
                CommunicationsLoaded = false;
                CommunicationsStatus = Loc.T("communications.loadFailed");
                return;
            }
            NewsletterEnabled = result.Data.NewsletterEnabled;
            // The stored copy is set alongside the toggle so saves with the time-attack feature
            // off send back the server's own value.
            _storedChallengeInformationEnabled = result.Data.ChallengeInformationEnabled;
            ChallengeInformationEnabled = result.Data.ChallengeInformationEnabled;
            _communicationsVersion = result.Data.PreferenceVersion;
            CommunicationsLoaded = true;
        }
        finally { IsCommunicationsBusy = false; }
    }

    /// <summary>
    /// Both properties carry NotifyCanExecuteChangedFor, so the save button re-evaluates whenever
    /// either changes.
    /// </summary>
    private bool CanSaveCommunications() => CommunicationsLoaded && !IsCommunicationsBusy;

    /// <summary>
    /// Sends the toggles with the loaded version. On success the toggles and version are replaced
    /// by what the server returns.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveCommunications))]
    private async Task SaveCommunicationsAsync()
    {
        IsCommunicationsBusy = true;
        CommunicationsStatus = string.Empty;
        try
        {
            // With time attack disabled the hidden toggle is ignored and the last server value is
            // sent, so this save cannot change that preference.
            var result = await _apiClient.SaveCommunicationsAsync(
                NewsletterEnabled,
                TimeAttackEnabled
                    ? ChallengeInformationEnabled
                    : _storedChallengeInformationEnabled,
                _communicationsVersion);
            if (!result.Success || result.Data is null)
            {
                // A conflict clears CommunicationsLoaded, disabling save until the Account tab
                // reloads fresh values and version. Other failures leave saving enabled for a
                // retry.
                CommunicationsStatus = result.Code == "VERSION_CONFLICT"
                    ? Loc.T("communications.conflict")
                    : Loc.T("communications.saveFailed");
                if (result.Code == "VERSION_CONFLICT") CommunicationsLoaded = false;
                return;
            }
            NewsletterEnabled = result.Data.NewsletterEnabled;
            _storedChallengeInformationEnabled = result.Data.ChallengeInformationEnabled;
            ChallengeInformationEnabled = result.Data.ChallengeInformationEnabled;
            _communicationsVersion = result.Data.PreferenceVersion;
            CommunicationsStatus = Loc.T("communications.saved");
        }
        finally { IsCommunicationsBusy = false; }
    }

    /// <summary>
    /// Purges expired entries before listing, so the collection never shows items that have already
    /// expired.
    /// </summary>
    [RelayCommand] private void RefreshTrash() { _setupLib.PurgeExpiredTrash(); TrashItems.Clear(); foreach (var s in _setupLib.ListTrash()) TrashItems.Add(s); }
    /// <summary>
    /// Restores by id. On a name conflict the user may accept a suggested name and the restore is
    /// retried under it; declining leaves the item in the trash. The list is refreshed after every
    /// attempt that reaches the library, successful or not.
    /// </summary>
    [RelayCommand] private void RestoreTrashItem(SetupSummaryDto item) { if (item is null) return; var r = _setupLib.RestoreFromTrash(item.Id); if (r.Ok) { RefreshTrash(); ConfirmDialog.Success(Loc.T("settings.restoredOk"), Loc.T("settings.restoredTitle")); } else if (r.Error == SetupLibraryError.NameConflict) { var suggested = _setupLib.SuggestRestoreName(item); if (!ConfirmDialog.Confirm(Loc.T("settings.restoreConflict", item.Name, suggested), Loc.T("settings.nameInUse"), ConfirmDialogKind.Warning)) { ConfirmDialog.Info(Loc.T("settings.notRestoredName")); return; } r = _setupLib.RestoreFromTrash(item.Id, suggested); RefreshTrash(); if (r.Ok) ConfirmDialog.Success(Loc.T("settings.restoredAs", suggested), Loc.T("settings.restoredTitle")); else ConfirmDialog.Error(r.Message, Loc.T("settings.restoreFailed")); } else { RefreshTrash(); ConfirmDialog.Error(r.Message, Loc.T("settings.restoreFailed")); } }
    /// <summary>
    /// Asks before deleting and refreshes the list afterward. The deletion's own result is not
    /// checked before the success dialog.
    /// </summary>
    [RelayCommand] private void DeleteTrashItem(SetupSummaryDto item) { if (item is null) return; if (!ConfirmDialog.Confirm(Loc.T("settings.deletePermanentConfirm", item.Name, Loc.T("brand.name")), Loc.T("settings.deletePermanentTitle"), ConfirmDialogKind.Warning)) return; _setupLib.DeletePermanently(item.Id); RefreshTrash(); ConfirmDialog.Success(Loc.T("settings.deletedOk", Loc.T("brand.name")), Loc.T("settings.deletedTitle")); }
    /// <summary>
    /// Does nothing when the list is already empty. Partial failure is reported with the failed and
    /// attempted counts, for example 2 of 5.
    /// </summary>
    [RelayCommand] private void EmptyTrash() { if (!HasTrashItems) return; if (!ConfirmDialog.Confirm(Loc.T("settings.emptyTrashConfirm", Loc.T("brand.name")), Loc.T("settings.emptyTrashTitle"), ConfirmDialogKind.Warning)) return; var r = _setupLib.EmptyTrash(); RefreshTrash(); if (r.Failed > 0) ConfirmDialog.Error(Loc.T("settings.emptyTrashFailed", r.Failed, r.Attempted), Loc.T("settings.emptyTrashError")); else ConfirmDialog.Success(Loc.T("settings.trashEmptied"), Loc.T("settings.tabTrash")); }

    /// <summary>
    /// Tests the URL as typed without saving it. The same normalization as SaveAppSettings rejects
    /// invalid input before any request.
    /// </summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (!LocalAppSettings.TryNormalizeBackendUrl(BackendUrl, out var origin))
        {
            ConfirmDialog.Error(Loc.T("settings.invalidUrl"));
            return;
        }

        IsTestingConnection = true;
        try
        {
            // Only the normalized origin is probed, matching what a save would store.
            var ok = await _probe.IsReachableAsync(origin);
            if (ok) ConfirmDialog.Success(Loc.T("settings.connectionOk"), Loc.T("settings.connectionTitle"));
            else ConfirmDialog.Error(Loc.T("settings.connectionFail"),
                Loc.T("settings.noResponse"));
            // Runs on success and failure alike so the shared connection status reflects the
            // latest check.
            await _connection.RefreshSavedAsync();
        }
        finally { IsTestingConnection = false; }
    }

    /// <summary>
    /// Restarts only after confirmation. A false result and an exception give different error
    /// texts, and the status properties and connection check are refreshed either way.
    /// </summary>
    [RelayCommand]
    private void RestartListener()
    {
        if (!ConfirmDialog.Confirm(Loc.T("settings.restartListenerConfirm"), Loc.T("settings.restartListenerTitle"), ConfirmDialogKind.Warning)) return;
        try { if (AgentManager.Restart()) ConfirmDialog.Success(Loc.T("settings.listenerActiveOk"), Loc.T("settings.listener")); else ConfirmDialog.Error(Loc.T("settings.listenerStartFailed"), Loc.T("settings.listener")); }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("settings.listenerRestartFailed"), ex); }
        OnPropertyChanged(nameof(ListenerProcessRunning));
        OnPropertyChanged(nameof(ListenerStatusText));
        _ = _connection.RefreshSavedAsync();
    }

    [RelayCommand]
    private void OpenLocalDataFolder()
    {
        try
        {
            // Creates the folder first so the shell has something to open on first use.
            Directory.CreateDirectory(LocalAppSettings.DirectoryPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = LocalAppSettings.DirectoryPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("settings.openFolderFailed"), ex); }
    }

    /// <summary>
    /// Validates the URL, applies the normalized origin to the API client and text box, sets
    /// startup registration, persists all fields in one update, then calls the callback. An
    /// exception at any step shows an error, but steps already done stay applied.
    /// </summary>
    [RelayCommand]
    private void SaveAppSettings()
    {
        if (!LocalAppSettings.TryNormalizeBackendUrl(BackendUrl, out var origin))
        {
            ConfirmDialog.Error(Loc.T("settings.invalidUrl"));
            return;
        }

        try
        {
            _apiClient.SetBaseUrl(origin);
            // Shows the normalized form, so the text box matches what is stored.
            BackendUrl = origin;

            WindowsStartupService.SetEnabled(LaunchOnStartup);

            // Extended is stored only while it is also available; a stale true on a machine
            // without a qualified setup is saved as reduced.
            bool extended = UseExtendedAcTelemetry && IsExtendedAcTelemetryAvailable;
            _settingsStore.Update(s =>
            {
                s.BackendUrl = origin;
                s.MinimizeToTray = MinimizeToTray;
                s.LaunchOnStartup = LaunchOnStartup;
                s.ShowConnectionBadge = ShowConnectionBadge;
                // Language and units are read from their live services, which apply changes on
                // selection, not from fields of this view model.
                s.UiLanguage = Loc.Instance.CurrentLanguage;
                s.UiUnits = UnitDisplay.Instance.CurrentSystem;
                s.AutoUpdateEnabled = AutoUpdateEnabled;
                s.UpdateChannel = SelectedUpdateChannel;
                s.AcCaptureMode = extended ? "extended" : "reduced"; // local preference only
            });
            _onAppSettingsApplied();

            ConfirmDialog.Success(Loc.T("settings.savedOk"),
                Loc.T("settings.savedTitle"));
            // Fire-and-forget refresh so the connection badge picks up the new backend without
            // delaying the dialog.
            _ = _connection.RefreshSavedAsync();
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("settings.saveFailed"), ex); }
    }

    [RelayCommand(CanExecute = nameof(CanCheckUpdatesNow))]
    private async Task CheckUpdatesNowAsync()
    {
        var svc = UpdateService.Current;
        // No updater yields an info dialog and the busy flag is never set.
        if (svc is null) { ConfirmDialog.Info(Loc.T("updates.serviceUnavailable")); return; }
        IsCheckingUpdates = true;
        try { await svc.CheckForUpdatesAsync(manual: true, apply: true).ConfigureAwait(true); RefreshUpdateDisplay(); }
        finally { IsCheckingUpdates = false; }
    }

    // Re-entry guard: a second click must not start a parallel check (apply could then run while a
    // download is still unpacking). Disables while a check is in flight.
    private bool CanCheckUpdatesNow() => !IsCheckingUpdates;

    /// <summary>
    /// Does nothing when there is no updater. The display is refreshed after the apply task
    /// completes.
    /// </summary>
    [RelayCommand]
    private async Task ApplyUpdateNowAsync()
    {
        var svc = UpdateService.Current;
        if (svc is null) return;
        // Applies the pending update without the updater's own confirmation dialog.
        await svc.ApplyPendingNowAsync(confirm: false).ConfigureAwait(true);
        RefreshUpdateDisplay();
    }

    /// <summary>
    /// Checks run in order: current password (only when one exists), both new fields filled,
    /// minimum length, then match. Example: "abc12" passes the filled check but fails the length
    /// check at 5 characters.
    /// </summary>
    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // Accounts without a password may set one without giving a current one.
        if (HasPassword && string.IsNullOrWhiteSpace(CurrentPasswordInput))
        {
            ConfirmDialog.Error(Loc.T("settings.needCurrentPassword"));
            return;
        }
        if (string.IsNullOrWhiteSpace(NewPasswordInput) || string.IsNullOrWhiteSpace(ConfirmPasswordInput))
        {
            ConfirmDialog.Error(Loc.T("settings.needNewPassword"));
            return;
        }
        if (NewPasswordInput.Length < 6)
        {
            ConfirmDialog.Error(Loc.T("settings.passwordMinLength"));
            return;
        }
        if (NewPasswordInput != ConfirmPasswordInput)
        {
            ConfirmDialog.Error(Loc.T("settings.passwordMismatch"));
            return;
        }

        // IsSaving stays true across the request and is reset in finally, even when the call
        // throws.
        IsSaving = true;
        try
        {
            var result = await _apiClient.ChangePasswordAsync(CurrentPasswordInput, NewPasswordInput);
            if (result.Success)
            {
                // Inputs are cleared only on success; after a failure they stay filled for
                // correction.
                CurrentPasswordInput = string.Empty;
                NewPasswordInput = string.Empty;
                ConfirmPasswordInput = string.Empty;
                ConfirmDialog.Success(result.Message, Loc.T("settings.checkEmailTitle"));
                return;
            }
            ConfirmDialog.Error(result.Message, Loc.T("settings.passwordChangeFailed"));
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("settings.passwordChangeFailed"), ex); }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Copies the full version string. A clipboard failure is shown with the exception message
    /// appended.
    /// </summary>
    [RelayCommand]
    private void CopyVersion()
    {
        try
        {
            Clipboard.SetText(VersionFullDisplay);
            ConfirmDialog.Success(Loc.T("settings.versionCopied"));
        }
        catch (Exception ex) { ConfirmDialog.Error(Loc.T("settings.saveFailed") + " " + ex.Message); }
    }

    /// <summary>
    /// Shows the error text produced by TryOpen when the changelog cannot be opened.
    /// </summary>
    [RelayCommand]
    private void OpenChangelog()
    {
        if (!ChangelogBrowser.TryOpen(out var error))
            ConfirmDialog.Error(error, Loc.T("common.error"));
    }

    /// <summary>
    /// Raises every update-related display property together, because each of them reads the live
    /// service.
    /// </summary>
    private void RefreshUpdateDisplay()
    {
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(LastCheckDisplay));
        OnPropertyChanged(nameof(LastAttemptDisplay));
        OnPropertyChanged(nameof(ShowApplyUpdateButton));
    }

    private void OnUpdateServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        RefreshUpdateDisplay();

    /// <summary>
    /// Subscribes only if an updater exists at construction. Without one, the update properties
    /// keep their fallback values and this view model adds no subscription.
    /// </summary>
    private void AttachUpdateService()
    {
        if (UpdateService.Current is null) return;
        UpdateService.Current.PropertyChanged += OnUpdateServiceChanged;
        RefreshUpdateDisplay();
    }

    /// <summary>
    /// Rebuilds every localized text the view model produces itself. Plain property notifications
    /// handle bound getters, and the refreshes rebuild stored texts.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Re-translate the draft error under the new language (the typed text is kept).
        if (_agentPortDraftReason is { } reason)
            AgentPortDraftError = Loc.T("settings.agentPort.invalid." + reason);
        // Rebuild the port status texts now instead of showing the old language until
        // the next refresh. Never await the refresh re-entrantly.
        if (_agentPortSnapshot is not null)
        {
            _ = RefreshAgentPortStatusAsync();
        }
        // A new list is created instead of refreshing the existing one, so the binding is given a
        // new instance.
        UnitSystemOptions = UnitPreference.CreateOptions();
        OnPropertyChanged(nameof(UnitSystemOptions));
        OnPropertyChanged(nameof(SelectedLanguageCode));
        OnPropertyChanged(nameof(SelectedUnitSystem));
        OnPropertyChanged(nameof(ListenerStatusText));
        OnPropertyChanged(nameof(PasswordActionLabel));
        OnPropertyChanged(nameof(PasswordButtonText));
        OnPropertyChanged(nameof(BackendUrlHint));
        OnPropertyChanged(nameof(RequiredCspVersionText));
        RefreshCspStatusText();
        RefreshUpdateDisplay();
        if (ActiveTab == "Trash") RefreshTrash();
    }

    /// <summary>
    /// Keeps the combo box in step when units are changed outside this screen.
    /// </summary>
    private void OnUnitsChanged(object? sender, EventArgs e) =>
        OnPropertyChanged(nameof(SelectedUnitSystem));

    /// <summary>
    /// A null property name, by the INotifyPropertyChanged convention, means every property
    /// changed. Reachability changes also trigger this, and the port status refreshes only while
    /// its tab is visible.
    /// </summary>
    private void OnConnectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Services.ConnectionStatusService.ListenerProcessRunning)
            or nameof(Services.ConnectionStatusService.ServerReachable)
            or null)
        {
            OnPropertyChanged(nameof(ListenerProcessRunning));
            OnPropertyChanged(nameof(ListenerStatusText));
            if (ActiveTab is "General" or "System")
                _ = RefreshAgentPortStatusAsync();
        }
    }

    /// <summary>
    /// Set from the cached user by RefreshAccountState; the attributes re-raise both password
    /// labels.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PasswordActionLabel)),
     NotifyPropertyChangedFor(nameof(PasswordButtonText))]
    private bool _hasPassword;

    /// <summary>
    /// All fields are assigned before the event subscriptions and before LoadAppSettings, which
    /// reads the settings store and sets bound properties. The subscriptions are made here with no
    /// matching removal in this class.
    /// </summary>
    public SettingsViewModel(
        ApiClient apiClient,
        AppSettingsStore settingsStore,
        Action onAppSettingsApplied,
        ConnectionStatusService connection)
    {
        _apiClient = apiClient;
        // The privacy view model shares the same API client, so both use one base URL.
        PrivacyVM = new PrivacySettingsViewModel(apiClient);
        _settingsStore = settingsStore;
        _onAppSettingsApplied = onAppSettingsApplied;
        _connection = connection;
        _connection.PropertyChanged += OnConnectionChanged;
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        UnitDisplay.Instance.UnitsChanged += OnUnitsChanged;
        TrashItems.CollectionChanged += OnTrashItemsChanged;

        // Loading runs after the handlers are attached, but its flags keep the AC and channel
        // handlers from acting on the loaded values.
        LoadAppSettings();
        RefreshAccountState();
        AttachUpdateService();
    }

    /// <summary>
    /// The trash count is derived from the collection, so any add, remove or clear re-raises it.
    /// </summary>
    private void OnTrashItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasTrashItems));
}
