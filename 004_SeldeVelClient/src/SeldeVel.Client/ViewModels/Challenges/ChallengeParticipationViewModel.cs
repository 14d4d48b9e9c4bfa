/*
 * Drives the challenge participation screen: it shows the challenge's content and requirements,
 * and a five-row preflight list whose four local rows are revealed with a short staged animation.
 * The participate command then runs a fixed chain of steps. It refreshes the connection and
 * profile, checks local blockers, makes sure the capture mode is "extended", scans content
 * integrity, asks the server to authorize an attempt, and submits a preflight report that must
 * come back "LAUNCH_ALLOWED". It then launches through the coordinator and watches for the game
 * process to end. Authorization is set before Acknowledgement, and the command can only run while
 * consent is given, nothing is busy and no launch is live.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels.Challenges;

public partial class ChallengeParticipationViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;
    private readonly AppSettingsStore _settingsStore;
    private readonly ConnectionStatusService _connection;
    private readonly ChallengeParticipationContext _context;
    private readonly CspCapabilityDetector _cspDetector;
    private readonly ChallengeLaunchCoordinator _launchCoordinator;
    /// <summary>
    /// Optional callback that receives the challenge id and attempt id after the game end is
    /// observed; when null, no one is notified.
    /// </summary>
    private readonly Func<Guid, Guid, Task>? _attemptFinished;
    /// <summary>
    /// The participate command can only execute while this is true;
    /// OnPublicationConsentAcceptedChanged re-queries CanExecute when it flips.
    /// </summary>
    [ObservableProperty]
    private bool _publicationConsentAccepted;
    [ObservableProperty]
    private bool _isBusy;
    /// <summary>
    /// Becomes true only after a successful launch and goes back to false once the watcher sees the
    /// game end; while true, the participate command stays disabled.
    /// </summary>
    [ObservableProperty]
    private bool _launchAllowed;
    [ObservableProperty]
    private string _statusText = string.Empty;
    [ObservableProperty]
    private string _integrityStatus = string.Empty;
    /// <summary>
    /// Rows are told apart by their Key string: ApplyLocalCheck switches on it, and any key other
    /// than email, connection or ac takes the CSP branch. The integrity row is changed only through
    /// SetIntegrity.
    /// </summary>
    private readonly PreflightCheckItem _emailCheck = new("email", string.Empty, PreflightCheckState.Waiting);
    private readonly PreflightCheckItem _connectionCheck = new("connection", string.Empty, PreflightCheckState.Waiting);
    private readonly PreflightCheckItem _acCheck = new("ac", string.Empty, PreflightCheckState.Waiting);
    private readonly PreflightCheckItem _cspCheck = new("csp", string.Empty, PreflightCheckState.Waiting);
    private readonly PreflightCheckItem _integrityCheck = new("integrity", string.Empty, PreflightCheckState.Waiting);

    public ChallengeParticipationViewModel(
        ApiClient apiClient,
        AppSettingsStore settingsStore,
        ConnectionStatusService connection,
        ChallengeParticipationContext context,
        ChallengeLaunchCoordinator launchCoordinator,
        Func<Guid, Guid, Task>? attemptFinished = null)
    {
        _attemptFinished = attemptFinished;
        _launchCoordinator = launchCoordinator ?? throw new ArgumentNullException(nameof(launchCoordinator));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // The detector is built from the capability profile's accepted CSP versions and is reused
        // for every CSP readout and blocker check.
        _cspDetector = new CspCapabilityDetector(context.CapabilityProfile.CspVersions, null);
        // Computed once here, so later changes to the context do not reach Requirements.
        Requirements = ChallengeContentPresentation.Requirements(
            context.Rule.ContentSelection,
            context.Manifest,
            Challenge.RequirementLinks);
        PreflightChecks =
        [
            _emailCheck,
            _connectionCheck,
            _acCheck,
            _cspCheck,
            _integrityCheck
        ];
        // The descriptive text of the still-pending integrity step is known
        // up front; its state follows the real verification (SetIntegrity).
        _integrityCheck.Text = Loc.T("challenges.integrityPending");
        // All start as 'in progress' before anything is decided: the
        // row-by-row reveal looks identical online and offline.
        foreach (var item in new[] { _emailCheck, _connectionCheck, _acCheck, _cspCheck })
            item.Text = Loc.T("challenges.checkingShort");
        // Not awaited; the animation handles its own exceptions, so the constructor returns while
        // rows are still in the Checking state.
        _ = PlayPreflightDisplayAsync();
        IntegrityStatus = Loc.T("challenges.integrityPending");
        // Any property change on the connection service re-raises ConnectionStatus and re-queries
        // the command, because CanExecute depends on state that can change together with it.
        _connection.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ConnectionStatus));
            ParticipateCommand.NotifyCanExecuteChanged();
        };
    }

    public ChallengeDto Challenge => _context.Challenge;
    /// <summary>
    /// Falls back to the raw car identity when the rule has no content selection; Track does the
    /// same.
    /// </summary>
    public string Car => _context.Rule.ContentSelection?.Car.DisplayName
        ?? _context.Rule.CarIdentity;
    public string Track => _context.Rule.ContentSelection?.Track.DisplayName
        ?? _context.Rule.TrackIdentity;
    /// <summary>
    /// A layout of kind "default" gives an empty string, so TrackAndLayout shows only the track;
    /// with no content selection the raw layout identity is used.
    /// </summary>
    public string Layout => _context.Rule.ContentSelection is { } content
        ? (content.Layout.LayoutKind == "default"
            ? string.Empty
            : content.Layout.DisplayName)
        : _context.Rule.LayoutIdentity;
    public string CarPackageText => ChallengeContentPresentation.Package(
        _context.Rule.ContentSelection?.Car.SourcePackage);
    public string TrackPackageText => ChallengeContentPresentation.Package(
        _context.Rule.ContentSelection?.Track.SourcePackage);

    /// <summary>
    /// An entry whose MinimumOfEntry returns a minimum is shown as that minimum plus "+", and any
    /// other entry as written; for example, two entries where only the first has minimum 1.0 give
    /// "1.0+, beta" when the second entry is "beta".
    /// </summary>
    public string CompatibleCspVersions => string.Join(
        ", ",
        _context.CapabilityProfile.CspVersions.Select(value =>
        {
            var minimum = Shared.Challenges.CspVersionPolicy.MinimumOfEntry(value);
            return minimum is null ? value : $"{minimum}+";
        }));
    /// <summary>Structured state of every requirement.</summary>
    public ChallengeRequirementDetails Requirements { get; }
    public string CspDownloadUrl => "https://acstuff.club/patch/";
    public string TrackAndLayout =>
        string.IsNullOrWhiteSpace(Layout) ? Track : $"{Track} · {Layout}";
    public IReadOnlyList<PreflightCheckItem> PreflightChecks { get; }
    /// <summary>
    /// Reads the cached CurrentUser, so the change is only announced after ParticipateAsync raises
    /// it explicitly.
    /// </summary>
    public bool EmailVerified => _apiClient.CurrentUser?.EmailConfirmed == true;
    public string EmailStatus =>
        EmailVerified ? Loc.T("challenges.emailVerified") : Loc.T("challenges.emailRequired");
    /// <summary>
    /// ServerReachable is nullable; an unknown (null) value counts as not ready, the same as false.
    /// </summary>
    public string ConnectionStatus => _connection.ServerReachable == true
        ? Loc.T("challenges.connectionReady")
        : Loc.T("challenges.connectionRequired");
    /// <summary>
    /// Enumerates processes on every read; CspStatus likewise re-runs detection on every read, with
    /// nothing cached.
    /// </summary>
    public string AcStatus => IsAcRunning()
        ? Loc.T("challenges.acMustClose")
        : Loc.T("challenges.acClosed");
    public string CspStatus
    {
        get
        {
            var csp = _cspDetector.Detect(_context.AssettoCorsaRoot);
            return csp.IsCompatible
                ? Loc.T("challenges.cspReady", csp.ProductVersion ?? "")
                : Loc.T("challenges.cspRequired", CompatibleCspVersions);
        }
    }
    public string PublicationExplanation => Loc.T("challenges.publicationExplanation");
    public string InformationalEmailExplanation =>
        Loc.T("challenges.informationalEmailSeparate");
    public AttemptAuthorizationDto? Authorization { get; private set; }
    public ChallengePreflightAcknowledgementDto? Acknowledgement { get; private set; }

    /// <summary>
    /// Plays the preflight readouts as a calm sequence: each label appears in
    /// 'checking' and then reveals its value — the same animation online and
    /// offline, and a deliberate pace instead of an instant full stop.
    /// </summary>
    private async Task PlayPreflightDisplayAsync()
    {
        // All four rows are set to Checking first, and then each is revealed after a growing
        // delay: 280, 470, 660 and 850 ms, about 2.26 s in total.
        try
        {
            var lines = new[] { _emailCheck, _connectionCheck, _acCheck, _cspCheck };
            foreach (var line in lines)
                line.State = PreflightCheckState.Checking;
            for (var i = 0; i < lines.Length; i++)
            {
                // ConfigureAwait(true) resumes on the captured context, so the bound row
                // properties are updated on the thread that started the animation.
                await Task.Delay(280 + i * 190).ConfigureAwait(true);
                ApplyLocalCheck(lines[i]);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Display sugar must never disturb the participation flow —
            // the readouts still reflect the real state.
            RefreshPreflightChecks();
        }
    }

    private void ApplyLocalCheck(PreflightCheckItem line)
    {
        // The CSP branch calls Detect here and again through CspStatus, so the state and the text
        // come from two separate detections.
        var (passed, text) = line.Key switch
        {
            "email" => (EmailVerified, EmailStatus),
            "connection" => (_connection.ServerReachable == true, ConnectionStatus),
            "ac" => (!IsAcRunning(), AcStatus),
            _ => (_cspDetector.Detect(_context.AssettoCorsaRoot).IsCompatible, CspStatus)
        };
        line.Text = text;
        line.State = passed ? PreflightCheckState.Passed : PreflightCheckState.Failed;
    }

    /// <summary>
    /// Re-evaluates the four local rows at once, with no delay; the integrity row is left as it is.
    /// </summary>
    private void RefreshPreflightChecks()
    {
        foreach (var line in new[]
        {
            _emailCheck, _connectionCheck, _acCheck, _cspCheck
        })
        {
            ApplyLocalCheck(line);
        }
    }

    // The integrity step shows its real progress instead of staying
    // permanently 'in progress' while the verification runs.
    private void SetIntegrity(PreflightCheckState state)
    {
        // Copies the current IntegrityStatus text, so callers must set IntegrityStatus before
        // calling this.
        _integrityCheck.Text = IntegrityStatus;
        _integrityCheck.State = state;
    }

    [RelayCommand]
    private static void OpenLink(string? address)
    {
        // Only absolute http or https addresses are opened; anything else, including null, returns
        // without action.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme is not "https" and not "http")
            return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler; failures to start it
            // are swallowed.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
            when (exception is System.ComponentModel.Win32Exception
                or InvalidOperationException) { }
    }

    /// <summary>
    /// Disabled while busy, without consent, or after a launch has succeeded.
    /// </summary>
    private bool CanParticipate() =>
        !IsBusy && PublicationConsentAccepted && !LaunchAllowed;

    [RelayCommand(CanExecute = nameof(CanParticipate))]
    private async Task ParticipateAsync()
    {
        // Clears the results of any earlier run so a failed step never leaves a stale
        // authorization or acknowledgement visible.
        IsBusy = true;
        LaunchAllowed = false;
        Authorization = null;
        Acknowledgement = null;
        try
        {
            StatusText = Loc.T("challenges.checkingRequirements");
            // The connection state is refreshed first so LocalBlocker reads a current
            // ServerReachable value.
            await _connection.RefreshSavedAsync();
            var profile = await _apiClient.GetProfileAsync();
            // These are computed properties with no change notifications of their own, so the
            // bindings are told to re-read them after the refresh.
            OnPropertyChanged(nameof(EmailVerified));
            OnPropertyChanged(nameof(EmailStatus));
            OnPropertyChanged(nameof(ConnectionStatus));
            OnPropertyChanged(nameof(AcStatus));
            OnPropertyChanged(nameof(CspStatus));
            RefreshPreflightChecks();
            // Returns the first failing reason, in this order: email, connection, challenge state,
            // game running, references, CSP.
            var localBlocker = LocalBlocker(profile);
            if (localBlocker is not null)
            {
                StatusText = localBlocker;
                ConfirmDialog.Info(localBlocker);
                return;
            }
            // The capture mode comparison ignores case; if the user confirms, the setting is saved
            // as "extended" before continuing, and cancelling stops before any scan.
            if (!string.Equals(
                    _settingsStore.Current.AcCaptureMode,
                    "extended",
                    StringComparison.OrdinalIgnoreCase))
            {
                var activate = ConfirmDialog.ConfirmWithCheckbox(
                    Loc.T("challenges.extendedRequiredBody"),
                    Loc.T("challenges.extendedRequiredTitle"),
                    Loc.T("challenges.extendedRequiredCheck"),
                    kind: ConfirmDialogKind.Question,
                    confirmText: Loc.T("challenges.activateAndContinue"),
                    cancelText: Loc.T("common.cancel"));
                if (!activate)
                {
                    StatusText = Loc.T("challenges.cancelledNoLaunch");
                    return;
                }
                StatusText = Loc.T("challenges.stageActivating");
                _settingsStore.Update(settings => settings.AcCaptureMode = "extended");
            }
            // Checked again because the modal dialog may have been open for some time since
            // LocalBlocker ran.
            if (IsAcRunning())
            {
                StatusText = Loc.T("challenges.acMustClose");
                ConfirmDialog.Info(StatusText);
                return;
            }
            IntegrityStatus = Loc.T("challenges.integrityScanning");
            SetIntegrity(PreflightCheckState.Checking);
            var (scan, bundle) = await ChallengePreflightPayloadBuilder.ScanAsync(
                _context.AssettoCorsaRoot,
                Challenge,
                _context.Rule,
                _context.Manifest,
                _context.ParticipantGeneration);
            // A null bundle means the scan did not produce a usable payload; the scan result
            // supplies the detail for the message.
            if (bundle is null)
            {
                IntegrityStatus = IntegrityFailure(scan);
                SetIntegrity(PreflightCheckState.Failed);
                StatusText = IntegrityStatus;
                ConfirmDialog.Info(IntegrityStatus);
                return;
            }
            IntegrityStatus = Loc.T("challenges.integrityPassed");
            SetIntegrity(PreflightCheckState.Passed);
            StatusText = Loc.T("challenges.stageAuthorizing");
            var authorization = await _apiClient.RequestChallengeAttemptAsync(
                Challenge.Id,
                bundle.AttemptRequest);
            // Both a failure flag and missing data are treated alike and mapped through the
            // response code.
            if (!authorization.Success || authorization.Data is null)
            {
                StatusText = ApiFailure(authorization.Code);
                ConfirmDialog.Info(StatusText);
                return;
            }
            // Stored before the next check, so if the game is found running here the method
            // returns with Authorization set, no Acknowledgement, and no dialog.
            Authorization = authorization.Data;
            if (IsAcRunning())
            {
                StatusText = Loc.T("challenges.acMustClose");
                return;
            }
            var report = ChallengePreflightPayloadBuilder.BuildReport(
                bundle,
                Authorization);
            var acknowledgement = await _apiClient.SubmitChallengePreflightAsync(
                Authorization.AttemptId,
                report);
            // Only an exact, case-sensitive "LAUNCH_ALLOWED" lets the launch go ahead; any other
            // acknowledgement is reported through its code.
            if (!acknowledgement.Success ||
                acknowledgement.Data is null ||
                !string.Equals(
                    acknowledgement.Data.Acknowledgement,
                    "LAUNCH_ALLOWED",
                    StringComparison.Ordinal))
            {
                StatusText = ApiFailure(acknowledgement.Code);
                ConfirmDialog.Info(StatusText);
                return;
            }
            Acknowledgement = acknowledgement.Data;
            StatusText = Loc.T("challenges.stagePreparing");
            // Guid.Empty is passed as the user id when no current user is loaded.
            var launch = await _launchCoordinator.LaunchAsync(new ChallengeLaunchInputs(
                _apiClient.CurrentUser?.Id ?? Guid.Empty,
                _context.AssettoCorsaRoot,
                _apiClient.BaseUrl,
                _context.Rule,
                _context.Manifest,
                _context.CapabilityProfile,
                Authorization,
                Acknowledgement));
            if (!launch.Launched)
            {
                // Only "previous_launch_conflict" gets its own message; every other reason for not
                // launching is shown as a cancellation.
                StatusText = launch.Code == "previous_launch_conflict"
                    ? Loc.T("challenges.previousLaunchConflict")
                    : Loc.T("challenges.cancelledNoLaunch");
                ConfirmDialog.Info(StatusText);
                return;
            }
            LaunchAllowed = true;
            StatusText = Loc.T("challenges.preflightAccepted");
            // Not awaited, so the command finishes, and IsBusy clears, while the watcher keeps
            // running.
            _ = WatchAttemptEndAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation only updates the status text, with no dialog.
            StatusText = Loc.T("challenges.cancelledNoLaunch");
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException)
        {
            // Only I/O, access and invalid-data errors are caught here; other exceptions leave the
            // command, but the finally block still clears IsBusy.
            StatusText = Loc.T("challenges.preflightReadError");
            ConfirmDialog.Error(StatusText, exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Registers the moment Assetto Corsa closes so the surface stops showing
    /// the attempt as live.
    /// </summary>
    private async Task WatchAttemptEndAsync()
    {
        try
        {
            // IsAcRunning is the probe, passed with intervals of 2 seconds and 3 minutes; when the
            // watcher returns false nothing changes, so LaunchAllowed stays true.
            Func<bool> gameRunning = IsAcRunning;
            var ended = await AttemptEndWatcher.WaitForGameEndAsync(
                gameRunning,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromMinutes(3)).ConfigureAwait(true);
            if (!ended)
                return;
            LaunchAllowed = false;
            StatusText = Loc.T("challenges.attemptFinished");
            // The callback runs only when it was supplied and an authorization exists to give the
            // attempt id.
            if (_attemptFinished is not null && Authorization is not null)
                await _attemptFinished(Challenge.Id, Authorization.AttemptId)
                    .ConfigureAwait(true);
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException)
        {
            // Observing the end is convenience only.
        }
    }

    private string? LocalBlocker(UserProfileDto? profile)
    {
        // A null profile fails this check as well, so an unreadable profile blocks as an
        // unverified email.
        if (profile?.EmailConfirmed != true)
            return Loc.T("challenges.emailRequired");
        if (_connection.ServerReachable != true)
            return Loc.T("challenges.connectionRequired");
        if (!string.Equals(Challenge.State, "active", StringComparison.OrdinalIgnoreCase))
            return Loc.T("challenges.notActive");
        if (IsAcRunning())
            return Loc.T("challenges.acMustClose");
        // The references must agree exactly and case-sensitively: the profile is QUALIFIED, the
        // manifest is APPROVED and points at this profile, the rule accepts the profile, and the
        // rule names this manifest.
        if (!string.Equals(_context.CapabilityProfile.Status, "QUALIFIED", StringComparison.Ordinal) ||
            !string.Equals(_context.Manifest.Status, "APPROVED", StringComparison.Ordinal) ||
            _context.Manifest.CapabilityProfileId != _context.CapabilityProfile.ProfileId ||
            !_context.Rule.AcceptedCspProfiles.Contains(_context.CapabilityProfile.ProfileId) ||
            _context.Rule.ContentManifestId != _context.Manifest.ManifestId)
        {
            return Loc.T("challenges.referencesUnavailable");
        }
        var csp = _cspDetector.Detect(_context.AssettoCorsaRoot);
        return csp.IsCompatible ? null : Loc.T("challenges.cspRequired", CompatibleCspVersions);
    }

    /// <summary>
    /// Looks for processes named "acs" and "acs_x86", disposing every Process object it gets; an
    /// exception for a name counts as no process found under that name.
    /// </summary>
    private static bool IsAcRunning()
    {
        foreach (var name in new[] { "acs", "acs_x86" })
        {
            try
            {
                var processes = Process.GetProcessesByName(name);
                var any = processes.Length > 0;
                foreach (var process in processes)
                    process.Dispose();
                if (any)
                    return true;
            }
            catch
            {
            }
        }
        return false;
    }

    private static string IntegrityFailure(ContentIntegrityScanResult scan)
    {
        // Reports the first entry that is not Valid; if every entry is Valid, the generic failure
        // text is used.
        var failed = scan.EntryResults.FirstOrDefault(item =>
            item.Result != ContentIntegrityEntryParseResult.Valid);
        return failed is null
            ? Loc.T("challenges.integrityFailed")
            : Loc.T("challenges.integrityFailedDetail", failed.RelativePath, failed.Code);
    }

    /// <summary>
    /// Maps known response codes to messages; a null or unrecognized code gives the generic
    /// server-rejected text.
    /// </summary>
    private static string ApiFailure(string? code) => code switch
    {
        "UNAUTHENTICATED" => Loc.T("challenges.signInRequired"),
        "NETWORK_ERROR" => Loc.T("challenges.connectionRequired"),
        "NOT_AVAILABLE" or "HTTP_404" => Loc.T("challenges.notAvailable"),
        "PRECONDITION_FAILED" or "IDEMPOTENCY_CONFLICT" =>
            Loc.T("challenges.serverPreconditionFailed"),
        _ => Loc.T("challenges.serverRejected")
    };

    /// <summary>
    /// CanParticipate reads consent, IsBusy and LaunchAllowed, so each of these three change hooks
    /// re-queries the command.
    /// </summary>
    partial void OnPublicationConsentAcceptedChanged(bool value) =>
        ParticipateCommand.NotifyCanExecuteChanged();
    partial void OnIsBusyChanged(bool value) =>
        ParticipateCommand.NotifyCanExecuteChanged();
    partial void OnLaunchAllowedChanged(bool value) =>
        ParticipateCommand.NotifyCanExecuteChanged();
}
