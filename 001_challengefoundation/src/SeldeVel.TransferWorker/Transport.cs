/*
 * Declares a general outbox artifact path: a source opens the committed artifact for a pending
 * operation, and a transport sends it, reporting completion, retry or unauthorized.
 */
using System.Net.Http.Headers;
using System.Text.Json;

using SeldeVel.Shared.LocalApp;
using CommittedArtifact = SeldeVel.Shared.Artifacts.ExportedLapArtifact;

namespace SeldeVel.TransferWorker;

public enum TransferOutcome
{
    Completed,
    Retry,
    Unauthorized
}

public interface ICommittedArtifactSource
{
    ValueTask<CommittedArtifact> OpenCommittedAsync(LocalActionOutbox.PendingOperation operation, CancellationToken cancellationToken);
}

public interface IArtifactTransferTransport
{
    Task<TransferOutcome> SendAsync(LocalActionOutbox.PendingOperation operation, CommittedArtifact artifact, string bearerToken, CancellationToken cancellationToken);
}
