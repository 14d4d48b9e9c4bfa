/*
 * Declares the four service calls the challenge transfer stages depend on, each returning an
 * ApiEnvelope, and the step values that ProcessAsync reports to its caller.
 */
using System.Text.Json;

namespace SeldeVel.TransferWorker;

public interface IChallengeTransferTransport
{
    Task<ApiEnvelope> ReserveAsync(
        string idempotencyKey,
        long sizeBytes,
        string digestSha256,
        string bearerToken,
        CancellationToken cancellationToken,
        string format = Shared.Artifacts.LapArtifactCodec.Format);

    Task<ApiEnvelope> UploadAsync(Guid artifactId, Func<Stream> content, long length, string bearerToken, CancellationToken cancellationToken);

    Task<ApiEnvelope> GetArtifactAsync(Guid artifactId, string bearerToken, CancellationToken cancellationToken);

    Task<ApiEnvelope> RegisterSubmissionAsync(Guid attemptId, string bodyJson, string bearerToken, CancellationToken cancellationToken);
}

/// <summary>
/// ProcessAsync returns Completed after completing the outbox row, Deferred while backoff is
/// pending, and Diagnostic for quarantined or unknown stages.
/// </summary>
public enum ChallengeTransferStep
{
    Completed,
    Deferred,
    Diagnostic,
    Halt
}
