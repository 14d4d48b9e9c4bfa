/*
 * Hosted service that polls a launch directory on a fixed interval and runs at most one
 * competitive attempt at a time. When a launch journal reports a started game process whose image
 * still matches, it checks the sealed authorization against the signed-in identity and resolves
 * the capture profile. It then attaches CSP capture, opens the attempt journal and starts the time
 * anchors and the commit pipeline. The attempt is published in _active and fed by capture, lap and
 * frame events. Later polls either end it when the process stops matching or close the competition
 * at its deadline. PollOnceAsync and StopAsync take one shared single-slot semaphore, while
 * OnFrame reads _active without it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Watches the launch root for a challenge launch whose game process started, checks its sealed
/// authorization against the signed-in account, and runs that attempt: CSP attach, journal, time
/// anchors, lap correlation, eligibility, setup capture and the commit pipeline, until the game exits.
/// </summary>
public sealed class CompetitiveAttemptSupervisor : BackgroundService
{
    /// <summary>The launch journal the Client writes in each launch directory, beside authorization.json.</summary>
    public const string LaunchJournalFileName = "launch.json";

    private readonly CompetitiveSupervisorOptions _options;
    private readonly CompetitiveSupervisorDependencies _dependencies;
    private readonly ICompetitionCaptureSource _capture;
    private readonly IClosedLapSource _laps;
    private readonly ILogger<CompetitiveAttemptSupervisor> _logger;
    /// <summary>
    /// Launch ids that have started or been rejected; later polls skip them, so each rejection is
    /// recorded and logged once.
    /// </summary>
    private readonly HashSet<Guid> _handled = [];
    /// <summary>
    /// Locked on itself because Rejections may be read from threads other than the polling one.
    /// </summary>
    private readonly List<SupervisorRejection> _rejections = [];
    /// <summary>
    /// Single-slot gate that serializes polling and stopping, so an attempt cannot be started and
    /// ended at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Written with Volatile.Write and read with Volatile.Read in OnFrame, which runs outside the
    /// gate.
    /// </summary>
    private ActiveAttempt? _active;

    public CompetitiveAttemptSupervisor(
        CompetitiveSupervisorOptions options,
        CompetitiveSupervisorDependencies dependencies,
        ICompetitionCaptureSource capture,
        IClosedLapSource laps,
        ILogger<CompetitiveAttemptSupervisor> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _dependencies = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _laps = laps ?? throw new ArgumentNullException(nameof(laps));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The launch root is the challenge-launches folder under the local app settings directory, the
    /// data root is that directory itself, and polling runs once per second.
    /// </summary>
    public static CompetitiveSupervisorOptions DefaultOptions() => new(
        Path.Combine(LocalAppSettings.DirectoryPath, "challenge-launches"),
        LocalAppSettings.DirectoryPath,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Production wiring; the one HttpClient and SignedInSessionSource created here are shared by
    /// every time anchor service built from this dependency set.
    /// </summary>
    public static CompetitiveSupervisorDependencies DefaultDependencies()
    {
        var observer = AcBuildObserver.CreateDefault();
        var http = new HttpClient();
        var sessions = new SignedInSessionSource();
        // The transfer worker is expected beside the Agent's own binaries, with the .exe suffix
        // only on Windows.
        var worker = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "SeldeVel.TransferWorker.exe" : "SeldeVel.TransferWorker");
        // Identity is null when no current local session can be read. ProcessMatches rejects an
        // empty executable path and otherwise compares the live image path of the process id,
        // ignoring case, which also catches a process id reused by another program.
        return new CompetitiveSupervisorDependencies(
            Identity: () => LocalSessionIdentity.TryReadCurrent(out var snapshot) && snapshot is not null
                ? new CompetitionIdentity(snapshot.Verified.Scope.AccountId, snapshot.Verified.Scope.ServiceOrigin)
                : null,
            ProcessMatches: launch => launch.ExecutablePath.Length > 0 &&
                string.Equals(BoundProcessIdentity.ImagePath(launch.ProcessId), launch.ExecutablePath, StringComparison.OrdinalIgnoreCase),
            Now: () => DateTimeOffset.UtcNow,
            Qpc: Stopwatch.GetTimestamp,
            QpcFrequency: Stopwatch.Frequency,
            Helper: new TransferWorkerProcessLauncher(worker, LocalAppSettings.DirectoryPath),
            Builds: launch => observer.Observe(launch.ProcessId),
            TimeAnchors: context => new TimeAnchorService(context.AttemptId, context.OwnerUserId, context.Nonce,
                context.ServiceOrigin, context.Policy, context.Clock, context.InitialEpoch, new HttpAnchorTransport(http),
                sessions, context.Qpc, context.QpcFrequency, () => Environment.TickCount64, context.Journal, context.AnchorStore),
            OnResume: OnSystemResume,
            AgentVersion: typeof(CompetitiveAttemptSupervisor).Assembly.GetName().Version?.ToString() ?? "0.0.0");
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers never see the list change.
    /// </summary>
    public IReadOnlyList<SupervisorRejection> Rejections { get { lock (_rejections) return [.. _rejections]; } }

    /// <summary>Turns the game's shared-memory lap counter into corroborating lap transitions.</summary>
    public void OnFrame(TelemetryFrame frame)
    {
        // A transition is offered only when the count rises by exactly one from a known value.
        // LapCount starts at -1, so the first frame only seeds it. For example, 3 then 4 offers
        // the transition 3→4, while 3 then 5, or a reset to 0, only re-seeds the count. Frames
        // without AcConditions leave the count unchanged.
        var active = Volatile.Read(ref _active);
        if (active is null || frame.AcConditions is not { } slice) return;
        var previous = active.LapCount;
        active.LapCount = frame.LapCount;
        if (previous < 0 || frame.LapCount != previous + 1) return;
        active.Pipeline.OfferShm(new AcShmLapTransition(slice.SourceEpochId, slice.Sequence, slice.ObservedQpc,
            previous, frame.LapCount, frame.LastLapTimeMs, frame.CarId, frame.TrackId, frame.LayoutId, active.ProcessIdentity));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A failed poll is logged and polling continues after the delay; cancellation, whether
        // inside a poll or during the delay, ends the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await PollOnceAsync(stoppingToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Competitive attempt supervision failed");
            }
            try { await Task.Delay(_options.PollInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels and awaits ExecuteAsync first. The gate is then taken without a
        // token, so a poll already running finishes before the attempt is detached with gameExited
        // false.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_active is { } active) await EndAsync(active, gameExited: false).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>One supervision step: end or close the running attempt, or start the next started launch.</summary>
    public async Task PollOnceAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // While an attempt is active no launch directories are scanned, which keeps attempts
            // to one at a time.
            if (_active is { } active)
            {
                // The game process no longer matches its launch, so the attempt is finished
                // through the pipeline's exit path.
                if (!_dependencies.ProcessMatches(active.Launch))
                {
                    await EndAsync(active, gameExited: true).ConfigureAwait(false);
                }
                else if (_dependencies.Now() >= active.Lifecycle.Authorization.ClosesAtUtc &&
                         active.Lifecycle.Phase == AttemptPhase.Running)
                {
                    // The deadline closes the competition only while the lifecycle is still
                    // Running; the process keeps being watched until it exits.
                    await active.Pipeline.CloseCompetitionAsync(AttemptCloseReason.Deadline).ConfigureAwait(false);
                }
                return;
            }
            if (!Directory.Exists(_options.LaunchRoot)) return;
            foreach (var directory in Directory.EnumerateDirectories(_options.LaunchRoot))
            {
                // Unreadable journals, launches not in process-started status, handled launches
                // and launches whose process no longer matches are all skipped.
                var launch = LaunchJournalView.TryRead(Path.Combine(directory, LaunchJournalFileName));
                if (launch is null || launch.Status != LaunchJournalView.ProcessStartedStatus ||
                    _handled.Contains(launch.LaunchId) || !_dependencies.ProcessMatches(launch))
                {
                    continue;
                }
                var code = await TryStartAsync(directory, launch, cancellationToken).ConfigureAwait(false);
                // A code marks the launch handled and records it as a rejection. A null code
                // without an active attempt means the builds were not observable yet, so the
                // launch stays unhandled, is tried again next poll, and the scan moves on.
                if (code is not null)
                {
                    _handled.Add(launch.LaunchId);
                    lock (_rejections) _rejections.Add(new SupervisorRejection(launch.LaunchId.ToString("D"), code));
                    _logger.LogWarning("Competitive launch {Launch} rejected: {Code}", launch.LaunchId, code);
                    continue;
                }
                // Scanning stops as soon as one attempt has started.
                if (_active is not null) return;
            }
        }
        finally { _gate.Release(); }
    }

    /// <returns>The rejection code, or null when the attempt started or its builds are not observable yet.</returns>
    private async Task<string?> TryStartAsync(string directory, LaunchJournalView launch, CancellationToken cancellationToken)
    {
        // Each check below returns its own rejection code on the first failure. The session must
        // exist, and its account must own the launch.
        if (_dependencies.Identity() is not { } identity) return "session_missing";
        if (identity.AccountId != launch.OwnerUserId) return "owner_mismatch";
        var read = CompetitiveAuthorizationFile.Read(CompetitiveAuthorizationFile.PathFor(directory));
        // The read failure's code is lower-cased behind an authorization_ prefix to form the
        // rejection code.
        if (!read.IsOk) return "authorization_" + read.Code.ToString().ToLowerInvariant();
        var document = read.Document!;
        // The authorization document must name the same launch and owner as the journal, and its
        // digest must match the journal's digest exactly (ordinal comparison).
        if (document.LaunchId != launch.LaunchId || document.OwnerUserId != launch.OwnerUserId ||
            !string.Equals(document.Digest, launch.AuthorizationDigest, StringComparison.Ordinal))
        {
            return "authorization_mismatch";
        }
        if (document.Bundle is not { } bundle) return "authorization_bundle_invalid";
        if (bundle.AttemptId != launch.AttemptId) return "authorization_mismatch";
        if (!string.Equals(bundle.ServiceOrigin, identity.ServiceOrigin, StringComparison.Ordinal)) return "service_origin_mismatch";
        // An attempt is refused once the current time is at or after the bundle's close time.
        if (_dependencies.Now() >= bundle.ClosesAtUtc) return "competition_closed";
        // Unobservable builds are not a rejection; returning null leaves the launch to be retried.
        if (_dependencies.Builds(launch) is not { } builds) return null;

        // One crossing epoch is shared by profile resolution, the time anchors and the pipeline
        // options.
        var crossingEpoch = Guid.NewGuid();
        ResolvedCompetitiveAttempt resolved;
        try
        {
            resolved = CompetitiveProfileResolver.Resolve(bundle, builds, _dependencies.AgentVersion, crossingEpoch, _dependencies.QpcFrequency);
        }
        catch (InvalidDataException exception) { return exception.Message; }
        catch (ArgumentException) { return "profile_invalid"; }

        CspCompetitionDescriptorV1 descriptor;
        try
        {
            descriptor = await _capture.AttachCompetitionAsync(bundle.AttemptId, bundle.CapabilityProfileId, resolved.Limits, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { return "csp_unavailable"; }

        var store = new LapTelemetryStore(_options.DataRoot);
        var agentEpoch = Guid.NewGuid();
        // Pairs the process id with the process start time, for example 4120 followed by "@" and
        // the start time's UTC ticks, so a later process reusing the id gets a different identity.
        var processIdentity = $"{launch.ProcessId}@{launch.ProcessStartedAtUtc.UtcTicks}";
        // The QPC reading and frequency are stored as invariant-culture strings, so the recorded
        // opening point does not depend on locale.
        var openedAt = JsonSerializer.SerializeToElement(new
        {
            qpc = _dependencies.Qpc().ToString(System.Globalization.CultureInfo.InvariantCulture),
            qpcFrequency = _dependencies.QpcFrequency.ToString(System.Globalization.CultureInfo.InvariantCulture),
            processIdentity
        });
        var journal = await AttemptJournal.OpenAsync(store, new AttemptJournalContext(bundle.AttemptId, bundle.ParticipantGeneration,
            agentEpoch, JsonSerializer.SerializeToElement(new { agentProcessId = Environment.ProcessId, agentVersion = _dependencies.AgentVersion }),
            _dependencies.QpcFrequency), _dependencies.Qpc, _dependencies.Now).ConfigureAwait(false);
        // The process binding, including builds and the CSP session nonce, is journaled before the
        // anchors or pipeline exist.
        await journal.AppendAsync(AttemptJournalEventTypes.ProcessBound, JsonSerializer.SerializeToElement(new
        {
            launchId = launch.LaunchId,
            processId = launch.ProcessId,
            executablePath = launch.ExecutablePath,
            acBuild = builds.AcBuild,
            cspVersion = builds.CspVersion,
            cspBuild = builds.CspBuild,
            sessionNonce = descriptor.SessionNonce
        })).ConfigureAwait(false);
        var anchors = _dependencies.TimeAnchors(new TimeAnchorContext(bundle.AttemptId, launch.OwnerUserId, bundle.Nonce,
            bundle.ServiceOrigin, resolved.TimeAnchors, resolved.ClockModel, crossingEpoch, journal,
            new LapTelemetryAnchorStore(store), _dependencies.Qpc, _dependencies.QpcFrequency));
        var lifecycle = new AttemptLifecycle(bundle);
        // BeforeCommit lets the anchors refresh when stale before each commit, and the anchor list
        // is read lazily through a delegate, so the pipeline always sees the current anchors.
        var pipeline = new CompetitiveAttemptPipeline(
            new CompetitiveAttemptPipelineOptions(identity.AccountId, bundle.ServiceOrigin, resolved.CaptureProfileVersion,
                builds.AcBuild, builds.CspVersion, builds.CspBuild, resolved.ClockModel, crossingEpoch, agentEpoch.ToString("D"),
                processIdentity, openedAt, resolved.ExportContext, CrossingEpochAt: anchors.CrossingEpochAt, BeforeCommit: anchors.RequestIfStale),
            store, OpenOutboxAsync, new ChallengeSubmissionCoordinator(_dependencies.Helper), lifecycle, journal,
            new AcLapCorrelator(bundle.AttemptId), new AcSetupCapture(resolved.SetupPolicy), new AcEligibilityEvaluator(resolved.Eligibility),
            new AcSetupReproductionCodec(resolved.Reproduction), () => anchors.Anchors, _dependencies.Now);
        try
        {
            // If the pipeline refuses to start, the anchors, the pipeline and the CSP attachment
            // are torn down, and the launch is rejected as attempt_terminated.
            await pipeline.StartAsync(_dependencies.Qpc(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            await anchors.DisposeAsync().ConfigureAwait(false);
            await pipeline.DisposeAsync().ConfigureAwait(false);
            await _capture.DetachCompetitionAsync().ConfigureAwait(false);
            return "attempt_terminated";
        }

        // Events are wired before the anchors start producing, and _active is published last, so
        // OnFrame and the handlers only see a fully wired attempt.
        var active = new ActiveAttempt(launch, lifecycle, pipeline, anchors, processIdentity);
        // A revocation reported by the anchors revokes the pipeline without awaiting; a null
        // reason falls back to the anchor terminal reason.
        anchors.RevocationKnown += reason => _ = pipeline.RevokeAsync(AttemptCloseReason.Revoked, reason ?? CompetitiveRevocation.AnchorTerminalReason);
        _laps.ConfigureCompetitiveCoverage(resolved.Coverage);
        _capture.CompetitionObservation += active.OnCsp;
        _laps.CompetitiveLapClosed += active.OnLap;
        anchors.StartProducing();
        active.Resume = _dependencies.OnResume(anchors.NotifyResume);
        _handled.Add(launch.LaunchId);
        Volatile.Write(ref _active, active);
        _logger.LogInformation("Competitive attempt {Attempt} started for launch {Launch}", bundle.AttemptId, launch.LaunchId);
        return null;
    }

    /// <summary>Detaches the attempt; only the game's exit finishes it, an Agent stop leaves it to be recovered.</summary>
    private async Task EndAsync(ActiveAttempt active, bool gameExited)
    {
        // _active is cleared first so OnFrame stops feeding the pipeline. The handlers and lap
        // coverage are removed before the pipeline is exited or disposed.
        Volatile.Write(ref _active, null);
        _capture.CompetitionObservation -= active.OnCsp;
        _laps.CompetitiveLapClosed -= active.OnLap;
        _laps.ConfigureCompetitiveCoverage(null);
        // Only a game exit runs ExitAsync and logs its resulting phase; an Agent stop logs the
        // lifecycle's current phase.
        var phase = gameExited ? (await active.Pipeline.ExitAsync().ConfigureAwait(false)).Phase : active.Lifecycle.Phase;
        active.Resume?.Dispose();
        await active.Anchors.DisposeAsync().ConfigureAwait(false);
        await active.Pipeline.DisposeAsync().ConfigureAwait(false);
        await _capture.DetachCompetitionAsync().ConfigureAwait(false);
        _logger.LogInformation("Competitive attempt {Attempt} ended: {Phase}", active.Pipeline.AttemptId, phase);
    }

    /// <summary>
    /// Factory handed to the pipeline; each call creates the outbox folder if needed and opens a
    /// new connection that is not disposed here.
    /// </summary>
    private async Task<SqliteConnection> OpenOutboxAsync()
    {
        var path = CompetitionPaths.OutboxDatabase(_options.DataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var connection = new SqliteConnection($"Data Source={path}");
        await connection.OpenAsync().ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Off Windows the subscription does nothing. On Windows only a Resume power-mode change
    /// invokes the callback, and disposing the subscription detaches the static handler.
    /// </summary>
    private static IDisposable OnSystemResume(Action resumed)
    {
        if (!OperatingSystem.IsWindows()) return new Subscription(() => { });
        PowerModeChangedEventHandler handler = (_, change) =>
        {
            if (change.Mode == PowerModes.Resume) resumed();
        };
        SystemEvents.PowerModeChanged += handler;
        return new Subscription(() => SystemEvents.PowerModeChanged -= handler);
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    /// <summary>
    /// Per-attempt state. OnCsp and OnLap are instance methods, so EndAsync can unsubscribe exactly
    /// the delegates TryStartAsync subscribed.
    /// </summary>
    private sealed class ActiveAttempt(LaunchJournalView launch, AttemptLifecycle lifecycle, CompetitiveAttemptPipeline pipeline, ITimeAnchorSource anchors, string processIdentity)
    {
        public LaunchJournalView Launch { get; } = launch;
        public AttemptLifecycle Lifecycle { get; } = lifecycle;
        public CompetitiveAttemptPipeline Pipeline { get; } = pipeline;
        public ITimeAnchorSource Anchors { get; } = anchors;
        public string ProcessIdentity { get; } = processIdentity;
        public IDisposable? Resume { get; set; }
        /// <summary>
        /// -1 means no frame has been seen yet for this attempt.
        /// </summary>
        public int LapCount { get; set; } = -1;
        public void OnCsp(CspCompetitionObservation observation) => Pipeline.OfferCsp(observation);
        public void OnLap(ClosedLapCapture capture) => Pipeline.OfferClosedLap(capture);
    }
}
