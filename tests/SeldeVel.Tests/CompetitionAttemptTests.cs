/*
 * Drives one competitive attempt end to end inside the test process. AttemptFixture writes a
 * session token, an authorization document and a launch journal under a temporary root. It then
 * builds a CompetitiveAttemptSupervisor wired to an in-process backend, a fake CSP capture source
 * and a fake closed-lap source, and polls it once so it attaches. DriveLapAsync plays one lap
 * through the supervisor's frame hook and both fakes, and the tests poll the lap store and the
 * SQLite outbox until the outcome appears. With ambient 25, the bundle's target, the lap is
 * committed, queued and accepted by a transfer worker run; with 31, outside the tolerance of 1,
 * the attempt ends invalidated with nothing stored or queued.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SeldeVel.Agent.Telemetry;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Backend;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Coverage;
using SeldeVel.Shared.Telemetry.Storage;
using SeldeVel.TransferWorker;

namespace SeldeVel.Tests;

public sealed partial class CompetitionTests
{
    [Fact]
    public async Task AClosedLapOfTheAttemptIsCommittedQueuedAndAcceptedByTheTransferWorker()
    {
        // Disposal stops the supervisor, shuts down the backend and deletes the temp root, even
        // when an assertion fails.
        await using var attempt = await AttemptFixture.StartAsync();
        // 25 equals the ambient target StartAsync puts in the bundle, so the lap satisfies the
        // competitive condition.
        await attempt.DriveLapAsync(ambientCelsius: 25);

        // Polls the store for up to 200 rounds 25 ms apart; null means no lap file appeared within
        // about five seconds.
        var file = await attempt.WaitForCommittedLapAsync();
        Assert.NotNull(file);
        // 100 matches the frame count DriveLapAsync builds for the closed lap.
        Assert.Equal(100, (await attempt.Store.ReadCommittedCompetitiveLapAsync(file!)).Count);
        // SingleOrDefault throws if two operations are queued, so this also pins the outbox to
        // exactly one pending submission.
        Assert.NotNull(await attempt.WaitAsync(async () => (await attempt.OutboxAsync()).SingleOrDefault()));

        // The helper count is checked after exit: the test expects the transfer helper to have
        // been started once over the whole attempt.
        await attempt.ExitGameAsync();
        Assert.Equal(1, attempt.Helper.Starts);

        // A fresh transfer service reads the same outbox database and session file and posts to
        // the backend; one completed operation must also leave the outbox empty.
        var run = await attempt.TransferWorker().RunOnceAsync();
        Assert.Equal(1, run.Completed);
        Assert.Empty(await attempt.OutboxAsync());
        // The admission is read back from the local store and matched by the committed lap's id.
        Assert.Contains(await attempt.Store.ListCompetitiveCandidatesAsync(attempt.AttemptId),
            item => item.LapId == file.LapId && item.State == CompetitiveCandidateState.Admitted);
    }

    [Fact]
    public async Task ALapThatBreaksACompetitiveConditionInvalidatesTheAttempt()
    {
        await using var attempt = await AttemptFixture.StartAsync();
        // 31 is 6 above the target of 25, past the tolerance of 1 that BundleJson sets for the
        // ambient condition.
        await attempt.DriveLapAsync(ambientCelsius: 31);

        // The probe yields null until the attempt reaches the terminated phase, so WaitAsync keeps
        // polling; after a timeout stored is null and the next line fails with an exception.
        var stored = await attempt.WaitAsync(async () => await attempt.Store.GetCompetitiveAttemptAsync(attempt.AttemptId) is { Phase: "terminated" } record ? record : null);
        Assert.Equal("attempt_invalidated", stored!.TerminalReason);
        // An invalidated attempt must leave neither a committed lap file nor a queued submission.
        Assert.Empty(await attempt.Store.ListCompetitiveLapFilesAsync(attempt.AttemptId));
        Assert.Empty(await attempt.OutboxAsync());
    }

    /// <summary>
    /// Hands the supervisor the same account and token on every read.
    /// </summary>
    private sealed class FixedSession(LocalSession session) : ILocalSessionSource
    {
        public LocalSession? Read() => session;
    }

    /// <summary>
    /// A disposable that does nothing, returned by the dependency factory that expects one.
    /// </summary>
    private sealed class NoResume : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// Counts helper launches for the first test's assertion; Interlocked keeps the count exact if
    /// TryStart runs on another thread, and every call reports success.
    /// </summary>
    private sealed class CountingLauncher : ITransferHelperLauncher
    {
        public int Starts;
        public bool TryStart() { Interlocked.Increment(ref Starts); return true; }
    }

    /// <summary>
    /// Records which attempt is attached and lets the test push CSP messages straight to whoever
    /// subscribed to CompetitionObservation.
    /// </summary>
    private sealed class FakeCapture : ICompetitionCaptureSource
    {
        public event Action<CspCompetitionObservation>? CompetitionObservation;
        public Guid? Attached { get; private set; }

        public Task<CspCompetitionDescriptorV1> AttachCompetitionAsync(Guid attemptId, Guid profileId, BootstrapProtocolLimitsV1 profileLimits, CancellationToken cancellationToken = default)
        {
            // Kept so the tests can assert attachment after the first poll and detachment after
            // exit.
            Attached = attemptId;
            // The descriptor echoes the attempt, profile and limits it was given.
            return Task.FromResult(new CspCompetitionDescriptorV1("seldevel-csp-competition-endpoint", 1, 1, attemptId, profileId,
                "session-nonce", "ws://127.0.0.1:1/", "X-Token", "token", profileLimits));
        }

        public Task DetachCompetitionAsync() { Attached = null; return Task.CompletedTask; }

        /// <summary>
        /// Wraps type and payload in a {type, payload} JSON envelope, numbers the messages 1, 2, 3
        /// and so on within one app epoch, and stamps each with the current QPC tick; the event is
        /// raised on the caller's thread.
        /// </summary>
        public void Send(string type, object payload) => CompetitionObservation?.Invoke(new CspCompetitionObservation(type, "app-epoch-1",
            Interlocked.Increment(ref _sequence), Stopwatch.GetTimestamp(), JsonSerializer.SerializeToUtf8Bytes(new { type, payload })));

        private long _sequence;
    }

    /// <summary>
    /// Keeps the coverage config the supervisor pushes and raises closed laps on demand.
    /// </summary>
    private sealed class FakeLaps : IClosedLapSource
    {
        public event Action<ClosedLapCapture>? CompetitiveLapClosed;
        public LapCoverageConfig? Coverage { get; private set; }
        /// <summary>
        /// StartAsync asserts this was set after the first poll.
        /// </summary>
        public void ConfigureCompetitiveCoverage(LapCoverageConfig config) => Coverage = config;
        /// <summary>
        /// Subscribed handlers are invoked before Close returns; with no subscriber the lap goes
        /// nowhere.
        /// </summary>
        public void Close(ClosedLapCapture lap) => CompetitiveLapClosed?.Invoke(lap);
    }

    /// <summary>A started challenge launch supervised by the Agent's own supervisor against the backend stand-in.</summary>
    private sealed class AttemptFixture : IAsyncDisposable
    {
        private Backend _backend = null!;
        private FakeCapture _capture = null!;
        private FakeLaps _laps = null!;
        private CompetitiveAttemptSupervisor _supervisor = null!;
        /// <summary>
        /// Read by the delegate passed in the supervisor dependencies; ExitGameAsync and
        /// DisposeAsync clear it so the next poll sees the game as gone.
        /// </summary>
        private bool _gameRunning = true;
        public string Root { get; private set; } = "";
        public Guid Account { get; } = Guid.NewGuid();
        public Guid AttemptId { get; } = Guid.NewGuid();
        public CountingLauncher Helper { get; } = new();
        public LapTelemetryStore Store { get; private set; } = null!;

        public static async Task<AttemptFixture> StartAsync()
        {
            // Private fields can be set in the initializer because StartAsync is inside the class;
            // the backend must be running before the bundle is built from its origin.
            var fixture = new AttemptFixture { Root = TempRoot(), _backend = await Backend.StartAsync(), _capture = new FakeCapture(), _laps = new FakeLaps() };
            fixture.Store = new LapTelemetryStore(fixture.Root);
            // session.txt holds the unsigned account token, and the transfer worker later reads
            // the same file.
            await File.WriteAllTextAsync(Path.Combine(fixture.Root, "session.txt"), Token(fixture.Account));
            var launchId = Guid.NewGuid();
            // The launch directory sits under challenge-launches and is named by the launch id as
            // 32 hex digits without hyphens; the supervisor is given its parent directory.
            var launchDirectory = Path.Combine(fixture.Root, "challenge-launches", launchId.ToString("N"));
            // The bundle closes an hour from now, which keeps the lap inside the competition
            // window, and it targets an ambient of 25.
            var document = CompetitiveAuthorizationDocument.Create(launchId, fixture.Account,
                BundleJson(fixture.AttemptId, fixture._backend.Origin, DateTimeOffset.UtcNow.AddHours(1), 25));
            // The digest returned for the written authorization file is repeated in the journal's
            // authorizationDigest.
            var digest = await CompetitiveAuthorizationFile.WriteAsync(launchDirectory, document);
            // The journal records the game process as already started and binds it to the test
            // process's own id.
            await File.WriteAllTextAsync(Path.Combine(launchDirectory, CompetitiveAttemptSupervisor.LaunchJournalFileName), JsonSerializer.Serialize(new
            {
                launchId, attemptId = fixture.AttemptId, ownerUserId = fixture.Account, status = LaunchJournalView.ProcessStartedStatus,
                authorizationDigest = digest,
                processBinding = new { processId = Environment.ProcessId, executablePath = "/games/ac/acs.exe", startedAtUtc = DateTimeOffset.UtcNow }
            }));
            var session = new FixedSession(new LocalSession(fixture.Account, Token(fixture.Account)));
            // Every outside dependency is injected. Identity and time anchoring go through the
            // backend, and the clock and QPC are real. The reported AC build, CSP version and CSP
            // build match the bundle's acBuilds, cspVersions and cspBuilds entries.
            fixture._supervisor = new CompetitiveAttemptSupervisor(
                new CompetitiveSupervisorOptions(Path.GetDirectoryName(launchDirectory)!, fixture.Root, TimeSpan.FromMilliseconds(50)),
                new CompetitiveSupervisorDependencies(
                    () => new CompetitionIdentity(fixture.Account, fixture._backend.Origin),
                    _ => fixture._gameRunning,
                    () => DateTimeOffset.UtcNow,
                    Stopwatch.GetTimestamp,
                    Stopwatch.Frequency,
                    fixture.Helper,
                    _ => new ObservedBuilds("1.16.4", "0.2.3", "3000"),
                    context => new TimeAnchorService(context.AttemptId, context.OwnerUserId, context.Nonce, context.ServiceOrigin, context.Policy,
                        context.Clock, context.InitialEpoch, new HttpAnchorTransport(fixture._backend.Http), session, context.Qpc,
                        context.QpcFrequency, () => Environment.TickCount64, context.Journal, context.AnchorStore),
                    _ => new NoResume(),
                    "test-agent"),
                fixture._capture, fixture._laps, NullLogger<CompetitiveAttemptSupervisor>.Instance);
            // One poll is expected to read the journal, attach the capture source to this attempt
            // and push coverage settings to the lap source.
            await fixture._supervisor.PollOnceAsync();
            Assert.Equal(fixture.AttemptId, fixture._capture.Attached);
            Assert.NotNull(fixture._laps.Coverage);
            // Waits up to about five seconds for the first stored time anchor of the attempt
            // before the fixture is handed out.
            await fixture.WaitAsync(async () => (await fixture.Store.ListAttemptTimeAnchorsAsync(fixture.AttemptId)).FirstOrDefault());
            return fixture;
        }

        /// <summary>One lap of AC: the shared-memory lap counter, CSP's lap callback and the recorder's closed lap.</summary>
        public async Task DriveLapAsync(int ambientCelsius)
        {
            await Task.Delay(20);
            // The order matters: the counter at 0 laps, then CSP's callback for a 90 000 ms lap,
            // then the counter at 1 lap with the same last-lap time, so counter and callback
            // describe the same lap.
            _supervisor.OnFrame(Frame(0, 0));
            _capture.Send("lap_completed_raw", new { carIndex = 0, lapTimeMs = 90_000, lapCountRaw = 1, validRaw = true, cutsRaw = 0, observed = new { isLastLapValid = true } });
            _supervisor.OnFrame(Frame(1, 90_000));
            var epoch = Guid.NewGuid();
            var qpc = Stopwatch.GetTimestamp();
            // The aggregate repeats the given temperature in each of its four value slots, and its
            // QPC range ends at the current tick.
            var ambient = new AcConditionSignalAggregate("ambient", "ac.physics", "celsius", AcSignalValueKind.Number, ambientCelsius, ambientCelsius,
                ambientCelsius, ambientCelsius, null, null, false, false, 100, 0, qpc - 1000, qpc, false, default, 100, 0, 0, 0, true);
            // 100 samples across the lap: DistanceNorm runs from 0 to 0.99 and DistanceMeters from
            // 0 to 3960, and CurrentLapTimeMs reaches 89 100, under the 90 000 ms lap time.
            var frames = Enumerable.Range(0, 100).Select(index => new TelemetryFrameSlim
            {
                SpeedKmh = 100 + index, Throttle = 1, Gear = 4, Rpm = 7000, DistanceNorm = index / 100f, DistanceMeters = index * 40f,
                CurrentLapTimeMs = index * 900, TyreTemps = new float[4], TyrePressures = new float[4]
            }).ToList();
            // Lap 1 of 90 000 ms with three 30 000 ms sectors that sum to the lap time, carrying
            // the ambient evidence and one source epoch.
            _laps.Close(new ClosedLapCapture(1, 90_000, [30_000, 30_000, 30_000], frames, 0, null!,
                new AcConditionSessionEvidence([ambient], [epoch], [], false, false, true)));
        }

        /// <summary>
        /// Builds the shared-memory view of a frame; the condition slice's counter is laps + 1, so
        /// it advances between the two frames.
        /// </summary>
        private static TelemetryFrame Frame(int laps, int lastLapMs) => new()
        {
            LapCount = laps, LastLapTimeMs = lastLapMs, CarId = "ks_car", TrackId = "ks_track", LayoutId = "gp",
            AcConditions = new AcConditionFrameSlice(Guid.Parse("7d1c1c0e-0000-4000-8000-000000000001"), laps + 1, Stopwatch.GetTimestamp(), true, false, [], [])
        };

        public Task<CompetitiveLapFileRecord?> WaitForCommittedLapAsync() =>
            WaitAsync(async () => (await Store.ListCompetitiveLapFilesAsync(AttemptId)).FirstOrDefault());

        /// <summary>
        /// Returns the first non-null probe result, or null after 200 tries 25 ms apart (about five
        /// seconds plus probe time). The class constraint lets null mean "not ready yet".
        /// </summary>
        public async Task<T?> WaitAsync<T>(Func<Task<T?>> probe) where T : class
        {
            for (var attempt = 0; attempt < 200; attempt++)
            {
                if (await probe() is { } value) return value;
                await Task.Delay(25);
            }
            return null;
        }

        /// <summary>
        /// Reads pending operations straight from the outbox database, and returns an empty list
        /// without creating the file if it doesn't exist yet.
        /// </summary>
        public async Task<IReadOnlyList<LocalActionOutbox.PendingOperation>> OutboxAsync()
        {
            var path = CompetitionPaths.OutboxDatabase(Root);
            if (!File.Exists(path)) return [];
            await using var db = new SqliteConnection($"Data Source={path}");
            await db.OpenAsync();
            // The writer is initialized on this connection before listing, and results are
            // filtered to this account and the challenge submission kind.
            await LocalActionOutbox.InitializeWriterAsync(db);
            return await LocalActionOutbox.ListOperationsAsync(db, Account, ChallengeSubmissionCoordinator.OperationKind);
        }

        public async Task ExitGameAsync()
        {
            // The flag is cleared first so that the poll sees the game as gone; the expected
            // response is that the capture source detaches.
            _gameRunning = false;
            await _supervisor.PollOnceAsync();
            Assert.Null(_capture.Attached);
        }

        /// <summary>
        /// Builds a new service per call over the same outbox, session file, account and backend,
        /// limited to challenge submission operations and exporting into the root's export
        /// directory.
        /// </summary>
        public ChallengeLapTransferService TransferWorker() => new(
            new ArtifactTransferOptions(CompetitionPaths.OutboxDatabase(Root), Path.Combine(Root, "session.txt"), Account, _backend.Origin,
                [ChallengeSubmissionCoordinator.OperationKind]),
            Store, new HttpChallengeTransferTransport(_backend.Http, _backend.Origin), CompetitionPaths.ExportDirectory(Root));

        public async ValueTask DisposeAsync()
        {
            // The supervisor is stopped before the backend it talks to is disposed.
            _gameRunning = false;
            await _supervisor.StopAsync(CancellationToken.None);
            await _backend.DisposeAsync();
            // Pooled SQLite connections keep the database files open, which would block deleting
            // the root.
            SqliteConnection.ClearAllPools();
            // A failed delete leaves the temp directory behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
