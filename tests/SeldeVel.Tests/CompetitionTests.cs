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

public sealed partial class CompetitionTests
{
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

    [Fact]
    public void ALapCallbackWhosePayloadLacksAFieldIsRejectedAsInvalid()
    {
        var envelope = Encoding.UTF8.GetBytes("""{"type":"lap_completed_raw","payload":{"carIndex":0,"lapTimeMs":"fast"}}""");
        var result = new AcLapCorrelator(Guid.NewGuid()).ObserveCsp(new CspCompetitionObservation("lap_completed_raw", "app-epoch-1", 1, 1, envelope));

        Assert.Equal((AcLapCorrelationOutcome.Rejected, "CSP_LAP_PAYLOAD_INVALID"), (result.Outcome, result.Diagnostic!.Code));
    }

    [Fact]
    public async Task TwoOverlappingJournalAppendsKeepTheirClockInSequenceOrder()
    {
        var store = new LapTelemetryStore(TempRoot());
        var attemptId = Guid.NewGuid();
        AttemptJournal journal = null!;
        Task? second = null;
        long ticks = 0;
        journal = await AttemptJournal.OpenAsync(store, new AttemptJournalContext(attemptId, 0, Guid.NewGuid(),
            JsonSerializer.SerializeToElement(new { boot = "test" }), 1000), () =>
        {
            // The first append's clock read lets a second append start before the first is written.
            if (++ticks == 1) second = journal.RecordGapAsync("second");
            return ticks * 10;
        });

        await journal.RecordGapAsync("first");
        await second!;

        Assert.Equal(["10", "20"], (await store.ListAttemptJournalEventsAsync(attemptId)).Select(item => item.QpcTicks));
    }

    [Fact]
    public void CoverageConfiguredAtRestOpensAtTheLastRestingFrameBeforeTheCarMoves()
    {
        var lap = new SeldeVel.Agent.Telemetry.LapAccumulator();
        lap.ConfigureCoverage(new LapCoverageConfig([new LapCoverageChannelSpec("speed", "kmh", "ac.physics")], 10, 100));
        var epoch = Guid.NewGuid();
        foreach (var (qpc, speed) in new[] { (100L, 0f), (110L, 0f), (120L, 30f) })
            lap.Accumulate(new TelemetryFrame { SpeedKmh = speed, AcConditions = new AcConditionFrameSlice(epoch, qpc / 10, qpc, true, false, [], []) });

        Assert.Equal(110, lap.CompleteCoverage()!.OpenQpc);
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
}
