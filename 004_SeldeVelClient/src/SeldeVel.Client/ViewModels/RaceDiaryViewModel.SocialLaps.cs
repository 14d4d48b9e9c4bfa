/*
 * Connects the race diary view model to its social lap features. It builds the social laps view
 * model from API, telemetry and saved-lap collaborators, switches between the sessions list and
 * the social sections, and starts sharing for the selected lap. The saved-lap account and the lap
 * removal coordinator both read the API client's current social session scope, so they follow
 * whoever is signed in. The coordinator is built once and cached, then shared by the source epochs
 * and by resumed withdrawals. Confirmation prompts are synchronous dialogs wrapped in completed
 * tasks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    /// <summary>
    /// Builds the social laps view model. When no social account is present, the copy opener
    /// returns a failed result with "INVALID_REQUEST" and does not call the opener.
    /// </summary>
    DiarySocialLapsViewModel CreateSocialLapsCore(ReceivedLapPreviewService preview, SavedLapReferenceOpener opener) =>
        new(_apiClient,
            async token =>
            {
                // Reads friends in pages of 100, following NextCursor until it is null. Any failed
                // page throws, so a partial list is never returned.
                var friends = new List<(Guid pilotId, string name)>();
                string? cursor = null;
                do
                {
                    var page = await _apiClient.RelationshipsAsync("friends", cursor, 100, token);
                    if (!page.Success || page.Data is null) throw new InvalidOperationException("The friends list could not be read.");
                    // A friend without a nickname gets the localized generic pilot label.
                    friends.AddRange(page.Data.Items.Select(friend => (friend.PilotId, friend.Nickname ?? Loc.T("social.pilot"))));
                    cursor = page.Data.NextCursor;
                } while (cursor is not null);
                return friends;
            },
            new SocialLapSourceBuilder(_localTelemetryService),
            new LapSharingService(_apiClient),
            new LapSourceEpochs(LapRemovalCoordinator),
            new SavedLapLibrarySource(_savedLapStore, SavedLapAccount),
            ClientVersionStatus.Current.Version.ToShortDisplay(),
            new DiaryLapSaver(_apiClient, _savedLapStore),
            new SavedLapEraser(_savedLapStore, SavedLapAccount),
            item => Task.FromResult(ConfirmDialog.Confirm(Loc.T("diary.social.confirmDelete"), Loc.T("diary.social.confirmDeleteTitle"),
                ConfirmDialogKind.Warning, Loc.T("diary.social.delete"), Loc.T("common.cancel"))),
            count => Task.FromResult(ConfirmDialog.Confirm(Loc.T("diary.social.confirmBulkDelete", count), Loc.T("diary.social.confirmDeleteTitle"),
                ConfirmDialogKind.Warning, Loc.T("diary.social.bulkDelete"), Loc.T("common.cancel"))),
            count => Task.FromResult(ConfirmDialog.Confirm(Loc.T("diary.social.confirmBulkWithdraw", count), Loc.T("setups.socialWithdraw"),
                ConfirmDialogKind.Warning, Loc.T("diary.social.bulkWithdraw"), Loc.T("common.cancel"))),
            publication => preview.PreviewAsync(publication),
            async copyId => SavedLapAccount() is { } account ? await opener.OpenAsync(account, copyId) : new SocialSetupResult<OpenedSavedLap>(false, null, "INVALID_REQUEST"),
            new SharedLapMemoStore(SavedLapAccount),
            wanted => SharedLapMemoRecovery.RecoverAsync(new ApiSessionCatalog(_apiClient), wanted),
            names => Task.FromResult(ConfirmDialog.Confirm(Loc.T("diary.social.confirmRegrant", string.Join(", ", names)), Loc.T("diary.social.confirmRegrantTitle"),
                ConfirmDialogKind.Warning, Loc.T("diary.social.regrant"), Loc.T("common.cancel")))
    );
    /// <summary>
    /// Null means there is no social session scope, so callers treat it as having no account.
    /// </summary>
    Guid? SavedLapAccount() => _apiClient.TryGetSocialSessionScope(out var userId, out _) ? userId : null;

    /// <summary>
    /// Created on first use and then reused. Its scope callback is run again on each call, so it
    /// reflects the current sign-in rather than the one at creation.
    /// </summary>
    SourceRemovalCoordinator LapRemovalCoordinator =>
        _lapRemovalCoordinator ??= new(_savedLapStore, _apiClient, new SessionDeletionIsTheCallersStep(),
            () => _apiClient.TryGetSocialSessionScope(out var userId, out var origin) ? (userId, origin) : null, "lap");

    public async Task ResumeLapRemovalsAsync()
    {
        // Exceptions are swallowed, so a failed resume never reaches the caller.
        try { await new SessionLapWithdrawal(LapRemovalCoordinator).ResumeAsync(); } catch { }
    }

    internal async Task<bool> RegisterLocalSourcesAsync(Services.Cleanup.CleanupScope owner, Guid sessionId, System.Threading.CancellationToken ct)
    {
        // Returns false unless the current session's origin and account both match the cleanup
        // scope owner.
        if (!_apiClient.TryGetSocialSessionScope(out var userId, out var origin) || origin != owner.ServiceOrigin || userId != owner.AccountId)
            return false;
        var keys = await new LocalTelemetryService().IndexedLapKeysAsync(sessionId, ct);
        // Sends keys in batches of 128, so 300 keys go as 128, 128 and 44. It stops with false at
        // the first failed batch, and batches already sent stay registered.
        foreach (var chunk in keys.Chunk(128))
        {
            var sources = new SessionDeletionSourcesDto(chunk.Select(key => new SessionDeletionLapKeyDto(key.SequenceIndex, key.LapNumber)).ToList());
            if (!(await _apiClient.RegisterDeletionSourcesAsync(owner, sessionId, sources, ct)).Succeeded) return false;
        }
        return true;
    }

    [RelayCommand]
    async Task SelectDiarySectionAsync(string section)
    {
        // Only these four names are accepted, and only "sessions" when social features are off.
        // Any other value leaves DiarySection unchanged.
        if ((section is not ("sessions" or "received" or "sent" or "saved")) || (!SocialFeaturesEnabled && section != "sessions")) return;
        DiarySection = section;
        if (section != "sessions") await SocialLaps.SelectSectionAsync(section);
    }

    [RelayCommand]
    async Task RefreshDiarySectionAsync()
    {
        // The sessions section reloads locally, and every other section defers to the social laps
        // view model.
        if (DiarySection == "sessions") await LoadSessionsAsync();
        else await SocialLaps.RefreshAsync();
    }

    /// <summary>
    /// A computed property with no backing field, so change notification is raised by hand after
    /// the session update.
    /// </summary>
    public bool CanShareSelectedLap => SocialFeaturesEnabled && SelectedLap is not null && SocialLaps.CanShareSession;

    [RelayCommand]
    async Task ShareSelectedLapAsync()
    {
        if (!SocialFeaturesEnabled || SelectedSession is null || SelectedLap is null) return;
        // The label shows the lap's sequence number and formatted time.
        await SocialLaps.BeginShareAsync(SelectedSession, SelectedLap.SequenceNumber, SelectedLap.SimLapNumber, SelectedLap.Lap.LapTimeMs,
            Loc.T("diary.social.shareLapLabel", SelectedLap.SequenceNumber, SelectedLap.Time));
    }

    async Task RefreshSocialShareAvailabilityAsync()
    {
        if (!SocialFeaturesEnabled) return;
        // SelectedSession may be null here; it is passed through as is.
        await SocialLaps.UpdateSessionAsync(SelectedSession);
        // Raised after the await so the binding sees the updated CanShareSession.
        OnPropertyChanged(nameof(CanShareSelectedLap));
    }
}
