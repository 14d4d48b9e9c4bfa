using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Backend;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Coverage;
using SeldeVel.Shared.Telemetry.Storage;
using SeldeVel.TransferWorker;

namespace SeldeVel.Tests;

public sealed class CompetitionTests
{
    [Fact]
    public async Task AClosedLapOfTheAttemptIsCommittedQueuedAndAcceptedByTheTransferWorker()
    {
        await using var attempt = await AttemptFixture.StartAsync();
        await attempt.DriveLapAsync(ambientCelsius: 25);

        var file = await attempt.WaitForCommittedLapAsync();
        Assert.NotNull(file);
        Assert.True(File.Exists(Path.Combine(attempt.Root, file!.RelativePath)));
        Assert.Single(await attempt.OutboxAsync());

        await attempt.ExitGameAsync();
        Assert.Equal(1, attempt.Helper.Starts);

        var run = await attempt.TransferWorker().RunOnceAsync();
        Assert.Equal(1, run.Completed);
        Assert.Empty(await attempt.OutboxAsync());
        Assert.Contains(await attempt.Store.ListCompetitiveCandidatesAsync(attempt.AttemptId),
            item => item.LapId == file.LapId && item.State == CompetitiveCandidateState.Admitted);
    }

    [Fact]
    public async Task ALapThatBreaksACompetitiveConditionInvalidatesTheAttempt()
    {
        await using var attempt = await AttemptFixture.StartAsync();
        await attempt.DriveLapAsync(ambientCelsius: 31);

        var stored = await attempt.WaitAsync(async () => await attempt.Store.GetCompetitiveAttemptAsync(attempt.AttemptId) is { Phase: "terminated" } record ? record : null);
        Assert.Equal("attempt_invalidated", stored!.TerminalReason);
        Assert.Empty(await attempt.Store.ListCompetitiveLapFilesAsync(attempt.AttemptId));
        Assert.Empty(await attempt.OutboxAsync());
    }

    [Fact]
    public async Task ATimeAnchorTickAgainstTheServiceStoresItsRecord()
    {
        await using var backend = await Backend.StartAsync();
        var root = TempRoot();
        var account = Guid.NewGuid();
        var attemptId = Guid.NewGuid();
        var store = new LapTelemetryStore(root);
        var journal = await AttemptJournal.OpenAsync(store, new AttemptJournalContext(attemptId, 0, Guid.NewGuid(),
            JsonSerializer.SerializeToElement(new { boot = 1 }), Stopwatch.Frequency), Stopwatch.GetTimestamp);
        await using var anchors = new TimeAnchorService(attemptId, account, "nonce-1", backend.Origin,
            new TimeAnchorPolicy(60_000, 100, 1_000, 5_000, true, true, true, true, true), Clock(), Guid.NewGuid(),
            new HttpAnchorTransport(backend.Http), new FixedSession(new LocalSession(account, Token(account))),
            Stopwatch.GetTimestamp, Stopwatch.Frequency, () => Environment.TickCount64, journal, new LapTelemetryAnchorStore(store));

        anchors.Start();
        var tick = await anchors.TickAsync();

        Assert.Equal(AnchorOutcome.Recorded, tick.Outcome);
        var record = Assert.Single(await store.ListAttemptTimeAnchorsAsync(attemptId));
        Assert.Equal(Assert.Single(anchors.Anchors).AnchorId, record.AnchorId);
        Assert.Equal(nameof(AnchorTrigger.AttemptStart), record.Trigger);
    }

    [Fact]
    public async Task TheAnchorTransportTellsAConflictingReplayAndAMissingSessionApart()
    {
        await using var backend = await Backend.StartAsync();
        var account = Guid.NewGuid();
        var attemptId = Guid.NewGuid();
        var transport = new HttpAnchorTransport(backend.Http);
        var request = new AnchorWireRequest(Guid.NewGuid(), "nonce-1", "100");

        var first = await transport.PostAsync(backend.Origin, attemptId, Token(account), request, TimeSpan.FromSeconds(5), default);
        var replay = await transport.PostAsync(backend.Origin, attemptId, Token(account), request, TimeSpan.FromSeconds(5), default);
        var conflict = await transport.PostAsync(backend.Origin, attemptId, Token(account), request with { Q0 = "200" }, TimeSpan.FromSeconds(5), default);
        var unauthorized = await transport.PostAsync(backend.Origin, attemptId, "not-a-token", request, TimeSpan.FromSeconds(5), default);

        Assert.Equal(AnchorTransportStatus.Ok, first.Status);
        Assert.Equal(first.AnchorId, replay.AnchorId);
        Assert.Equal(AnchorTransportStatus.IdempotencyConflict, conflict.Status);
        Assert.Equal(AnchorTransportStatus.Unauthorized, unauthorized.Status);
    }

    [Fact]
    public void ALapIsCompetitiveOnlyWhileTheAttemptRunsAndItsFinishIsProvenBeforeTheClose()
    {
        var closes = DateTimeOffset.UtcNow;
        var lifecycle = new AttemptLifecycle(AgentAuthorizationBundle.TryParse(BundleJson(Guid.NewGuid(), "http://127.0.0.1:1", closes, 25))!);
        LapTimeEvidence Finish(TimeSpan earliest, TimeSpan latest) => new(default, "r", "clock-1", Guid.NewGuid(), [],
            (closes + earliest).UtcTicks.ToString(), (closes + earliest).UtcTicks.ToString(), (closes + latest).UtcTicks.ToString(), []);

        Assert.Equal(LapDispositionKind.Competitive, lifecycle.ClassifyLap(Finish(TimeSpan.FromSeconds(-9), TimeSpan.FromSeconds(-1))).Kind);
        Assert.Equal(LapDispositionKind.Personal, lifecycle.ClassifyLap(Finish(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2))).Kind);
        Assert.Equal(LapDispositionKind.NotEligible, lifecycle.ClassifyLap(Finish(TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1))).Kind);
        Assert.Equal(new[] { "anchor_too_old" }, lifecycle.ClassifyLap(new LapTimeEvidence(default, "r", "clock-1", null, [], null, null, null, ["anchor_too_old"])).Reasons);

        var close = lifecycle.CloseCompetition(AttemptCloseReason.Deadline);
        Assert.Equal(new[] { AttemptLifecycleAction.EvaluateAndPublishCandidate, AttemptLifecycleAction.ActivateTransferHelper }, close.Actions);
        Assert.Equal(LapDispositionKind.Personal, lifecycle.ClassifyLap(Finish(TimeSpan.FromSeconds(-9), TimeSpan.FromSeconds(-1))).Kind);
        var exit = lifecycle.Exit();
        Assert.True(exit.Accepted);
        Assert.DoesNotContain(AttemptLifecycleAction.EvaluateAndPublishCandidate, exit.Actions);
        Assert.False(lifecycle.Invalidate().Accepted);
    }

    // ---------------------------------------------------------------------------------------------

    private static string TempRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "seldevel-competition-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    private static string Token(Guid account)
    {
        static string Part(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{Part(new { alg = "none" })}.{Part(new { sub = account.ToString("D") })}.sig";
    }

    private static AttemptClockModel Clock() =>
        new("clock-1", AttemptClockModel.SchemaId, AttemptClockModel.AlgorithmId, 100, 10_000, 5_000, 600_000, 10_000);

    private static string Hex(string seed) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();

    /// <summary>An authorization bundle whose capability profile the resolver qualifies for the builds below.</summary>
    private static JsonElement BundleJson(Guid attemptId, string origin, DateTimeOffset closesAt, int ambientTarget)
    {
        var frequency = Stopwatch.Frequency;
        var bundle = new JsonObject
        {
            ["schema"] = AgentAuthorizationBundle.SchemaName,
            ["authorizationId"] = Guid.NewGuid().ToString("D"),
            ["attemptId"] = attemptId.ToString("D"),
            ["participantGeneration"] = 0,
            ["challengeId"] = Guid.NewGuid().ToString("D"),
            ["challengeRuleVersionId"] = Guid.NewGuid().ToString("D"),
            ["rulesDigest"] = Hex("rules"),
            ["rule"] = new JsonObject
            {
                ["coveragePolicy"] = new JsonObject { ["channels"] = new JsonArray(new JsonObject { ["channelId"] = "speed", ["unit"] = "km/h", ["source"] = "ac.shared_memory" }) },
                ["conditions"] = new JsonObject { ["values"] = new JsonArray(new JsonObject { ["conditionId"] = "ambient", ["value"] = new JsonObject { ["mantissa"] = ambientTarget.ToString(), ["decimalPlaces"] = "0" } }) }
            },
            ["capabilityProfileId"] = Guid.NewGuid().ToString("D"),
            ["capabilityProfileRevision"] = 1,
            ["capabilityProfileDigest"] = Hex("profile"),
            ["capabilityProfileStatus"] = "QUALIFIED",
            ["capabilityProfile"] = new JsonObject
            {
                ["observationPolicy"] = new JsonObject
                {
                    ["setupCapture"] = new JsonObject { ["schema"] = "seldevel.setup-capture-policy.v1", ["maxChangesPerLap"] = "100",
                        ["properties"] = new JsonArray(new JsonObject { ["propertyId"] = "BRAKE_BIAS", ["unit"] = "ratio", ["observationMode"] = "QualifiedEventStream" }) },
                    ["eligibility"] = new JsonObject { ["schema"] = "seldevel.ac-eligibility.v1",
                        ["validityRules"] = new JsonArray(new JsonObject { ["signalId"] = "lap_valid", ["source"] = "CallbackValidRaw", ["required"] = true, ["validValues"] = new JsonArray(true), ["invalidValues"] = new JsonArray(false) }),
                        ["conditionRules"] = new JsonArray(new JsonObject { ["conditionId"] = "ambient", ["tolerance"] = new JsonObject { ["mantissa"] = "1", ["decimalPlaces"] = "0" },
                            ["requiredPhases"] = new JsonArray("Open", "Close"), ["requiresExhaustiveHistory"] = false }) },
                    ["setupReproduction"] = new JsonObject { ["schema"] = "seldevel.ac-setup-reproduction.v1", ["codecVersion"] = "ac-mapped-setup-v1",
                        ["mappings"] = new JsonArray(), ["publicCopyExclusions"] = new JsonArray(), ["carIds"] = new JsonArray("ks_car") },
                    ["coverage"] = new JsonObject { ["schema"] = "seldevel.coverage-cadence.v1", ["qpcFrequency"] = frequency.ToString(),
                        ["expectedSampleIntervalQpcTicks"] = (frequency / 60).ToString(), ["gapThresholdQpcTicks"] = (frequency / 4).ToString() },
                    ["timeAnchors"] = new JsonObject { ["schema"] = "seldevel.time-anchor-policy.v1", ["intervalMs"] = "60000", ["retryMinimumMs"] = "100",
                        ["retryMaximumMs"] = "1000", ["requestTimeoutMs"] = "5000", ["anchorOnAttemptStart"] = true, ["anchorOnSourceEpochChange"] = true,
                        ["anchorOnResume"] = true, ["anchorOnReconnect"] = true, ["anchorBeforeCandidateCommitWhenStale"] = true }
                },
                ["acBuilds"] = new JsonArray("1.16.4"),
                ["cspVersions"] = new JsonArray("0.2.3"),
                ["cspBuilds"] = new JsonArray("3000"),
                ["requiredSetupProperties"] = new JsonArray(new JsonObject { ["propertyId"] = "BRAKE_BIAS", ["source"] = "csp.effective_controls" }),
                ["conditionRules"] = new JsonArray(new JsonObject { ["conditionId"] = "ambient", ["unit"] = "celsius", ["source"] = "ac.physics" }),
                ["setupCodecId"] = "ac-mapped-setup-v1",
                ["protocolLimits"] = new JsonObject { ["schema"] = "seldevel.csp-protocol-limits.v1", ["maxHelloBytes"] = 4096, ["maxEnvelopeBytes"] = 65536,
                    ["maxJsonDepth"] = 16, ["maxQueuedBytes"] = 1048576, ["maxQueuedMessages"] = 1024, ["maxSetupBytes"] = 32768, ["maxDiagnosticsPerAttempt"] = 64 },
                ["clockModelId"] = "clock-1",
                ["clockErrorModel"] = new JsonObject { ["schema"] = AttemptClockModel.SchemaId, ["algorithm"] = AttemptClockModel.AlgorithmId, ["maxAbsRateErrorPpm"] = "100",
                    ["resolutionMarginUtcTicks"] = "10000", ["maxAnchorRoundTripMs"] = "5000", ["maxAnchorAgeMs"] = "600000", ["sourceToQpcCorrespondenceMarginUtcTicks"] = "10000" },
                ["validityAdapterId"] = "csp-lap-valid-v1",
                ["requiredChannels"] = new JsonArray(new JsonObject { ["channelId"] = "speed" })
            },
            ["manifestId"] = Guid.NewGuid().ToString("D"),
            ["manifestDigest"] = Hex("manifest"),
            ["manifest"] = new JsonObject { ["carId"] = "ks_car", ["trackId"] = "ks_track", ["layoutId"] = "gp", ["acContentVersion"] = "1" },
            ["nonce"] = "nonce-" + attemptId.ToString("N"),
            ["authorizedAtUtc"] = closesAt.AddHours(-2).ToString("O"),
            ["closesAtUtc"] = closesAt.ToString("O"),
            ["receiveUntilUtc"] = closesAt.AddHours(1).ToString("O"),
            ["serviceOrigin"] = origin,
            ["authorizationDigest"] = new string('0', 64)
        };
        bundle["authorizationDigest"] = AgentAuthorizationBundle.ComputeDigest(JsonSerializer.SerializeToElement(bundle));
        return JsonSerializer.SerializeToElement(bundle);
    }

    private sealed class FixedSession(LocalSession session) : ILocalSessionSource
    {
        public LocalSession? Read() => session;
    }

    private sealed class NoResume : IDisposable
    {
        public void Dispose() { }
    }

    private sealed class CountingLauncher : ITransferHelperLauncher
    {
        public int Starts;
        public bool TryStart() { Interlocked.Increment(ref Starts); return true; }
    }

    private sealed class FakeCapture : ICompetitionCaptureSource
    {
        public event Action<CspCompetitionObservation>? CompetitionObservation;
        public Guid? Attached { get; private set; }

        public Task<CspCompetitionDescriptorV1> AttachCompetitionAsync(Guid attemptId, Guid profileId, BootstrapProtocolLimitsV1 profileLimits, CancellationToken cancellationToken = default)
        {
            Attached = attemptId;
            return Task.FromResult(new CspCompetitionDescriptorV1("seldevel-csp-competition-endpoint", 1, 1, attemptId, profileId,
                "session-nonce", "ws://127.0.0.1:1/", "X-Token", "token", profileLimits));
        }

        public Task DetachCompetitionAsync() { Attached = null; return Task.CompletedTask; }

        public void Send(string type, object payload) => CompetitionObservation?.Invoke(new CspCompetitionObservation(type, "app-epoch-1",
            Interlocked.Increment(ref _sequence), Stopwatch.GetTimestamp(), JsonSerializer.SerializeToUtf8Bytes(new { type, payload })));

        private long _sequence;
    }

    private sealed class FakeLaps : IClosedLapSource
    {
        public event Action<ClosedLapCapture>? CompetitiveLapClosed;
        public LapCoverageConfig? Coverage { get; private set; }
        public void ConfigureCompetitiveCoverage(LapCoverageConfig config) => Coverage = config;
        public void Close(ClosedLapCapture lap) => CompetitiveLapClosed?.Invoke(lap);
    }

    private sealed class Backend : IAsyncDisposable
    {
        private WebApplication _app = null!;
        public string Origin { get; private set; } = "";
        public HttpClient Http { get; } = new();

        public static async Task<Backend> StartAsync()
        {
            var backend = new Backend { _app = BackendApp.Build(["--urls", "http://127.0.0.1:0"]) };
            await backend._app.StartAsync();
            backend.Origin = ApiServiceOrigin.Normalize(backend._app.Urls.First());
            return backend;
        }

        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            await _app.DisposeAsync();
        }
    }

    /// <summary>A started challenge launch supervised by the Agent's own supervisor against the backend stand-in.</summary>
    private sealed class AttemptFixture : IAsyncDisposable
    {
        private Backend _backend = null!;
        private FakeCapture _capture = null!;
        private FakeLaps _laps = null!;
        private CompetitiveAttemptSupervisor _supervisor = null!;
        private bool _gameRunning = true;
        public string Root { get; private set; } = "";
        public Guid Account { get; } = Guid.NewGuid();
        public Guid AttemptId { get; } = Guid.NewGuid();
        public CountingLauncher Helper { get; } = new();
        public LapTelemetryStore Store { get; private set; } = null!;

        public static async Task<AttemptFixture> StartAsync()
        {
            var fixture = new AttemptFixture { Root = TempRoot(), _backend = await Backend.StartAsync(), _capture = new FakeCapture(), _laps = new FakeLaps() };
            fixture.Store = new LapTelemetryStore(fixture.Root);
            await File.WriteAllTextAsync(Path.Combine(fixture.Root, "session.txt"), Token(fixture.Account));
            var launchId = Guid.NewGuid();
            var launchDirectory = Path.Combine(fixture.Root, "challenge-launches", launchId.ToString("N"));
            var document = CompetitiveAuthorizationDocument.Create(launchId, fixture.Account,
                BundleJson(fixture.AttemptId, fixture._backend.Origin, DateTimeOffset.UtcNow.AddHours(1), 25));
            var digest = await CompetitiveAuthorizationFile.WriteAsync(launchDirectory, document);
            await File.WriteAllTextAsync(Path.Combine(launchDirectory, CompetitiveAttemptSupervisor.LaunchJournalFileName), JsonSerializer.Serialize(new
            {
                launchId, attemptId = fixture.AttemptId, ownerUserId = fixture.Account, status = LaunchJournalView.ProcessStartedStatus,
                authorizationDigest = digest,
                processBinding = new { processId = Environment.ProcessId, executablePath = "/games/ac/acs.exe", startedAtUtc = DateTimeOffset.UtcNow }
            }));
            var session = new FixedSession(new LocalSession(fixture.Account, Token(fixture.Account)));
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
            await fixture._supervisor.PollOnceAsync();
            Assert.Equal(fixture.AttemptId, fixture._capture.Attached);
            Assert.NotNull(fixture._laps.Coverage);
            await fixture.WaitAsync(async () => (await fixture.Store.ListAttemptTimeAnchorsAsync(fixture.AttemptId)).FirstOrDefault());
            return fixture;
        }

        /// <summary>One lap of AC: the shared-memory lap counter, CSP's lap callback and the recorder's closed lap.</summary>
        public async Task DriveLapAsync(int ambientCelsius)
        {
            await Task.Delay(20);
            _supervisor.OnFrame(Frame(0, 0));
            _capture.Send("lap_completed_raw", new { carIndex = 0, lapTimeMs = 90_000, lapCountRaw = 1, validRaw = true, cutsRaw = 0, observed = new { isLastLapValid = true } });
            _supervisor.OnFrame(Frame(1, 90_000));
            var epoch = Guid.NewGuid();
            var qpc = Stopwatch.GetTimestamp();
            var ambient = new AcConditionSignalAggregate("ambient", "ac.physics", "celsius", AcSignalValueKind.Number, ambientCelsius, ambientCelsius,
                ambientCelsius, ambientCelsius, null, null, false, false, 100, 0, qpc - 1000, qpc, false, default, 100, 0, 0, 0, true);
            var frames = Enumerable.Range(0, 100).Select(index => new TelemetryFrameSlim
            {
                SpeedKmh = 100 + index, Throttle = 1, Gear = 4, Rpm = 7000, DistanceNorm = index / 100f, DistanceMeters = index * 40f,
                CurrentLapTimeMs = index * 900, TyreTemps = new float[4], TyrePressures = new float[4]
            }).ToList();
            _laps.Close(new ClosedLapCapture(1, 90_000, [30_000, 30_000, 30_000], frames, 0, null!,
                new AcConditionSessionEvidence([ambient], [epoch], [], false, false, true)));
        }

        private static TelemetryFrame Frame(int laps, int lastLapMs) => new()
        {
            LapCount = laps, LastLapTimeMs = lastLapMs, CarId = "ks_car", TrackId = "ks_track", LayoutId = "gp",
            AcConditions = new AcConditionFrameSlice(Guid.Parse("7d1c1c0e-0000-4000-8000-000000000001"), laps + 1, Stopwatch.GetTimestamp(), true, false, [], [])
        };

        public Task<CompetitiveLapFileRecord?> WaitForCommittedLapAsync() =>
            WaitAsync(async () => (await Store.ListCompetitiveLapFilesAsync(AttemptId)).FirstOrDefault());

        public async Task<T?> WaitAsync<T>(Func<Task<T?>> probe) where T : class
        {
            for (var attempt = 0; attempt < 200; attempt++)
            {
                if (await probe() is { } value) return value;
                await Task.Delay(25);
            }
            return null;
        }

        public async Task<IReadOnlyList<LocalActionOutbox.PendingOperation>> OutboxAsync()
        {
            var path = CompetitionPaths.OutboxDatabase(Root);
            if (!File.Exists(path)) return [];
            await using var db = new SqliteConnection($"Data Source={path}");
            await db.OpenAsync();
            await LocalActionOutbox.InitializeWriterAsync(db);
            return await LocalActionOutbox.ListOperationsAsync(db, Account, ChallengeSubmissionCoordinator.OperationKind);
        }

        public async Task ExitGameAsync()
        {
            _gameRunning = false;
            await _supervisor.PollOnceAsync();
            Assert.Null(_capture.Attached);
        }

        public ChallengeLapTransferService TransferWorker() => new(
            new ArtifactTransferOptions(CompetitionPaths.OutboxDatabase(Root), Path.Combine(Root, "session.txt"), Account, _backend.Origin,
                [ChallengeSubmissionCoordinator.OperationKind]),
            Store, new HttpChallengeTransferTransport(_backend.Http, _backend.Origin), CompetitionPaths.ExportDirectory(Root));

        public async ValueTask DisposeAsync()
        {
            _gameRunning = false;
            await _supervisor.StopAsync(CancellationToken.None);
            await _backend.DisposeAsync();
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
