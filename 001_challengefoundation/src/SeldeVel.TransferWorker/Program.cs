/*
 * Runs a single transfer worker for one channel root until a shutdown signal arrives. Main
 * validates --root, takes the channel lease and builds the transfer service from settings and the
 * saved session. It then calls RunOnceAsync repeatedly. A background task polls the shutdown
 * signal and cancels the shared token, which ends both the run loop and any pending delay.
 */
namespace SeldeVel.TransferWorker;

using System.IO;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

// Channel-scoped worker: --root names the competition channel directory; every resource path
// (outbox database, session, export) is derived from that root alone. Lease acquisition is
// non-blocking; a held lease means another process already owns the work.
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var rootIndex = Array.IndexOf(args, "--root");
        // Exit code 2 covers a missing --root, --root as the last argument, or a relative path
        // such as "data/channel".
        if (rootIndex < 0 || rootIndex + 1 >= args.Length || !Path.IsPathFullyQualified(args[rootIndex + 1]))
        {
            return 2;
        }

        var root = args[rootIndex + 1];
        using var lease = TransferWorkerLease.TryAcquire(root);
        if (lease is null)
        {
            return 0; // Another process owns this channel.
        }

        var scope = TransferWorkerLauncher.StableScope(root);
        using var shutdown = new TransferWorkerShutdownSignal(scope);
        // Reset runs before any polling, so only requests made after this point are observed by
        // the loops below.
        shutdown.Reset();
        var service = TryCreateService(root);
        if (service is null)
        {
            // Without a usable service the process keeps the lease and idles, checking shutdown
            // every 250 ms, then exits with 0.
            while (!shutdown.IsRequested)
            {
                await Task.Delay(250).ConfigureAwait(false);
            }

            return 0;
        }

        using var cancellation = new CancellationTokenSource();
        // Turns the polled shutdown signal into cancellation of the token shared by RunOnceAsync
        // and the 5-second wait.
        _ = Task.Run(async () =>
        {
            while (!shutdown.IsRequested)
            {
                await Task.Delay(250).ConfigureAwait(false);
            }

            cancellation.Cancel();
        });
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                var run = await service.RunOnceAsync(cancellation.Token).ConfigureAwait(false);
                if (!run.ShouldContinue)
                {
                    break;
                }

                // The run loop waits 5 seconds only when laps were deferred; otherwise the next
                // pass starts at once. A cancellation during the wait ends the loop through the
                // catch below.
                if (run.Deferred > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellation.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        return 0;
    }

    // Returns null when the backend URL cannot be normalized or the session is missing,
    // unreadable or carries no subject.
    private static ChallengeLapTransferService? TryCreateService(string root)
    {
        if (!LocalAppSettings.TryNormalizeBackendUrl(LocalAppSettings.ReadBackendUrl(), out var origin))
        {
            return null;
        }

        var sessionPath = Path.Combine(root, "session.txt");
        string? token;
        try
        {
            token = SessionTokenStore.TryRead(sessionPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // The JWT subject becomes AccountId, which ProcessAsync compares with each attempt's
        // account.
        if (token is null || !ArtifactTransferService.TryReadJwtSubject(token, out var subject))
        {
            return null;
        }

        var options = new ArtifactTransferOptions(
            DatabasePath: CompetitionPaths.OutboxDatabase(root),
            SessionPath: sessionPath,
            AccountId: subject,
            ServiceOrigin: origin,
            SupportedActionTypes: new[] { Shared.Challenges.ChallengeSubmissionCoordinator.OperationKind });
        // The 10-minute timeout covers each whole request, including streaming an upload body.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        return new ChallengeLapTransferService(
            options,
            new Shared.Telemetry.Storage.LapTelemetryStore(root),
            new HttpChallengeTransferTransport(client, origin),
            CompetitionPaths.ExportDirectory(root));
    }
}
