using System.Threading;
using System.Threading.Tasks;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Drains locally queued setup delivery acknowledgements. A single gate keeps
/// concurrent callers from submitting the same row at the same time.
/// </summary>
public sealed class ReceivedSetupAcknowledgementDrain
{
    private readonly ApiClient _api;
    private readonly SetupLibraryStore _setups;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ReceivedSetupAcknowledgementDrain(ApiClient api, SetupLibraryStore setups)
    {
        _api = api;
        _setups = setups;
    }

    /// <summary>Sends queued acknowledgements up to a bounded batch size.</summary>
    public async Task<PassResult> DrainOnceAsync(CancellationToken cancellationToken = default)
    {
        // Waiting happens before the try, so a cancellation while waiting never releases a slot
        // this call did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Without a session scope nothing is sent, and the pass reports zero completed with a
            // retryable stop.
            if (!_api.TryGetSocialSessionScope(out var accountId, out var serviceOrigin))
                return new PassResult(0, DeliveryAcknowledgementOutcome.Retryable);

            // A pass handles at most 64 entries.
            var entries = await _setups.GetSavedLapDeliveryAcksAsync(
                    accountId, 64,
                    serviceOrigin)
                .ConfigureAwait(false);

            var completed = 0;
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await _api.SendSavedDeliveryAcknowledgementAsync(entry, cancellationToken)
                    .ConfigureAwait(false);
                // The first entry that does not complete ends the pass. Later entries are not
                // sent, and the count so far comes back with that outcome and its retry hint.
                if (result.Outcome != DeliveryAcknowledgementOutcome.Completed || result.Response is null)
                    return new PassResult(completed, result.Outcome, result.RetryAfter);

                // Only entries the store reports as completed are counted. A false result does not
                // stop the pass.
                if (await _setups.CompleteReceivedSetupAcknowledgementAsync(entry, result.Response)
                        .ConfigureAwait(false))
                    completed++;
            }

            // A null StopReason means every fetched entry was sent.
            return new PassResult(completed);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <param name="StopReason">Shared acknowledgement outcome that stopped a batch.</param>
    /// <param name="RetryAfter">Retry delay hint returned with the stopping outcome.</param>
    public sealed record PassResult(
        int Completed,
        DeliveryAcknowledgementOutcome? StopReason = null,
        TimeSpan? RetryAfter = null);
}
