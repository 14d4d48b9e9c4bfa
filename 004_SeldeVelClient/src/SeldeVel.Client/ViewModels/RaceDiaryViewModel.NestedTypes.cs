/*
 * Adapts the API client, setup library store and source removal coordinator to the small
 * interfaces the race diary view model works through: session listing and detail, saving a shared
 * lap, lap epoch tracking, and a local removal step. It also holds the option type for the manual
 * track phase picker and a record for bulk delete feedback. Each adapter only forwards or
 * branches; none keeps state beyond its constructor arguments and the two helpers built in
 * DiaryLapSaver.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Components;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    private sealed class ApiSessionCatalog(ApiClient api) : ISessionCatalog
    {
        public async Task<IReadOnlyList<SessionSummaryDto>> ListAsync(
            int page, int pageSize, CancellationToken cancellationToken = default) =>
            await api.GetSessionsAsync(page, pageSize, cancellationToken: cancellationToken);

        public Task<SessionDetailDto> DetailAsync(
            Guid sessionId, CancellationToken cancellationToken = default) =>
            api.GetSessionDetailAsync(sessionId);
    }

    private sealed class DiaryLapSaver(ApiClient api, SetupLibraryStore store) : IDiaryLapSaver
    {
        private readonly SavedLapReferenceService _service = new(
            api,
            new ReceivedArtifactSaveService(store));

        private readonly ReceivedSetupAcknowledgementDrain _drain = new(api, store);

        public async Task<SocialSetupResult<SavedSocialLap>> SaveAsync(
            SocialPublicationDto publication,
            string knownAuthorName,
            Guid actionId,
            CancellationToken cancellationToken = default)
        {
            // Without an account scope, a failed result with the code "UNAUTHENTICATED" is
            // returned and neither save path runs.
            if (!api.TryGetSocialSessionScope(out var accountId, out var serviceOrigin))
            {
                return new SocialSetupResult<SavedSocialLap>(
                    false, null, "UNAUTHENTICATED");
            }

            // The direct save needs both AccessVia equal to "delivery" and a DeliveryId; a
            // "delivery" publication with a null DeliveryId falls through to the friends save. A
            // null author name is passed on as an empty string.
            var result = publication.AccessVia == "delivery"
                && publication.DeliveryId is { } deliveryId
                ? await _service.SaveDirectAsync(
                    accountId,
                    knownAuthorName ?? "",
                    publication.Id,
                    deliveryId,
                    serviceOrigin,
                    actionId,
                    cancellationToken)
                : await _service.SaveFriendsAsync(
                    accountId,
                    knownAuthorName ?? "",
                    publication.Id,
                    actionId,
                    cancellationToken);

            if (result.Ok && result.Value is { RequiresAcknowledgement: true })
            {
                // The drain is started but not awaited, so the save result returns at once. It
                // gets CancellationToken.None, so cancelling the save does not stop it.
                _ = _drain.DrainOnceAsync(CancellationToken.None);
            }

            return result;
        }
    }

    private sealed class LapSourceEpochs(SourceRemovalCoordinator coordinator) : ISocialLapEpochs
    {
        /// <summary>
        /// Epochs, shared notes and withdrawals all pass the kind "lap" to the coordinator.
        /// </summary>
        public async Task<long> EpochAsync(Guid lapSourceId, CancellationToken cancellationToken = default) =>
            (await coordinator.SourceEpochAsync(lapSourceId, "lap", cancellationToken)).Epoch;

        public Task NoteSharedAsync(Guid lapSourceId, long epoch, CancellationToken cancellationToken = default) =>
            coordinator.NoteSharedAsync(lapSourceId, epoch, "lap", cancellationToken);

        public Task<RemovalOutcome> WithdrawAsync(Guid lapSourceId, CancellationToken cancellationToken = default) =>
            coordinator.RequestAsync(
                lapSourceId, SourceRemovalAction.Delete, "lap", cancellationToken);
    }

    /// <summary>
    /// ApplyAsync does nothing and completes at once, so any local removal has to be done by
    /// whoever starts it.
    /// </summary>
    private sealed class SessionDeletionIsTheCallersStep : ISourceRemovalLocal
    {
        public Task ApplyAsync(
            Guid sourceLocalId, SourceRemovalAction action, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }

    // --- Selettore fase pista manuale ---
    public sealed partial class PistaPhaseOption(PistaManualPhase phase, string label) : ObservableObject
    {
        /// <summary>
        /// Phase cannot change after construction, while Label raises change notifications when it
        /// is set.
        /// </summary>
        public PistaManualPhase Phase { get; } = phase;

        [ObservableProperty] private string _label = label;
    }

    internal readonly record struct BulkDeleteFeedback(bool IsError, string Message, string Title);
}
