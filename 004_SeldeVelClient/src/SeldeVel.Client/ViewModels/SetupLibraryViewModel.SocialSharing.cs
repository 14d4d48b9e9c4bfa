/*
 * Handles the social side of the setup library: saving received setups, comparing setups, sharing
 * with friends, changing or withdrawing publications, and queued source removals. Social commands
 * share the IsSocialBusy flag, and the removal commands share IsSourceRemovalBusy. Each flag is
 * set before the awaited work and cleared in a finally block, so one operation of each kind runs
 * at a time. The service fields are created lazily by EnsureSocialServices, which must run before
 * any of them is used. Server mutations pass the publication row version and a key string built
 * from ids, then reload the social list.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    [RelayCommand]
    private async Task SaveSocialSetupAsync(SocialSetupListItem item)
    {
        // The property pattern binds both user and pilotId in one test, so the method stops when
        // nobody is signed in, when the id is Guid.Empty, or when another social operation is
        // running.
        if (item is null || _api.CurrentUser is not { Id: var pilotId } user || pilotId == Guid.Empty || IsSocialBusy) return;
        // Creates _socialReferences and _receivedSetupAcks on first use; both are used further
        // down.
        EnsureSocialServices();
        IsSocialBusy = true;
        try
        {
            // Uses a direct save only when the publication's AccessVia is "delivery" and a
            // DeliveryId is present; every other case takes the friends path. A null KnownAuthor
            // becomes an empty author string.
            var result = item.Publication.AccessVia == "delivery"
                && item.Publication.DeliveryId is { } deliveryId
                ? await _socialReferences.SaveDirectAsync(
                    pilotId,
                    user.Nickname,
                    item.Id,
                    deliveryId,
                    _api.BaseUrl,
                    author: new SetupLibraryStore.ConfirmedAuthor(item.KnownAuthor ?? string.Empty))
                : await _socialReferences.SaveFriendsAsync(
                    pilotId,
                    user.Nickname,
                    item.Id,
                    author: new SetupLibraryStore.ConfirmedAuthor(item.KnownAuthor ?? string.Empty));
            // On failure the item stays in ReceivedSetups, and the finally block still clears the
            // busy flag.
            if (!result.Ok)
            {
                ConfirmDialog.Error(Loc.T("setups.socialSaveFailed"));
                return;
            }
            // After a successful save the library list is reloaded, the item leaves the received
            // list, and HasSocialSetups is raised by hand because it depends on that collection.
            RefreshList();
            ReceivedSetups.Remove(item);
            OnPropertyChanged(nameof(HasSocialSetups));
            if (ReferenceEquals(SocialViewerItem, item)) CloseSocialViewer();
            ConfirmDialog.Success(Loc.T("setups.socialSaved"));
            // The drain is started without awaiting it, so the busy flag clears at once and any
            // failure of the drain is not observed here.
            _ = _receivedSetupAcks.DrainOnceAsync();
        }
        finally { IsSocialBusy = false; }
    }

    [RelayCommand]
    private async Task CompareSocialSetupAsync(SocialSetupListItem item)
    {
        if (item is null || IsSocialBusy) return;
        // When this returns true, item.Preview is treated as non-null by the null-forgiving
        // operator on the next line.
        if (!await EnsureSocialPreviewAsync(item)) return;
        var preview = item.Preview!;
        var payload = preview.Artifact.Payload;
        // A received setup becomes a non-own candidate with an empty Origin. Its snapshot is built
        // from the preview only when the delegate is invoked.
        var source = new CompareCandidate
        {
            Id = item.Id,
            Name = payload.Name,
            Track = payload.TrackId,
            DateText = item.Published,
            Origin = string.Empty,
            IsOwn = false,
            SimulatorId = payload.SimulatorId,
            CarId = payload.CarId,
            Snapshot = () => SocialSetupReferenceService.SnapshotOf(preview),
        };
        // Passing the item lets SaveSocialSetupAsync later close this viewer if the same item gets
        // saved.
        await OpenSetupCompareAsync(source, item);
    }

    [RelayCommand]
    private async Task CompareLocalSetupAsync(SetupSummaryDto setup)
    {
        if (setup is null || IsSocialBusy) return;
        var source = OwnCandidate(setup);
        // A local compare has no received item behind it, so the viewer item is null.
        await OpenSetupCompareAsync(source, null);
    }

    /// <summary>
    /// Track falls back to the raw TrackId when the display name is blank. The Snapshot delegate
    /// looks up the active version when called, not when the candidate is built.
    /// </summary>
    private CompareCandidate OwnCandidate(SetupSummaryDto setup) => new()
    {
        Id = setup.Id,
        Name = setup.Name,
        Track = string.IsNullOrWhiteSpace(setup.TrackDisplayName) ? setup.TrackId : setup.TrackDisplayName,
        DateText = setup.UpdatedAtLocal,
        Origin = AuthorOf(setup),
        IsOwn = true,
        SimulatorId = setup.SimulatorId,
        CarId = setup.CarId,
        Snapshot = () =>
        {
            var version = _lib.GetVersion(setup.ActiveVersionId);
            // The delegate yields null when the active version can no longer be found.
            if (version == null) return null;
            // Copies the version's RawText onto its snapshot when the snapshot has none, assigning
            // it on the returned version object before returning the snapshot.
            if (string.IsNullOrEmpty(version.Snapshot.RawText)) version.Snapshot.RawText = version.RawText;
            return version.Snapshot;
        },
    };

    /// <summary>
    /// Author precedence is the active version's AuthorDisplay, then the setup's OwnerDisplay, then
    /// the current user's nickname, and finally an empty string when no one is signed in.
    /// </summary>
    private string AuthorOf(SetupSummaryDto setup)
    {
        var authorDisplay = _lib.GetVersion(setup.ActiveVersionId)?.AuthorDisplay;
        if (!string.IsNullOrWhiteSpace(authorDisplay))
            return authorDisplay!;
        if (!string.IsNullOrWhiteSpace(setup.OwnerDisplay))
            return setup.OwnerDisplay!;
        return _api.CurrentUser?.Nickname ?? string.Empty;
    }

    private async Task OpenSetupCompareAsync(CompareCandidate source, SocialSetupListItem viewerItem)
    {
        // Cancels any earlier candidate load. The new source is also kept in a local, so this
        // call's load keeps its own token even if another compare replaces the field.
        _socialCompareCts?.Cancel();
        var cts = _socialCompareCts = new CancellationTokenSource();
        _socialCompareAll.Clear();
        // Local candidates are the active setups of the same simulator and car, excluding any
        // setup whose id equals the source id.
        foreach (var setup in _lib.ListActive(source.SimulatorId, null, null)
                                  .Where(setup => setup.CarId == source.CarId && setup.Id != source.Id))
            _socialCompareAll.Add(OwnCandidate(setup));
        // Selection, search, filter and paging are reset before the cards are rebuilt, so
        // leftovers from a previous compare don't hide candidates.
        SelectedSocialCompare = null;
        SocialCompareSearch = string.Empty;
        SocialCompareFilter = "all";
        SocialCompareShown = SocialComparePageSize;
        RefreshSocialCompareCards();
        SocialViewerGroups.Clear();
        SocialDiffRows.Clear();
        OnPropertyChanged(nameof(HasSocialDiff));
        SocialViewerItem = viewerItem;
        SocialCompareSource = source;
        // The intro text key depends on SocialFeaturesEnabled, and the source name is passed to
        // Loc.T.
        SocialViewerIntro = Loc.T(SocialFeaturesEnabled ? "setups.compareIntro" : "setups.socialCompareIntro", source.Name);
        SocialCompareSummary = string.Empty;
        IsSocialCompare = true;
        IsSocialViewerOpen = true;
        // Remote candidates load only with social features on, and only after the viewer is
        // already open with the local cards.
        if (SocialFeaturesEnabled) await LoadSocialCompareCandidatesAsync(source, cts.Token);
    }

    [RelayCommand]
    private void ShowMoreSocialCompare()
    {
        // Each press widens the window by one page. With a page size of 10, the window goes from
        // 10 to 20 cards, and the cards are rebuilt from the start.
        SocialCompareShown += SocialComparePageSize;
        RefreshSocialCompareCards();
    }

    [RelayCommand]
    private void PickSocialCompareSetup(SocialCompareCard card)
    {
        // The cards' IsSelected flags are computed in RefreshSocialCompareCards from
        // SelectedSocialCompare.
        if (card is not null) SelectedSocialCompare = card.Candidate;
    }

    [RelayCommand]
    private void SetSocialCompareFilter(string filter)
    {
        // Only these three values are accepted; any other string leaves the current filter
        // unchanged.
        if (filter is "all" or "own" or "received") SocialCompareFilter = filter;
    }

    private void RefreshSocialCompareCards()
    {
        var query = SocialCompareSearch.Trim();
        // With "all" every candidate passes. Otherwise (filter == "own") == IsOwn keeps own setups
        // for "own" and non-own ones for "received": with "received" and IsOwn false, false ==
        // false passes. The trimmed query matches Name, Track or Origin case-insensitively in the
        // current culture, and an empty query matches everything.
        var filtered = _socialCompareAll.Where(candidate =>
            (SocialCompareFilter == "all" || (SocialCompareFilter == "own") == candidate.IsOwn)
            && (query.Length == 0
                || candidate.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || candidate.Track.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || candidate.Origin.Contains(query, StringComparison.CurrentCultureIgnoreCase))).ToList();
        SocialCompareCards.Clear();
        foreach (var candidate in filtered.Take(SocialCompareShown))
            SocialCompareCards.Add(new SocialCompareCard(candidate) { IsSelected = SelectedSocialCompare?.Id == candidate.Id });
        // With 25 matches and 10 cards shown, HasMore is true and the more text gets 15. The
        // no-matches flag is set only when candidates exist but the filters exclude all of them.
        HasMoreSocialCompare = filtered.Count > SocialCompareCards.Count;
        HasNoSocialCompareMatches = _socialCompareAll.Count > 0 && filtered.Count == 0;
        SocialCompareMoreText = Loc.T("setups.socialCompareMore", filtered.Count - SocialCompareCards.Count);
    }

    /// <summary>
    /// Reads friends in pages of 100 and follows NextCursor until it is null, keying names by pilot
    /// id. A failed page ends the loop quietly with the names gathered so far, and any exception is
    /// swallowed.
    /// </summary>
    private async Task LoadSocialFriendNamesAsync()
    {
        try
        {
            string? cursor = null;
            do
            {
                var result = await _api.RelationshipsAsync("friends", cursor, 100);
                if (!result.Success || result.Data is null) return;
                foreach (var friend in result.Data.Items)
                    _socialFriendNames[friend.PilotId] = friend.Nickname ?? Loc.T("social.pilot");
                cursor = result.Data.NextCursor;
            } while (cursor != null);
        }
        catch { }
    }

    /// <summary>
    /// This CanExecute predicate blocks the generated command while no setup is given or a social
    /// operation runs.
    /// </summary>
    private bool CanBeginShareSetup(SetupSummaryDto? setup) => setup is not null && !IsSocialBusy;

    [RelayCommand(CanExecute = nameof(CanBeginShareSetup))]
    private async Task BeginShareSetupAsync(SetupSummaryDto setup)
    {
        // The predicate is checked again here because the method can still be invoked while it is
        // false.
        if (!SocialFeaturesEnabled) return;
        if (!CanBeginShareSetup(setup) || setup is null) return;
        IsSocialBusy = true;
        try
        {
            // The friend list is cleared first. If a later page fails, the list may stay partly
            // filled and the dialog does not open.
            SocialShareFriends.Clear();
            string? cursor = null;
            do
            {
                var result = await _api.RelationshipsAsync("friends", cursor, 100);
                if (!result.Success || result.Data is null)
                {
                    ConfirmDialog.Error(Loc.T("setups.socialFriendsFailed"));
                    return;
                }
                foreach (var friend in result.Data.Items)
                    SocialShareFriends.Add(new SocialShareFriend { PilotId = friend.PilotId, Nickname = friend.Nickname ?? Loc.T("social.pilot") });
                cursor = result.Data.NextCursor;
            } while (cursor != null);
            // The share dialog opens only after every page has loaded, and the audience defaults
            // to all friends.
            ShareSetupDraft = setup;
            ShareFriendsAudience = true;
            IsShareSetupOpen = true;
        }
        finally { IsSocialBusy = false; }
    }

    [RelayCommand]
    private void CancelShareSetup()
    {
        IsShareSetupOpen = false;
        ShareSetupDraft = null;
        SocialShareFriends.Clear();
    }

    [RelayCommand]
    private async Task ConfirmShareSetupAsync()
    {
        var setup = ShareSetupDraft;
        // Recipients are only the friends ticked in the dialog.
        var recipients = SocialShareFriends.Where(friend => friend.Selected).Select(friend => friend.PilotId).ToArray();
        if (setup is null || IsSocialBusy) return;
        // A share needs either the friends audience or at least one picked recipient.
        if (!ShareFriendsAudience && recipients.Length == 0)
        {
            ConfirmDialog.Info(Loc.T("setups.socialChooseAudience"));
            return;
        }
        var version = _lib.GetVersion(setup.ActiveVersionId);
        if (version is null) return;
        EnsureSocialServices();
        IsSocialBusy = true;
        try
        {
            // The source epoch is fetched first and passed to the share. It is recorded with
            // NoteSharedAsync only after the share succeeds.
            var epochRecord = await _sourceRemovals.SourceEpochAsync(setup.Id, "setup");
            var result = await _socialShares.ShareAsync(setup, version, ShareFriendsAudience, recipients, epochRecord.Epoch);
            if (!result.Success)
            {
                ConfirmDialog.Error(Loc.T("setups.socialShareFailed"));
                return;
            }
            await _sourceRemovals.NoteSharedAsync(setup.Id, epochRecord.Epoch, "setup");
            // CancelShareSetup is reused here to close the dialog and clear the draft and friend
            // list.
            CancelShareSetup();
            ConfirmDialog.Success(Loc.T("setups.socialShared"));
        }
        finally { IsSocialBusy = false; }
    }

    [RelayCommand]
    private async Task ToggleSocialAudienceAsync(SocialSetupListItem item)
    {
        if (item is null || !item.CanChangeAudience || IsSocialBusy) return;
        IsSocialBusy = true;
        try
        {
            // Requests the opposite of the current friends-audience state. The key string puts the
            // id in "N" format (32 hex digits, no hyphens) next to the row version, so a repeat
            // against the same row version produces the same string.
            var result = await _api.ChangeAudienceAsync(item.Id, !item.FriendsAudienceEnabled, item.Publication.RowVersion,
                $"setup-audience-{item.Id:N}-{item.Publication.RowVersion}");
            if (!result.Success) ConfirmDialog.Error(Loc.T("setups.socialChangeFailed"));
        }
        finally { IsSocialBusy = false; }
        // The list reloads after the finally block whether or not the change succeeded, and the
        // busy flag is already cleared by then.
        await RefreshSocialSetupsAsync();
    }

    [RelayCommand]
    private async Task WithdrawSocialSetupAsync(SocialSetupListItem item)
    {
        // Short-circuiting means the confirmation dialog appears only after the cheaper guards
        // pass.
        if (item is null || !item.CanWithdraw || IsSocialBusy ||
            !ConfirmDialog.Confirm(Loc.T("setups.socialWithdrawConfirm"), Loc.T("setups.socialWithdraw"), ConfirmDialogKind.Warning)) return;
        IsSocialBusy = true;
        try
        {
            var result = await _api.WithdrawPublicationAsync(item.Id, item.Publication.RowVersion, $"setup-withdraw-{item.Id:N}-{item.Publication.RowVersion}");
            if (!result.Success) ConfirmDialog.Error(Loc.T("setups.socialChangeFailed"));
        }
        finally { IsSocialBusy = false; }
        await RefreshSocialSetupsAsync();
    }

    [RelayCommand]
    private async Task RevokeSocialRecipientAsync()
    {
        var item = SelectedSocialSetup;
        var delivery = SelectedSocialDelivery;
        // A null delivery fails the != Pending test too, since delivery?.State is then null; only
        // pending deliveries can be revoked.
        if (item is null || delivery?.State != PersonalDeliveryState.Pending || IsSocialBusy ||
            !ConfirmDialog.Confirm(Loc.T("setups.socialRevokeRecipientConfirm"), Loc.T("setups.socialRevokeRecipient"), ConfirmDialogKind.Warning)) return;
        IsSocialBusy = true;
        try
        {
            var result = await _api.RevokeRecipientAsync(item.Id, delivery.RecipientId, item.Publication.RowVersion,
                $"setup-revoke-{item.Id:N}-{delivery.RecipientId:N}-{item.Publication.RowVersion}");
            if (!result.Success) ConfirmDialog.Error(Loc.T("setups.socialChangeFailed"));
        }
        finally { IsSocialBusy = false; }
        await RefreshSocialSetupsAsync();
    }

    /// <summary>
    /// These computed properties raise no change events themselves. HasPendingRemovals is raised in
    /// RefreshPendingRemovalsAsync.
    /// </summary>
    public bool HasPendingRemovals => PendingRemovals.Count > 0;
    public bool HasSourceRemovalStatus => !string.IsNullOrEmpty(SourceRemovalStatus);

    /// <summary>
    /// Routes every removal call through EnsureSocialServices so the coordinator exists before use.
    /// </summary>
    private SourceRemovalCoordinator RemovalCoordinator()
    {
        EnsureSocialServices();
        return _sourceRemovals;
    }

    /// <summary>
    /// Sets the busy flag without checking it first. If RequestAsync throws, the pending list is
    /// not refreshed and the exception reaches the caller.
    /// </summary>
    internal async Task<RemovalOutcome> RemoveSourceAsync(Guid setupId, SourceRemovalAction action)
    {
        IsSourceRemovalBusy = true;
        try
        {
            var outcome = await RemovalCoordinator().RequestAsync(setupId, action, "setup");
            await RefreshPendingRemovalsAsync();
            return outcome;
        }
        finally { IsSourceRemovalBusy = false; }
    }

    /// <summary>
    /// Completed and any unlisted kind map to an empty string, which clears the status text.
    /// </summary>
    internal void ReportRemovalOutcome(RemovalOutcome outcome) =>
        SourceRemovalStatus = outcome.Kind switch
        {
            RemovalOutcomeKind.PendingRemote => Loc.T("setups.removal.pendingRemote"),
            RemovalOutcomeKind.PendingLocal => Loc.T("setups.removal.pendingLocal"),
            RemovalOutcomeKind.Rejected => Loc.T("setups.removal.rejected"),
            _ => string.Empty,
        };

    /// <summary>
    /// Exceptions from resuming are swallowed so the pending list below is still refreshed. The
    /// list and trash reload only when at least one removal completed.
    /// </summary>
    public async Task ResumeSourceRemovalsAsync()
    {
        try
        {
            var outcomes = await RemovalCoordinator().ResumeAsync();
            if (outcomes.Any(outcome => outcome.Kind == RemovalOutcomeKind.Completed))
            {
                RefreshList();
                LoadTrash();
            }
        }
        catch { }
        await RefreshPendingRemovalsAsync();
    }

    private async Task RefreshPendingRemovalsAsync()
    {
        // Rebuilds PendingRemovals from the coordinator's current list, naming each entry from the
        // loaded setups.
        var pending = await RemovalCoordinator().PendingAsync();
        PendingRemovals.Clear();
        foreach (var removal in pending)
            PendingRemovals.Add(new PendingSourceRemovalItem(removal, NameOfSetup(removal.SourceLocalId)));
        OnPropertyChanged(nameof(HasPendingRemovals));
    }

    /// <summary>
    /// Looks in active setups first, then in trash, and shows a dash when neither holds the id.
    /// </summary>
    private string NameOfSetup(Guid id) =>
        Setups.FirstOrDefault(setup => setup.Id == id)?.Name
        ?? TrashItems.FirstOrDefault(setup => setup.Id == id)?.Name
        ?? "—";

    [RelayCommand]
    private async Task RetryRemovalAsync(PendingSourceRemovalItem item)
    {
        if (item == null || IsSourceRemovalBusy) return;
        IsSourceRemovalBusy = true;
        try
        {
            var outcome = await RemovalCoordinator().AdvanceAsync(item.Removal.RemovalOperationId);
            // Completion gets its own status text plus a reload of list and trash; every other
            // outcome goes through ReportRemovalOutcome.
            if (outcome.Kind == RemovalOutcomeKind.Completed)
            {
                SourceRemovalStatus = Loc.T("setups.removal.done");
                RefreshList();
                LoadTrash();
            }
            else ReportRemovalOutcome(outcome);
            await RefreshPendingRemovalsAsync();
        }
        finally { IsSourceRemovalBusy = false; }
    }

    [RelayCommand]
    private async Task CancelRemovalAsync(PendingSourceRemovalItem item)
    {
        if (item == null || IsSourceRemovalBusy) return;
        IsSourceRemovalBusy = true;
        try
        {
            var outcome = await RemovalCoordinator().CancelAsync(item.Removal.RemovalOperationId);
            // Unlisted cancel outcomes clear the status text.
            SourceRemovalStatus = outcome switch
            {
                CancelOutcome.Cancelled => Loc.T("setups.removal.cancelled"),
                CancelOutcome.CancelledLocalOnly => Loc.T("setups.removal.cancelledRemoteDone"),
                CancelOutcome.NotCancellable => Loc.T("setups.removal.notCancellable"),
                _ => string.Empty,
            };
            await RefreshPendingRemovalsAsync();
        }
        finally { IsSourceRemovalBusy = false; }
    }

    [RelayCommand]
    private async Task RegrantSocialRecipientAsync()
    {
        var item = SelectedSocialSetup;
        var delivery = SelectedSocialDelivery;
        // CanRegrantSelectedDelivery gates which deliveries can be regranted, before the
        // confirmation is shown.
        if (item is null || delivery is null || !CanRegrantSelectedDelivery || IsSocialBusy ||
            !ConfirmDialog.Confirm(Loc.T("setups.socialRegrantConfirm"), Loc.T("setups.socialRegrant"), ConfirmDialogKind.Warning)) return;
        IsSocialBusy = true;
        try
        {
            // The single recipient is wrapped in a PatchValue. Unlike revoke, success also shows a
            // confirmation message.
            var result = await _api.GrantRecipientsAsync(item.Id, new PatchValue<Guid>(delivery.RecipientId), true,
                item.Publication.RowVersion, $"setup-regrant-{item.Id:N}-{delivery.RecipientId:N}-{item.Publication.RowVersion}");
            if (!result.Success) ConfirmDialog.Error(Loc.T("setups.socialChangeFailed"));
            else ConfirmDialog.Success(Loc.T("setups.socialRegranted"));
        }
        finally { IsSocialBusy = false; }
        await RefreshSocialSetupsAsync();
    }

    private void EnsureSocialServices()
    {
        // Each ??= builds a service only once. The coordinator gets a delegate that reads the
        // social session scope on every call, yielding (userId, baseUrl) or null when
        // TryGetSocialSessionScope fails.
        _sourceRemovals ??= new SourceRemovalCoordinator(_lib.Store, _api, new LibrarySourceRemovalLocal(_lib), () => _api.TryGetSocialSessionScope(out var userId, out var baseUrl) ? (userId, baseUrl) : null, "setup");
        _socialReferences ??= new SocialSetupReferenceService(_api, new ReceivedArtifactSaveService(_lib.Store));
        _socialShares ??= new SocialSetupShareService(_api);
        _receivedSetupAcks ??= new ReceivedSetupAcknowledgementDrain(_api, _lib.Store);
    }
}
