/*
 * Exercises challenge launches. ChallengeLaunchService writes prepared config files over the
 * driver's and keeps a journal and an authorization file in a per-launch directory under
 * challenge-launches. It restores the files when the bound process exits or during recovery. The
 * first test runs one CompetitiveAttemptSupervisor pass per PollOnceAsync call, with capture
 * attached while the game lives and detached after it exits. The second covers an open launch
 * blocking the next, recovery keeping a file the driver edited, and an abort while the game runs.
 * The last checks the content scanner's codes for each manifest entry.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SeldeVel.Agent.Telemetry;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Tests;

/// <summary>The Client's challenge launch (linked from 004) against the Agent's competitive supervisor.</summary>
public sealed partial class CompetitionTests
{
    [Fact]
    public async Task TheClientsChallengeLaunchIsSupervisedByTheAgentAndItsConfigurationComesBackWhenTheGameExits()
    {
        await using var backend = await Backend.StartAsync();
        var root = TempRoot();
        var launchRoot = Path.Combine(root, "challenge-launches");
        var (account, attemptId, launchId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var cfg = Directory.CreateDirectory(Path.Combine(root, "cfg")).FullName;
        var raceIni = Path.Combine(cfg, "race.ini");
        var assistsIni = Path.Combine(cfg, "assists.ini");
        await File.WriteAllTextAsync(raceIni, "[RACE]\nMODEL=mine\n");
        // A real running process supplies the id and executable path that the launch is bound to.
        using var game = Process.Start(new ProcessStartInfo("sleep", "30"))!;
        var launches = new ChallengeLaunchService(launchRoot);

        // The first callback tells whether the game already runs (false here); the second returns
        // the binding of the started process, read from the sleep process.
        var launched = await launches.PrepareAndLaunchAsync(
            new ChallengeLaunchRequest(launchId, attemptId, account, cfg,
                [new ChallengePreparedFile(raceIni, "[RACE]\nMODEL=ks_car\n"u8.ToArray()), new ChallengePreparedFile(assistsIni, "[ASSISTS]\nABS=0\n"u8.ToArray())],
                CompetitiveAuthorizationDocument.Create(launchId, account, BundleJson(attemptId, backend.Origin, DateTimeOffset.UtcNow.AddHours(1), 25))),
            () => false,
            () => new ChallengeProcessBinding(game.Id, game.MainModule!.FileName, DateTimeOffset.UtcNow));

        Assert.Equal(ChallengeLaunchStatus.ProcessStarted, launched.Status);
        // The prepared race.ini has now replaced the driver's MODEL=mine.
        Assert.Equal("[RACE]\nMODEL=ks_car\n", await File.ReadAllTextAsync(raceIni));
        var capture = new FakeCapture();
        // The process check compares the bound process's current image path with the recorded
        // executable path, ignoring case. The identity carries the same account and origin as the
        // authorization document.
        var supervisor = new CompetitiveAttemptSupervisor(
            new CompetitiveSupervisorOptions(launchRoot, root, TimeSpan.FromMilliseconds(50)),
            new CompetitiveSupervisorDependencies(
                () => new CompetitionIdentity(account, backend.Origin),
                launch => string.Equals(BoundProcessIdentity.ImagePath(launch.ProcessId), launch.ExecutablePath, StringComparison.OrdinalIgnoreCase),
                () => DateTimeOffset.UtcNow, Stopwatch.GetTimestamp, Stopwatch.Frequency, new CountingLauncher(),
                _ => new ObservedBuilds("1.16.4", "0.2.3", "3000"),
                context => new TimeAnchorService(context.AttemptId, context.OwnerUserId, context.Nonce, context.ServiceOrigin, context.Policy,
                    context.Clock, context.InitialEpoch, new HttpAnchorTransport(backend.Http), new FixedSession(new LocalSession(account, Token(account))),
                    context.Qpc, context.QpcFrequency, () => Environment.TickCount64, context.Journal, context.AnchorStore),
                _ => new NoResume(),
                "test-agent"),
            capture, new FakeLaps(), NullLogger<CompetitiveAttemptSupervisor>.Instance);
        try
        {
            // With the game alive, one pass must reject nothing and attach capture to the launch's
            // attempt.
            await supervisor.PollOnceAsync();
            Assert.Empty(supervisor.Rejections);
            Assert.Equal(attemptId, capture.Attached);

            // Restoration starts before the kill so it is already waiting on the exit; WaitAsync
            // bounds it to 10 seconds.
            var restored = launches.RestoreWhenProcessExitsAsync(launched);
            game.Kill();
            await game.WaitForExitAsync();
            await restored.WaitAsync(TimeSpan.FromSeconds(10));
            // The second pass finds the bound process gone and detaches capture.
            await supervisor.PollOnceAsync();

            Assert.Null(capture.Attached);
            Assert.Equal("[RACE]\nMODEL=mine\n", await File.ReadAllTextAsync(raceIni));
            // assists.ini did not exist before the launch, so restoring removes it instead of
            // keeping the prepared copy.
            Assert.False(File.Exists(assistsIni));
            // The launch's directory is named by its id as 32 hex digits without hyphens ("N"
            // format).
            var directory = Path.Combine(launchRoot, launchId.ToString("N"));
            Assert.False(File.Exists(CompetitiveAuthorizationFile.PathFor(directory)));
            Assert.Equal("RESTORED", LaunchJournalView.TryRead(Path.Combine(directory, CompetitiveAttemptSupervisor.LaunchJournalFileName))!.Status);
        }
        finally
        {
            await supervisor.StopAsync(CancellationToken.None);
            // Pooled SQLite connections hold file handles open, so the pools are cleared before
            // deleting; any IOException that remains is ignored.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task AnOpenChallengeLaunchBlocksTheNextIsRestoredAtTheNextStartAndKeepsWhatTheDriverChanged()
    {
        var root = TempRoot();
        var cfg = Directory.CreateDirectory(Path.Combine(root, "cfg")).FullName;
        var raceIni = Path.Combine(cfg, "race.ini");
        var videoIni = Path.Combine(cfg, "video.ini");
        await File.WriteAllTextAsync(raceIni, "original race");
        await File.WriteAllTextAsync(videoIni, "original video");
        var launches = new ChallengeLaunchService(Path.Combine(root, "challenge-launches"));
        var account = Guid.NewGuid();
        ChallengeLaunchRequest Request()
        {
            // Each request gets fresh launch and attempt ids but the same account, config folder
            // and prepared files.
            var launchId = Guid.NewGuid();
            var attemptId = Guid.NewGuid();
            return new ChallengeLaunchRequest(launchId, attemptId, account, cfg,
                [new ChallengePreparedFile(raceIni, "prepared race"u8.ToArray()), new ChallengePreparedFile(videoIni, "prepared video"u8.ToArray())],
                CompetitiveAuthorizationDocument.Create(launchId, account, BundleJson(attemptId, "http://127.0.0.1:1", DateTimeOffset.UtcNow.AddHours(1), 25)));
        }

        // The Client stops while the game runs: the journal stays open, bound to a process that is gone.
        using (var exited = Process.Start(new ProcessStartInfo("true"))!)
        {
            // The true process exits at once, so the launch is bound to a process id that no
            // longer runs.
            await exited.WaitForExitAsync();
            var open = await launches.PrepareAndLaunchAsync(Request(), () => false,
                () => new ChallengeProcessBinding(exited.Id, "/usr/bin/true", DateTimeOffset.UtcNow));
            Assert.Equal(ChallengeLaunchStatus.ProcessStarted, open.Status);
        }
        // The driver edits video.ini while the launch is still open; recovery must keep this edit.
        await File.WriteAllTextAsync(videoIni, "driver's video");
        // A second launch while the first journal is still open throws a conflict.
        await Assert.ThrowsAsync<ChallengeLaunchConflictException>(() => launches.PrepareAndLaunchAsync(Request(), () => false, () => null));

        // Recovery puts back race.ini, which still held the prepared bytes, and leaves video.ini
        // as the driver wrote it.
        await launches.RecoverAllAsync();

        Assert.Equal("original race", await File.ReadAllTextAsync(raceIni));
        Assert.Equal("driver's video", await File.ReadAllTextAsync(videoIni));
        // Single also shows that the rejected launch left no journal of its own.
        var journal = Directory.EnumerateFiles(Path.Combine(root, "challenge-launches"), ChallengeLaunchService.JournalFileName, SearchOption.AllDirectories).Single();
        // With one file changed by the driver, the journal ends as CONFLICT rather than RESTORED.
        Assert.Equal("CONFLICT", LaunchJournalView.TryRead(journal)!.Status);

        // With the game already running, a new launch aborts and leaves every file as it was.
        var aborted = await launches.PrepareAndLaunchAsync(Request(), () => true, () => throw new InvalidOperationException("not started"));
        Assert.Equal((ChallengeLaunchStatus.Aborted, "game_running"), (aborted.Status, aborted.AbortReason));
        Assert.Equal("original race", await File.ReadAllTextAsync(raceIni));
        Assert.False(File.Exists(CompetitiveAuthorizationFile.PathFor(Path.Combine(root, "challenge-launches", aborted.LaunchId.ToString("N")))));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task TheContentScanPassesOnlyWhenEveryRequiredFileHasTheManifestsSizeAndDigest()
    {
        var root = TempRoot();
        Directory.CreateDirectory(Path.Combine(root, "content", "cars", "ks_car"));
        await File.WriteAllTextAsync(Path.Combine(root, "content", "cars", "ks_car", "data.acd"), "car data");
        await File.WriteAllTextAsync(Path.Combine(root, "content", "cars", "ks_car", "skin.ini"), "skin");
        // Size is content.Length, which equals the UTF-8 byte count for these ASCII strings; the
        // digest is upper-case hex SHA-256.
        ContentManifestEntryDto Entry(string path, string content, bool required = true) => new()
        {
            RelativePath = path, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))), SizeBytes = content.Length,
            EffectClass = "physics", Required = required, SourceComponentId = "ks_car",
        };
        ContentManifestDto Manifest(params ContentManifestEntryDto[] entries) => new()
        {
            ManifestId = Guid.NewGuid(), Revision = 1, ManifestDigest = new string('a', 64), Status = "APPROVED", CarId = "ks_car", TrackId = "ks_track",
            LayoutId = "gp", AcContentVersion = "1", ContentBuildMetadata = JsonSerializer.SerializeToElement(new { }), CapabilityProfileId = Guid.NewGuid(),
            CarDataMode = "packed", Entries = entries, ClosedScopes = [], ForbiddenAlternates = [], AllowedCosmeticScopes = [], Dependencies = [], Provenance = [],
        };

        // skin.ini is on disk but unlisted, and ui.json is listed as optional but absent; neither
        // fails the scan.
        var pass = await ContentIntegrityScanner.ScanAsync(root, Manifest(Entry("content/cars/ks_car/data.acd", "car data"),
            Entry("content/cars/ks_car/ui.json", "optional", required: false)));
        // Worked cases in entry order: SKIN has the 4 bytes of skin but another digest, giving
        // DIGEST_MISMATCH. skin! has 5 bytes against 4 on disk, giving SIZE_MISMATCH, so size is
        // reported ahead of digest. missing.ini is required but absent, and ../outside.ini leaves
        // the root.
        var fail = await ContentIntegrityScanner.ScanAsync(root, Manifest(Entry("content/cars/ks_car/data.acd", "car data"),
            Entry("content/cars/ks_car/skin.ini", "SKIN"), Entry("content/cars/ks_car/skin.ini", "skin!"),
            Entry("content/cars/ks_car/missing.ini", "x"), Entry("../outside.ini", "x")));

        Assert.Equal(ContentIntegrityState.Pass, pass.Result);
        Assert.Equal(["MATCH", "OPTIONAL_ABSENT"], pass.EntryResults.Select(item => item.Code));
        // A single failing entry is enough to make the whole result Mismatch.
        Assert.Equal(ContentIntegrityState.Mismatch, fail.Result);
        Assert.Equal(["MATCH", "DIGEST_MISMATCH", "SIZE_MISMATCH", "MISSING", "INVALID_PATH"], fail.EntryResults.Select(item => item.Code));
        Directory.Delete(root, true);
    }
}
