/*
 * Runs the transfer worker end to end against an in-process backend. The test starts the backend
 * on a loopback port, points the app settings at it and builds a committed competitive lap with a
 * queued submission in a temporary channel directory. It then invokes the worker's own entry point
 * three times: while another holder owns the lease, with a session for a different account, and
 * with the matching session. A request counter on the backend shows that the first two runs sent
 * nothing and the last sent three requests, after which the outbox is empty and the candidate is
 * admitted. Because the data-directory variable is process-wide, it is restored and SQLite pools
 * are cleared before the temporary tree is deleted.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SeldeVel.Backend;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;
using SeldeVel.TransferWorker;

namespace SeldeVel.Tests;

[Collection("SELDEVEL_DATA_DIR")] // tests that set the process-wide data directory run one at a time
public sealed class TransferWorkerTests
{
    // T1: a lap committed and queued as the Agent does it is uploaded by the worker, started as its users start it.
    [Fact]
    public async Task Worker_uploads_a_queued_lap_and_records_the_admitted_decision()
    {
        var temp = Directory.CreateTempSubdirectory("seldevel-transfer-").FullName;
        var root = Path.Combine(temp, "channel");
        // The previous value is kept so the finally block can restore it for other tests in the
        // process.
        var previous = Environment.GetEnvironmentVariable(LocalAppSettings.DataDirectoryEnvironmentVariable);
        Environment.SetEnvironmentVariable(LocalAppSettings.DataDirectoryEnvironmentVariable, Directory.CreateDirectory(Path.Combine(temp, "data")).FullName);
        // Port 0 lets the operating system choose a free port; the real address is only known
        // after StartAsync.
        await using var backend = BackendApp.Build(["--urls", "http://127.0.0.1:0"]);
        var requests = 0;
        // The middleware is added before start, so it sees every request the worker makes;
        // Interlocked is used because requests run on pool threads.
        backend.Use((context, next) => { Interlocked.Increment(ref requests); return next(context); });
        try
        {
            await backend.StartAsync();
            // Single() holds because only one --urls value was given.
            var origin = backend.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
            // With $$, single braces stay literal JSON and double braces interpolate the origin.
            File.WriteAllText(LocalAppSettings.AppSettingsFilePath, $$"""{"BackendUrl":"{{origin}}","SettingsSchemaVersion":3}""");
            var account = Guid.NewGuid();
            var store = new LapTelemetryStore(root);
            var (attemptId, lapId) = await CommitAndQueueLapAsync(store, root, account, origin, lapTimeMs: 92_345);

            // Holding the lease in this process makes the worker exit with 0 without doing work;
            // the lease is released after this one statement.
            using (TransferWorkerLease.TryAcquire(root))
                Assert.Equal(0, RunWorker(root)); // another worker owns the channel
            // The token's subject differs from the account the attempt was registered with.
            File.WriteAllText(Path.Combine(root, "session.txt"), Jwt(Guid.NewGuid()));
            Assert.Equal(0, RunWorker(root)); // a session of another account
            Assert.Equal(0, requests);
            Assert.Equal(1, await OutboxCountAsync(root));

            File.WriteAllText(Path.Combine(root, "session.txt"), Jwt(account));
            Assert.Equal(0, RunWorker(root));

            Assert.Equal(3, requests); // reserve, upload, register
            Assert.Equal(0, await OutboxCountAsync(root));
            var candidate = Assert.Single(await store.ListCompetitiveCandidatesAsync(attemptId));
            Assert.Equal(CompetitiveCandidateState.Admitted, candidate.State);
            Assert.NotNull(candidate.SubmissionId);
            Assert.Equal(92_345, (await store.GetCompetitiveAttemptAsync(attemptId))!.BestAdmittedLapTimeMs);
            // The "N" format gives 32 hex digits with no hyphens, which matches the export file
            // name.
            Assert.True(File.Exists(Path.Combine(CompetitionPaths.ExportDirectory(root), lapId.ToString("N") + ".mpwlap")));
        }
        finally
        {
            Environment.SetEnvironmentVariable(LocalAppSettings.DataDirectoryEnvironmentVariable, previous);
            // Pooled SQLite connections keep file handles open, and on Windows these would make
            // the directory delete fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(temp, recursive: true);
        }
    }

    /// <summary>
    /// Calls the worker assembly's Main in-process; the string array is wrapped as the single
    /// Invoke argument and the int exit code is unboxed.
    /// </summary>
    private static int RunWorker(string root) =>
        (int)typeof(ArtifactTransferOptions).Assembly.EntryPoint!.Invoke(null, [new[] { "--root", root }])!;

    // As the Agent's competitive pipeline: attempt, committed lap with its evidence, durable candidate, submission queue.
    private static async Task<(Guid AttemptId, Guid LapId)> CommitAndQueueLapAsync(
        LapTelemetryStore store, string root, Guid account, string origin, int lapTimeMs)
    {
        var attemptId = Guid.NewGuid();
        var segmentId = Guid.NewGuid();
        var lapId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var finishTicks = now.UtcTicks.ToString();
        await store.RegisterCompetitiveAttemptAsync(new CompetitiveAttemptRecord(attemptId, 1, account, origin, "active", null!, null, null, now));
        // The derived id is embedded below as clientSubmissionId in the evidence body.
        var clientSubmissionId = ChallengeSubmissionCoordinator.DeriveId("submission", new ChallengeSubmissionCandidate(
            attemptId, segmentId, lapId, 1, lapTimeMs, finishTicks, new string('0', 64), new string('0', 64), "x", DateTimeOffset.UnixEpoch));
        var context = new CompetitiveExportContext("assetto_corsa", "ks_mazda_mx5_cup", "magione", "",
            new Dictionary<string, string>(), new Dictionary<string, string> { ["car"] = new string('a', 64) },
            new Dictionary<string, string> { ["agent"] = "1.0.0" }, "ac-extended-v1", ["speed", "throttle", "brake"], [Guid.NewGuid()], []);
        var evidence = JsonSerializer.SerializeToElement(new
        {
            schema = "seldevel.competitive-lap-evidence.v1",
            attemptId, segmentId, lapId,
            captureSequence = "1",
            exportAudit = context,
            body = new { clientSubmissionId = clientSubmissionId.ToString("D"), lap = new { lapId = lapId.ToString("D"), lapNumber = 3, lapTimeMs } },
        });
        // For frame 25, CurrentLapTimeMs is 25 * 92345 / 50 = 46172 after integer division; 49 *
        // 92345 still fits in an int.
        var frames = Enumerable.Range(0, 50).Select(index => new TelemetryFrameSlim
        {
            DistanceNorm = index / 50f, SpeedKmh = 100 + index, Throttle = 0.8f, Brake = 0, Gear = 3, Rpm = 6000,
            CurrentLapTimeMs = index * lapTimeMs / 50,
        }).ToList();
        // The receipt's CaptureSequence is carried into the candidate record.
        var receipt = await store.CommitCompetitiveLapAsync(new CompetitiveLapCommitRequest(
            Guid.NewGuid(), attemptId, 1, segmentId, lapId, 1, 3, frames, null, evidence));
        // The candidate starts as Durable, and the test expects the worker to move it to Admitted.
        await store.RegisterCompetitiveCandidateAsync(new CompetitiveCandidateRecord(
            attemptId, segmentId, lapId, receipt.CaptureSequence, lapTimeMs, finishTicks, CompetitiveCandidateState.Durable, [], null, now));
        // The folder must exist before SQLite can create the outbox file in it.
        Directory.CreateDirectory(CompetitionPaths.Directory(root));
        await using var outbox = new SqliteConnection($"Data Source={CompetitionPaths.OutboxDatabase(root)}");
        await outbox.OpenAsync();
        var coordinator = new ChallengeSubmissionCoordinator(new TransferWorkerProcessLauncher("SeldeVel.TransferWorker", root));
        // NotNull checks that the queue actually enqueued this attempt's submission.
        Assert.NotNull(await CompetitiveSubmissionQueue.EnqueueNextAsync(store, outbox, coordinator, attemptId, now));
        return (attemptId, lapId);
    }

    private static async Task<long> OutboxCountAsync(string root)
    {
        await using var outbox = new SqliteConnection($"Data Source={CompetitionPaths.OutboxDatabase(root)}");
        await outbox.OpenAsync();
        await using var command = outbox.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM LocalOperationOutbox;";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the long cast.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    private static string Jwt(Guid subject)
    {
        // Base64url encoding: padding is trimmed and + and / are replaced with - and _.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // An unsigned token with alg "none" that carries only the sub claim, which is what
        // separates the two session runs above.
        return Part("{\"alg\":\"none\"}") + "." + Part($"{{\"sub\":\"{subject:D}\"}}") + ".unsigned";
    }
}
