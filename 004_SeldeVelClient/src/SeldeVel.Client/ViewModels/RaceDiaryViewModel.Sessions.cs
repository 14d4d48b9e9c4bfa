/*
 * Drives the diary's session list: paging, filtering, bulk selection, deleting a session and
 * opening one into a lap table with its best marks. Loads run through LoadSessionsCoreAsync, where
 * a version counter and a cancellation source let only the newest load change the list and clear
 * its loading flag. In favourites mode a page is assembled on the client from larger service
 * batches, because favourites are marked locally. Deletions go through a coordinator delegate,
 * then re-read the page without the deleted session. Opening a session uses its own request
 * version, so CloseDetail or a later selection makes an earlier result be ignored.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

/// <summary>The diary's session list: pages, filters, bulk selection, deletion and opening a session.</summary>
public partial class RaceDiaryViewModel
{
    /// <summary>Service batch read while gathering a page of favourites.</summary>
    private const int FavoritesBatchSize = 50;

    /// <summary>
    /// List commands stay disabled while IsLoading is true; RefreshIsLoading is called each time
    /// the reload flag or the deletion counter changes.
    /// </summary>
    private bool CanUseSessionList() => !IsLoading;

    /// <summary>
    /// Select-all and clear only work in bulk-select mode and never during a load.
    /// </summary>
    private bool CanUseBulkSelection() => IsBulkSelectMode && !IsLoading;

    /// <summary>
    /// The explicit command always reads the filter choices again before the page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseSessionList))]
    private Task LoadSessions() => LoadSessionsAsync(true);

    [RelayCommand(CanExecute = nameof(CanUseSessionList))]
    private async Task NextPage()
    {
        // CanGoNext reflects HasNext from the last successful read. The page number moves before
        // the read because LoadSessionsCoreAsync is called with keepPage true and reads
        // CurrentPage.
        if (!CanGoNext) return;
        CurrentPage++;
        await LoadSessionsCoreAsync(false, true, null, false);
    }

    [RelayCommand(CanExecute = nameof(CanUseSessionList))]
    private async Task PrevPage()
    {
        // Both checks are needed: CanGoBack comes from the last read, and the page number must
        // stay at least 1.
        if (!CanGoBack || CurrentPage <= 1) return;
        CurrentPage--;
        await LoadSessionsCoreAsync(false, true, null, false);
    }

    /// <summary>
    /// Reads the current page. <paramref name="reloadFilterOptions"/>: true reads the filter choices again,
    /// false keeps them, null reads them when they were never read, went stale after a deletion, or belong
    /// to another sign-in.
    /// </summary>
    public async Task LoadSessionsAsync(bool? reloadFilterOptions = null)
    {
        // An explicit argument wins. With null, a first load, a deletion or a changed JwtToken
        // after a new sign-in makes the choices be read again.
        if (reloadFilterOptions ?? (!_filterOptionsLoaded || _filterOptionsStaleAfterDelete
                || !string.Equals(_filterOptionsOwnerToken, _apiClient.JwtToken, StringComparison.Ordinal)))
            await LoadFilterOptionsAsync();
        // keepPage is true, so the current page is re-read rather than reset to the first.
        await LoadSessionsCoreAsync(false, true, null, false);
    }

    /// <summary>A filter changed: the list starts again at its first page.</summary>
    private void RefreshFilteredSessions()
    {
        // While LoadFilterOptionsAsync rebuilds the simulator choices, each selection change would
        // otherwise start its own load. The load is not awaited, and keepPage false resets to page
        // 1.
        if (_isUpdatingFilters) return;
        _ = LoadSessionsCoreAsync(false, false, null, false);
    }

    /// <param name="afterDelete">Sessions were just deleted: the filter choices are stale and an emptied last page steps back.</param>
    /// <param name="keepPage">Reads <see cref="CurrentPage"/>; otherwise the first page.</param>
    /// <param name="removed">Sessions just deleted, left out even while the service still lists them.</param>
    /// <param name="favoritesRefresh">Answers a pending refresh of the favourites page.</param>
    private async Task<SessionsLoadOutcome> LoadSessionsCoreAsync(
        bool afterDelete, bool keepPage, HashSet<Guid>? removed, bool favoritesRefresh)
    {
        // The stale flag makes the next LoadSessionsAsync(null) read the filter choices again.
        if (afterDelete) _filterOptionsStaleAfterDelete = true;
        if (favoritesRefresh) _favoritesRefreshRequested = false;
        if (!keepPage) CurrentPage = 1;

        // Cancels the previous load and takes a new version. For example, load A holds version 4
        // and load B takes 5; when A resumes, it sees 4 ≠ 5 and returns Superseded without
        // touching the list.
        _sessionsLoadCts?.Cancel();
        var lifetime = new CancellationTokenSource();
        _sessionsLoadCts = lifetime;
        var version = ++_sessionsReloadVersion;
        _sessionsReloadActive = true;
        RefreshIsLoading();
        try
        {
            // Car and track choices depend on the chosen simulator and are made ready before the
            // page is read, under this load's token.
            await EnsureDependentFilterOptionsAsync(lifetime.Token);
            // The owner scope is captured before the read, so every model is stamped with the
            // owner that was current when the load began. DeleteSession compares this stamp with
            // the current owner.
            var scope = Cleanup?.Current;
            var page = await ReadSessionPageAsync(CurrentPage, removed, lifetime.Token);
            // After a deletion, an emptied page past the first steps back. For example, deleting
            // the only session on page 3 makes page 3 read empty, so page 2 is read instead.
            if (page is { Items.Count: 0 } && afterDelete && CurrentPage > 1)
            {
                CurrentPage--;
                page = await ReadSessionPageAsync(CurrentPage, removed, lifetime.Token);
            }
            // Re-checked after every await, since a newer load may have started meanwhile.
            if (version != _sessionsReloadVersion) return SessionsLoadOutcome.Superseded;
            // A null page means the service did not answer. The failure only counts as a
            // favourites error when favourites are shown.
            if (page is not { } read)
            {
                _favoritesPageFailed = ShowFavoritesOnly;
                return SessionsLoadOutcome.Failed;
            }

            // Handlers are removed before clearing, so discarded models no longer raise
            // bulk-selection notifications.
            foreach (var old in Sessions) old.PropertyChanged -= OnSessionModelChanged;
            Sessions.Clear();
            foreach (var dto in read.Items)
            {
                var model = NewSessionModel(dto);
                model.OwnerScope = scope;
                // Cleanup! holds because scope has a value only when Cleanup was non-null.
                model.IsFavorite = scope.HasValue && Cleanup!.IsFavorite(dto.Id);
                // A session is shown as pending while either its deletion or a favourite change is
                // still waiting.
                model.IsCleanupPending = scope.HasValue
                    && (Cleanup!.PendingDeletion(dto.Id) || Cleanup.HasPendingFavorite(dto.Id));
                model.PropertyChanged += OnSessionModelChanged;
                Sessions.Add(model);
            }
            // Paging state is taken only from a read that succeeded and is still the newest.
            CanGoBack = CurrentPage > 1;
            CanGoNext = read.HasNext;
            // Marks a favourites page as loaded only when favourites mode produced it.
            _favoritesPageLoaded = ShowFavoritesOnly;
            _favoritesPageFailed = false;
            // The new models are all unchecked, so bulk counts and the delete command's state must
            // be refreshed.
            NotifyBulkSelectionChanged();

            // The local store learns which recorded sessions this account's diary lists.
            if (scope is { } owner && RecordDiaryOwnership is { } record && Sessions.Count > 0)
                await record(owner, Sessions.Select(s => s.Id).ToList(), lifetime.Token);
            return SessionsLoadOutcome.Loaded;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Counts as superseded only when this load's own token was cancelled; any other
            // cancellation falls through to Failed.
            return SessionsLoadOutcome.Superseded;
        }
        catch (Exception)
        {
            // An outdated load must not set the favourites error state of the newest one.
            if (version == _sessionsReloadVersion) _favoritesPageFailed = ShowFavoritesOnly;
            return SessionsLoadOutcome.Failed;
        }
        finally
        {
            // Only the newest load clears the active flag. An older load finishing late would
            // otherwise show the list as idle while a newer load still runs.
            if (version == _sessionsReloadVersion)
            {
                _sessionsReloadActive = false;
                RefreshIsLoading();
                OnPropertyChanged(nameof(ShowFavoritesEmpty));
                OnPropertyChanged(nameof(ShowFavoritesLoadError));
                // Called once no reload is active any more.
                RefreshFavoritePageIfReady();
            }
        }
    }

    /// <summary>One page of the service's sessions under the chosen filters; null when the service cannot answer.</summary>
    private async Task<(List<SessionSummaryDto> Items, bool HasNext)?> ReadSessionPageAsync(
        int page, HashSet<Guid>? removed, CancellationToken ct)
    {
        // The "any" choice becomes null, so the service does not filter on that field.
        var simulator = EffectiveFilterSimulator;
        string? sessionType = IsAny(SelectedFilterSessionType) ? null : SelectedFilterSessionType;
        string? car = IsAny(SelectedFilterCar) ? null : SelectedFilterCar;
        string? track = IsAny(SelectedFilterTrack) ? null : SelectedFilterTrack;
        var date = DateApiValue();
        var duration = DurationApiValue();
        // With removed null, Contains yields null, which is not true, so the session is kept.
        bool Kept(SessionSummaryDto s) => removed?.Contains(s.Id) != true;

        if (!ShowFavoritesOnly)
        {
            var list = await _apiClient.GetSessionsAsync(page, PageSize, simulator, sessionType, car, track,
                date, duration, ct);
            if (list is null) return null;
            // HasNext is guessed from a full page before deleted sessions are removed. With a page
            // size of 20, a reply of 20 reports a next page even if none follows.
            return (list.Where(Kept).ToList(), list.Count >= PageSize);
        }

        // Favourites are marked locally: batches are read until the page and one more favourite are known.
        var favorites = new List<SessionSummaryDto>();
        // One favourite beyond the page proves that a next page exists. For page 2 with a page
        // size of 20, 41 favourites are wanted.
        var wanted = page * PageSize + 1;
        // Batches of 50 are read until enough favourites are known or the service returns a short
        // batch.
        for (int batch = 1; favorites.Count < wanted; batch++)
        {
            var list = await _apiClient.GetSessionsAsync(batch, FavoritesBatchSize, simulator, sessionType, car, track,
                date, duration, ct);
            // One failed batch fails the whole page, and no partial favourites are shown.
            if (list is null) return null;
            favorites.AddRange(list.Where(s => Kept(s) && Cleanup?.IsFavorite(s.Id) == true));
            if (list.Count < FavoritesBatchSize) break;
        }
        // With 41 favourites gathered for page 2 and a page size of 20, this skips 20, takes 20,
        // and HasNext is 41 > 40.
        return (favorites.Skip((page - 1) * PageSize).Take(PageSize).ToList(), favorites.Count > page * PageSize);
    }

    /// <summary>The simulators the pilot has sessions for; the dependent choices follow the chosen simulator.</summary>
    private async Task LoadFilterOptionsAsync()
    {
        // The token is captured before the request. A reply that arrives after a sign-in change is
        // dropped, so one account's filters never reach another.
        var token = _apiClient.JwtToken;
        var options = await _apiClient.GetSessionFiltersAsync();
        if (!string.Equals(token, _apiClient.JwtToken, StringComparison.Ordinal)) return;
        if (options is null)
        {
            // The loaded flags stay unchanged, so the next LoadSessionsAsync(null) tries again.
            FilterOptionsError = Loc.T("analysis.browse.unavailable");
            return;
        }

        // Clearing the dependent simulator makes EnsureDependentFilterOptionsAsync rebuild car and
        // track choices for the new data.
        _sessionFilterOptions.Reset(options);
        _dependentOptionsSimulator = null;
        // Records which sign-in these choices belong to; LoadSessionsAsync compares it with the
        // current JwtToken.
        _filterOptionsOwnerToken = token;
        _filterOptionsLoaded = true;
        _filterOptionsStaleAfterDelete = false;
        // Suppresses RefreshFilteredSessions while the choices are rebuilt and the selection is
        // restored.
        _isUpdatingFilters = true;
        try
        {
            var previous = SelectedFilterSimulator;
            FilterSimulators.Clear();
            FilterSimulators.Add(AnyLabel);
            foreach (var simulator in options.Simulators)
                FilterSimulators.Add(SimulatorIdMap.ToFilterLabel(simulator));
            // The earlier simulator stays selected when it is still offered, otherwise the choice
            // falls back to "any".
            SelectedFilterSimulator = FilterSimulators.Contains(previous) ? previous : AnyLabel;
        }
        finally
        {
            // Cleared in finally, so an exception while rebuilding does not leave filter changes
            // ignored for good.
            _isUpdatingFilters = false;
        }
    }

    private void OnSessionModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to a session's checkbox affects the bulk counts and the delete command.
        if (e.PropertyName == nameof(SessionDisplayModel.IsCheckedForBulk))
            NotifyBulkSelectionChanged();
    }

    /// <summary>
    /// Refreshes every binding derived from the checked sessions, plus the delete command's
    /// CanExecute.
    /// </summary>
    private void NotifyBulkSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedBulkCount));
        OnPropertyChanged(nameof(SelectedBulkCountLabel));
        OnPropertyChanged(nameof(AreAllOnPageSelected));
        OnPropertyChanged(nameof(ShowFavoritesEmpty));
        DeleteSelectedSessionsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUseSessionList))]
    private void ToggleBulkSelectMode()
    {
        // Leaving bulk mode unchecks every session, so no hidden selection survives into the next
        // bulk delete.
        IsBulkSelectMode = !IsBulkSelectMode;
        if (!IsBulkSelectMode) ClearBulkSelection();
    }

    [RelayCommand(CanExecute = nameof(CanUseBulkSelection))]
    private void SelectAllOnPage()
    {
        // Only the sessions of the current page are checked.
        foreach (var session in Sessions) session.IsCheckedForBulk = true;
        NotifyBulkSelectionChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUseBulkSelection))]
    private void ClearBulkSelection()
    {
        foreach (var session in Sessions) session.IsCheckedForBulk = false;
        NotifyBulkSelectionChanged();
    }

    /// <summary>Deletes one session of the page through the deletion coordinator, as the bulk delete does.</summary>
    [RelayCommand(CanExecute = nameof(CanUseSessionList))]
    private async Task DeleteSession(SessionDisplayModel? session)
    {
        // A null session from the view does nothing.
        if (session is null) return;
        // The owner is captured before the dialog, since the account may change while it is open.
        var pageOwner = Cleanup?.Current;
        // A host-supplied confirmation gets the count 1; without it, the standard warning dialog
        // asks instead.
        if (!(BulkDeleteConfirmation?.Invoke(1)
              ?? ConfirmDialog.Confirm(Loc.T("diary.confirmDelete"), Loc.T("diary.confirmDeleteTitle"),
                  ConfirmDialogKind.Warning, Loc.T("diary.delete"), Loc.T("common.cancel"))))
            return;

        // A counter rather than a flag, so overlapping deletions keep IsLoading true until the
        // last one ends.
        _sessionMutationsActive++;
        RefreshIsLoading();
        try
        {
            SessionDeletionOutcome outcome;
            try
            {
                // The coordinator is used only when the session was loaded under the still-current
                // owner. Otherwise, or when the delegate throws, the outcome is Failed.
                outcome = pageOwner is not null && session.OwnerScope == pageOwner && DeleteWithCoordinator is not null
                    ? await DeleteWithCoordinator(session.Id)
                    : new SessionDeletionOutcome(SessionDeletionOutcomeKind.Failed);
            }
            catch { outcome = new SessionDeletionOutcome(SessionDeletionOutcomeKind.Failed); }

            switch (outcome.Kind)
            {
                case SessionDeletionOutcomeKind.Completed:
                    // A deleted session that is still open in the detail view is closed first.
                    if (SelectedSession?.Id == session.Id) CloseDetail();
                    // The deleted id is passed as removed, so the session stays hidden even while
                    // the service still lists it.
                    var listed = await LoadSessionsCoreAsync(true, true, new HashSet<Guid> { session.Id }, false);
                    // The deletion itself succeeded, so only a failed list reload is reported as
                    // an error.
                    ReportBulkDelete(listed == SessionsLoadOutcome.Failed
                        ? new BulkDeleteFeedback(true, Loc.T("diary.deletedBulkListFailed", 1), Loc.T("diary.deleteError"))
                        : new BulkDeleteFeedback(false, Loc.T("diary.deletedBulkOk", 1), Loc.T("diary.deletedTitle")));
                    break;
                case SessionDeletionOutcomeKind.Pending:
                    // Marked pending only when the owner did not change during the deletion call.
                    if (Cleanup?.Current == pageOwner) Cleanup?.MarkDeletionPending(session.Id);
                    var message = Loc.T("cleanup.bulkResult", 0, 1, 0);
                    // This outcome code adds a note about the source to the message.
                    if (outcome.Code == "SOURCE_IDENTITY_UNKNOWN") message += " " + Loc.T("cleanup.sourcePending");
                    ReportBulkDelete(new BulkDeleteFeedback(true, message, Loc.T("cleanup.title")));
                    break;
                default:
                    // Failed and any other outcome are reported as zero of one deleted.
                    ReportBulkDelete(new BulkDeleteFeedback(true, Loc.T("diary.deletedBulkPartial", 0, 1), Loc.T("diary.deleteError")));
                    break;
            }
        }
        finally
        {
            // Decremented in finally, so a throwing reload cannot leave the list locked.
            _sessionMutationsActive--;
            RefreshIsLoading();
        }
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(SessionDisplayModel? session)
    {
        // Needs an owner scope and a cleanup service. Adding the (scope, id) pair fails when a
        // toggle for that session is already running, so double clicks are ignored.
        if (session?.OwnerScope is not { } scope || Cleanup is not { } cleanup
            || !_changingFavorites.Add((scope, session.Id)))
            return;
        try
        {
            // Requests the opposite of the flag the model shows now.
            await cleanup.SetFavoriteAsync(scope, session.Id, !session.IsFavorite);
        }
        finally
        {
            // Removed in finally, so a failed request does not block later toggles.
            _changingFavorites.Remove((scope, session.Id));
        }
    }

    /// <summary>Opens a session: its detail from the service, its capture from the local store when the service has none.</summary>
    [RelayCommand]
    private async Task SelectSessionAsync(SessionDisplayModel? session)
    {
        if (session is null) return;
        // Each open takes a new version; CloseDetail also bumps it. The account is captured before
        // any await.
        var version = ++_detailRequestVersion;
        var account = _apiClient.CurrentUser?.Id;
        IsDetailVisible = true;
        IsDetailLoading = true;
        try
        {
            // When the service has no capture for the session, it is read from the local store by
            // the detail's id.
            var detail = await _apiClient.GetSessionDetailAsync(session.Id);
            if (detail is not null && detail.Capture is null)
                detail.Capture = await _localCaptureLoader(detail.Id);
            // A newer selection or CloseDetail supersedes this result, which is then dropped
            // silently.
            if (version != _detailRequestVersion) return;
            if (detail is null)
            {
                // On failure, the detail view stays visible only if a session was already open.
                IsDetailVisible = SelectedSession is not null;
                ConfirmDialog.Error(Loc.T("diary.loadFailed"));
                return;
            }

            // Comparison and lap choices belong to the previous session and are reset before the
            // new one is shown.
            ComparisonEntries.Clear();
            PrimaryChartLap = null;
            SelectedLap = null;
            LapToAdd = null;
            SelectedDetailTabIndex = 0;
            SetLoadedDetail(detail, account);
            BuildLaps(detail);
        }
        finally
        {
            // Only the newest request clears the loading state.
            if (version == _detailRequestVersion) IsDetailLoading = false;
        }
    }

    /// <summary>The lap table of the open session, its best marks and its averages.</summary>
    private void BuildLaps(SessionDetailDto detail)
    {
        var isPista = IsPistaSession;
        // Laps are ordered by SequenceIndex, so stints and sequence numbers follow recording
        // order.
        var laps = detail.Laps.OrderBy(l => l.SequenceIndex).ToList();
        SessionSectorCount = InferSessionSectorCount(laps);
        // Bests come only from complete racing laps. A time of zero means missing and is ignored,
        // and the best is 0 when no lap qualifies.
        var complete = laps.Where(IsCompleteRacingLap).ToList();
        int Best(Func<LapDto, int> pick) => complete.Select(pick).Where(ms => ms > 0).DefaultIfEmpty(0).Min();
        var bestLap = Best(l => l.LapTimeMs);
        var bestS1 = Best(l => l.S1Ms);
        var bestS2 = Best(l => l.S2Ms);
        var bestS3 = Best(l => l.S3Ms);
        // The highest top speed among complete laps, or 0 when there are none.
        var bestSpeed = complete.Select(l => l.MaxSpeedKmh).DefaultIfEmpty(0f).Max();

        _allLaps.Clear();
        Laps.Clear();
        int stint = 1, previousLapNumber = 0, sequence = 0;
        foreach (var lap in laps)
        {
            // A lap without a positive SequenceIndex takes the previous number plus one. For
            // example, indices 1, 2, 0 become 1, 2, 3.
            sequence = lap.SequenceIndex > 0 ? lap.SequenceIndex : sequence + 1;
            // The simulator's lap counter starting again marks a new stint.
            if (lap.LapNumber > 0 && previousLapNumber > 0 && lap.LapNumber <= previousLapNumber) stint++;
            // Only positive lap numbers update the reference. For example, lap numbers 5, 6, 1
            // start stint 2 at lap 1.
            if (lap.LapNumber > 0) previousLapNumber = lap.LapNumber;
            // Incomplete laps are never marked best, even when their time matches. Ties mark every
            // matching lap.
            var valid = IsCompleteRacingLap(lap);
            var model = new LapDisplayModel(lap,
                isBest: valid && lap.LapTimeMs == bestLap,
                bestLapTimeMs: bestLap,
                sequenceNumber: sequence,
                stintNumber: stint,
                isBestLapTime: valid && lap.LapTimeMs == bestLap,
                isBestS1: valid && lap.S1Ms > 0 && lap.S1Ms == bestS1,
                isBestS2: valid && lap.S2Ms > 0 && lap.S2Ms == bestS2,
                isBestS3: valid && lap.S3Ms > 0 && lap.S3Ms == bestS3,
                isBestSpeedMax: valid && bestSpeed > 0f && lap.MaxSpeedKmh == bestSpeed,
                sessionCompound: detail.TyreCompound,
                requireSampleObservations: isPista);
            _allLaps.Add(model);
            Laps.Add(model);
        }
        TotalLapsCount = laps.Count;

        // A theoretical best exists only with three sectors, each having a best. For example,
        // 30000 + 40000 + 35000 ms gives 105000, shown as 1:45.000; a best lap of 106200 ms then
        // shows a gain of -1.200s.
        var theoretical = SessionSectorCount == 3 && bestS1 > 0 && bestS2 > 0 && bestS3 > 0 ? bestS1 + bestS2 + bestS3 : 0;
        TheoreticalBestText = theoretical > 0 ? FormatLapMs(theoretical) : Loc.T("analysis.na");
        PotentialGainText = theoretical > 0 && bestLap > theoretical
            ? $"-{(bestLap - theoretical) / 1000f:0.000}s" : Loc.T("analysis.na");

        // Runs after the lap lists are filled, since the complete-lap and add-lap lists are
        // rebuilt from them.
        CalculateSessionAverages(detail, isPista);
        RebuildCompleteLaps();
        RebuildAvailableLapsToAdd();
        // Opens on the best lap, or on the first lap when none is marked best.
        SelectedLap = Laps.FirstOrDefault(l => l.IsBest) ?? Laps.FirstOrDefault();
    }

    private static string FormatLapMs(int ms)
    {
        // Whole minutes are not capped at 59. For example, 105000 ms gives "1:45.000", and 3725000
        // ms gives "62:05.000".
        var ts = TimeSpan.FromMilliseconds(ms);
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    /// <summary>Leaves the open session and shows the list, re-read when sessions changed meanwhile.</summary>
    [RelayCommand]
    private void CloseDetail()
    {
        // Bumping the version makes a SelectSessionAsync still in flight discard its result.
        _detailRequestVersion++;
        IsDetailLoading = false;
        IsDetailVisible = false;
        ComparisonEntries.Clear();
        SetLoadedDetail(null, null);
        _allLaps.Clear();
        Laps.Clear();
        CompleteLaps.Clear();
        SelectedLap = null;
        PrimaryChartLap = null;
        // A deferred reload runs now. Its finally calls RefreshFavoritePageIfReady, so the direct
        // call below is skipped.
        if (_sessionsChangedWhileDetailOpen)
        {
            _sessionsChangedWhileDetailOpen = false;
            _ = LoadSessionsAsync();
            return;
        }
        RefreshFavoritePageIfReady();
    }

    /// <summary>Hands the open session's averages to the fuel calculator.</summary>
    [RelayCommand]
    private void PlanStrategy() =>
        _onPlanStrategy?.Invoke(SessionAvgFuelPerLap ?? 0, SessionAvgLapTimeMinutes ?? 0,
            SessionAvgLapTimeSeconds ?? 0, SessionEstTankCapacity ?? 0);

    private void ApplySetupCandidateFilter()
    {
        // The query is trimmed, so blank input shows every candidate.
        var query = SetupCandidateQuery.Trim();
        VisibleSetupCandidates.Clear();
        // The suggested-only switch is ignored in PISTA sessions. Title or subtitle matches ignore
        // case, and the highest rank comes first.
        foreach (var candidate in _setupCandidatePool
                     .Where(c => !ShowSuggestedSetupCandidatesOnly || c.IsSuggested || IsPistaSession)
                     .Where(c => query.Length == 0
                                 || c.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                                 || c.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(c => c.Rank))
            VisibleSetupCandidates.Add(candidate);
        // A selection hidden by the filter is cleared, so a candidate that is not listed cannot be
        // loaded.
        if (SelectedSetupCandidate is not null && !VisibleSetupCandidates.Contains(SelectedSetupCandidate))
            SelectedSetupCandidate = null;
        MarkAlreadyOnStint();
        OnPropertyChanged(nameof(HasSetupCandidates));
        OnPropertyChanged(nameof(SetupCandidateSummary));
        OnPropertyChanged(nameof(SetupCandidateEmptyHint));
    }

    /// <summary>Attaches the chosen setup (from the library or the simulator's folder) to the open session.</summary>
    private async Task LoadSelectedSetupCandidate()
    {
        var candidate = SelectedSetupCandidate;
        // Candidates already on the stint, or a call without an open session or a setup library,
        // do nothing.
        if (candidate is null || candidate.AlreadyOnStint || SelectedSession is null || _setupLibrary is null) return;
        // PISTA sessions take their own path and skip the file readers below.
        if (IsPistaSession)
        {
            await LoadPistaSetupCandidateAsync(candidate);
            return;
        }

        var catalogId = SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId);
        SetupSnapshot? snapshot = candidate.Snapshot;
        var source = "File";
        // A library candidate uses its chosen version, or the setup's active version when it has
        // none.
        if (snapshot is null && candidate.LibraryId is { } libraryId)
        {
            var setup = _setupLibrary.Library.GetSetup(libraryId);
            var version = setup is null ? null
                : _setupLibrary.Library.GetVersion(candidate.LibraryVersionId ?? setup.ActiveVersionId);
            snapshot = version?.Snapshot;
            StampSetupText(snapshot, version?.RawText);
            source = "Library";
        }
        else if (snapshot is null && candidate.File is { } file)
        {
            // The reader is chosen by catalog id; any id other than "ams2" or "lmu" uses the
            // Assetto Corsa reader.
            snapshot = catalogId == "ams2" ? Ams2SetupIO.ReadSetupFile(file.FullPath)
                : catalogId == "lmu" ? ReadLmuFile(file.FullPath)
                : AssettoCorsaSetupIO.ReadSetupFile(file.FullPath, out _);
        }
        // Either path may yield null when a setup, a version or a file cannot be read.
        if (snapshot is null)
        {
            ConfirmDialog.Error(Loc.T("diary.folderReadFailed"));
            return;
        }
        await AttachSnapshotToSessionAsync(snapshot, source, candidate.Title);
        // Candidates are rebuilt so the attached setup can show as already on the stint.
        RebuildSetupCandidates();
    }

    /// <summary>
    /// One option for each enum value; the label key is built from the value's name.
    /// </summary>
    private static IReadOnlyList<PistaPhaseOption> BuildPistaPhaseOptions() =>
        Enum.GetValues<PistaManualPhase>()
            .Select(phase => new PistaPhaseOption(phase, Loc.T("pista.manual.phase." + phase)))
            .ToList();

    /// <summary>AMS2 stores air/track temperature in the session's aid fields; "—" when not captured.</summary>
    private static string FormatAidTemp(float? celsius) =>
        celsius is { } value && value != 0f ? UnitDisplay.Instance.FormatTemp(value) : "—";

    /// <summary>
    /// Wind of zero or below counts as not captured and shows "—".
    /// </summary>
    private static string FormatAidWind(float? metersPerSecond) =>
        metersPerSecond is { } value && value > 0f ? UnitDisplay.Instance.FormatWind(value) : "—";

    /// <summary>
    /// Case-insensitive substring checks, so "Inter" in "Intermediate" or "Wet" in "Full Wet" count
    /// as wet.
    /// </summary>
    private static bool LooksWetCompound(string? compound) =>
        !string.IsNullOrWhiteSpace(compound)
        && (compound.Contains("wet", StringComparison.OrdinalIgnoreCase)
            || compound.Contains("rain", StringComparison.OrdinalIgnoreCase)
            || compound.Contains("inter", StringComparison.OrdinalIgnoreCase));
}
