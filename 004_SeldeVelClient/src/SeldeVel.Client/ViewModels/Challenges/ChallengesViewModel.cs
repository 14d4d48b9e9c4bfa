/*
 * Hosts the Challenges screen state: a paged list of challenge cards per section, the selected
 * challenge's leaderboard, the caller's own standing in Me, participation launch and abandoning.
 * All reads go through IChallengeReads. List loads and board loads each carry a version counter,
 * so only the newest response is applied. Selecting a challenge restarts a silent auto-refresh
 * loop and loads the board and Me together; after a launch, RefreshAfterAttemptAsync polls until
 * the caller's entry version changes. Host callbacks are optional: missing notifiers become
 * no-ops, and missing navigation callbacks make their actions do nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels.Challenges;

/// <summary>Main Challenges experience, anchored to the challenge read contract.</summary>
public partial class ChallengesViewModel : ObservableObject, IHistoryNavigable
{
    /// <summary>
    /// Used as the page size for both the card list and the leaderboard.
    /// </summary>
    public const int PageSize = 20;

    private readonly IChallengeReads _reads;
    private readonly Action<ChallengeParticipationPayloadDto>? _openParticipation;
    private readonly Action<Guid>? _openPilotProfile;
    private readonly Action<string> _notifySuccess;
    private readonly Action<string> _notifyError;
    private readonly Action<string> _notifyInfo;

    /// <summary>
    /// Without an abandon service, OffersAbandon is always false and the abandon commands return
    /// early.
    /// </summary>
    private readonly IChallengeAbandon? _abandon;
    /// <summary>
    /// A new GUID is made each time a confirmation begins and is sent with AbandonAsync. After
    /// NETWORK_ERROR or UNAUTHENTICATED the confirmation stays open, so a retry reuses the same
    /// key. Any other outcome resets it.
    /// </summary>
    private string _abandonKey = string.Empty;

    public ChallengesViewModel(
        IChallengeReads reads,
        Action<ChallengeParticipationPayloadDto>? openParticipation = null,
        Action<Guid>? openPilotProfile = null,
        ChallengeReferenceService? references = null,
        Func<ImportedChallengeLap, Task>? openInAnalysis = null,
        IChallengeAbandon? abandon = null,
        Action<string>? notifySuccess = null,
        Action<string>? notifyError = null,
        Action<string>? notifyInfo = null)
    {
        _abandon = abandon;
        _references = references;
        _openInAnalysis = openInAnalysis;
        // reads is the only required dependency; every other argument may be null.
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _openParticipation = openParticipation;
        _openPilotProfile = openPilotProfile;
        // Missing notifiers become empty lambdas, so later code calls them without null checks.
        _notifySuccess = notifySuccess ?? (_ => { });
        _notifyError = notifyError ?? (_ => { });
        _notifyInfo = notifyInfo ?? (_ => { });
        // A language change rebuilds the card items and raises a blanket change, so every bound
        // text is read again.
        Loc.Instance.LanguageChanged += (_, _) => RefreshLanguage();
    }

    /// <summary>Fixed effect list shown before committing, in locale display order.</summary>
    public ObservableCollection<string> AbandonEffects { get; } = new();

    [ObservableProperty]
    private bool _isMoreOptionsOpen;

    [ObservableProperty]
    private bool _isAbandonConfirming;

    [ObservableProperty]
    private bool _isAbandonBusy;

    [ObservableProperty]
    private string _abandonStatusText = string.Empty;

    /// <summary>True while the explicit post-launch 5 s re-check is in flight.</summary>
    [ObservableProperty]
    private bool _isAwaitingAttemptResult;

    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Holds the cancellation source of the current auto-refresh loop; RestartAutoRefresh cancels
    /// and replaces it on every selection change.
    /// </summary>
    private CancellationTokenSource? _autoRefresh;

    /// <summary>Automatic board refresh base interval; null disables it entirely.</summary>
    public TimeSpan? AutoRefreshInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Needs the abandon service, a selected challenge that is not cancelled, and a Me that is
    /// joined, not abandoned, and in the "active" state.
    /// </summary>
    public bool OffersAbandon =>
        _abandon is not null
        && SelectedChallenge is { IsCancelled: false }
        && Me is { Joined: true, Abandoned: false, State: "active" };

    /// <summary>
    /// The options menu hides while the confirmation is shown.
    /// </summary>
    public bool ShowMoreOptions => OffersAbandon && IsMoreOptionsOpen && !IsAbandonConfirming;

    public bool CanConfirmAbandon => OffersAbandon && IsAbandonConfirming && !IsAbandonBusy;

    public bool HasAbandonStatus => !string.IsNullOrEmpty(AbandonStatusText);

    [RelayCommand]
    private void ToggleMoreOptions()
    {
        if (!OffersAbandon)
        {
            return;
        }

        // Toggling also clears any old abandon status.
        IsMoreOptionsOpen = !IsMoreOptionsOpen;
        AbandonStatusText = string.Empty;
    }

    [RelayCommand]
    private void BeginAbandon()
    {
        if (!OffersAbandon || IsAbandonBusy)
        {
            return;
        }

        AbandonEffects.Clear();
        // The effects are listed in this fixed key order.
        foreach (var key in new[]
                 {
                     "challenges.abandon.effect.progressLost",
                     "challenges.abandon.effect.accessLost",
                     "challenges.abandon.effect.restartFromZero",
                     "challenges.abandon.effect.kept",
                 })
        {
            AbandonEffects.Add(Loc.T(key));
        }

        // The fresh key makes each confirmation a separate request for the server, while retries
        // within one confirmation share it.
        _abandonKey = Guid.NewGuid().ToString("D");
        AbandonStatusText = string.Empty;
        IsAbandonConfirming = true;
    }

    [RelayCommand]
    private void CancelAbandon()
    {
        // Ignored while a request is in flight, so the key and confirmation stay with that
        // request.
        if (IsAbandonBusy)
        {
            return;
        }

        ResetAbandon();
        AbandonStatusText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAbandon))]
    private async Task ConfirmAbandonAsync()
    {
        // Checked again because the command can also be run without going through CanExecute.
        if (!(CanConfirmAbandon && _abandon is not null
                                && SelectedChallenge is { } challenge && Me is { } me))
        {
            return;
        }

        IsAbandonBusy = true;
        AbandonStatusText = Loc.T("challenges.detail.loading");
        try
        {
            var outcome = await _abandon
                .AbandonAsync(challenge.Id, me.ParticipantGeneration, _abandonKey)
                .ConfigureAwait(true);
            // ALREADY_ABANDONED is handled like success. A null code counts as success only when
            // Ok is set; a failed outcome with a null code goes to the default branch.
            switch (outcome.Code)
            {
                case "ALREADY_ABANDONED":
                case null when outcome.Ok:
                    // The three refreshing cases reload the board and Me, which also recomputes
                    // OffersAbandon.
                    await RefreshAfterAbandonAsync(Loc.T("challenges.abandon.done"))
                        .ConfigureAwait(true);
                    break;
                case "VERSION_CONFLICT":
                    await RefreshAfterAbandonAsync(Loc.T("challenges.abandon.conflict"))
                        .ConfigureAwait(true);
                    break;
                case "CHALLENGE_NOT_ABANDONABLE":
                    await RefreshAfterAbandonAsync(Loc.T("challenges.abandon.notAbandonable"))
                        .ConfigureAwait(true);
                    break;
                case "NETWORK_ERROR":
                    // Connection and sign-in failures keep the confirmation open so it can be
                    // retried with the same key.
                    AbandonStatusText = Loc.T("challenges.detail.connection");
                    _notifyError(AbandonStatusText);
                    break;
                case "UNAUTHENTICATED":
                    AbandonStatusText = Loc.T("challenges.signInRequired");
                    _notifyError(AbandonStatusText);
                    break;
                default:
                    ResetAbandon();
                    AbandonStatusText = Loc.T("challenges.abandon.unavailable");
                    _notifyError(AbandonStatusText);
                    break;
            }
        }
        finally
        {
            IsAbandonBusy = false;
        }
    }

    /// <summary>
    /// Closes the card and does a non-silent reload of the board with Me, then shows the message.
    /// Success is notified only when the message equals the done text; the conflict and
    /// not-abandonable messages go to the info notifier.
    /// </summary>
    private async Task RefreshAfterAbandonAsync(string message)
    {
        ResetAbandon();
        CloseDetail();
        await LoadBoardAsync(append: false, reloadMe: true, silent: false).ConfigureAwait(true);
        AbandonStatusText = message;
        if (message == Loc.T("challenges.abandon.done"))
        {
            _notifySuccess(message);
        }
        else
        {
            _notifyInfo(message);
        }
    }

    private void ResetAbandon()
    {
        IsMoreOptionsOpen = false;
        IsAbandonConfirming = false;
        AbandonEffects.Clear();
        _abandonKey = string.Empty;
    }

    /// <summary>
    /// When a Me reload shows abandon is no longer possible, open menus are closed. While a request
    /// is busy they are left alone, so the confirmation does not vanish under it.
    /// </summary>
    private void OnAbandonStateChanged()
    {
        if (!OffersAbandon && (IsMoreOptionsOpen || IsAbandonConfirming) && !IsAbandonBusy)
        {
            ResetAbandon();
        }

        OnPropertyChanged(nameof(OffersAbandon));
        OnPropertyChanged(nameof(ShowMoreOptions));
        OnPropertyChanged(nameof(CanConfirmAbandon));
        ConfirmAbandonCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsMoreOptionsOpenChanged(bool value) => OnAbandonStateChanged();

    partial void OnIsAbandonConfirmingChanged(bool value) => OnAbandonStateChanged();

    partial void OnIsAbandonBusyChanged(bool value) => OnAbandonStateChanged();

    partial void OnAbandonStatusTextChanged(string value) => OnPropertyChanged(nameof(HasAbandonStatus));

    /// <summary>
    /// ShowNoTime stays hidden while the attempt result is being awaited.
    /// </summary>
    partial void OnIsAwaitingAttemptResultChanged(bool value) => OnPropertyChanged(nameof(ShowNoTime));

    partial void OnIsRefreshingChanged(bool value) => OnPropertyChanged(nameof(CanRefresh));

    public int BoardTotalEntries { get; private set; }

    /// <summary>
    /// Refresh is possible only while a non-cancelled challenge is shown and no manual refresh is
    /// running.
    /// </summary>
    public bool CanRefresh => ShowBoard && !IsRefreshing;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        if (SelectedChallenge is null)
        {
            return;
        }

        IsRefreshing = true;
        try
        {
            // Always reloads the caller's own entry too: an undetected competitive
            // state change must not leave a stale "active" snapshot for up to one
            // poll window.
            await LoadBoardAsync(append: false, reloadMe: true, silent: true).ConfigureAwait(true);
        }
        finally
        {
            IsRefreshing = false;
            // The command's CanExecute is raised explicitly; the IsRefreshing hook raises only the
            // CanRefresh property.
            RefreshCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LeaveUnavailableChallengeAsync(Guid challengeId)
    {
        // Ignored when the user has already moved to another challenge.
        if (SelectedChallenge?.Id != challengeId)
        {
            return;
        }

        await ClearSelectionAsync().ConfigureAwait(true);
        // The section list is reloaded so the unavailable card drops out, then the info text is
        // shown.
        await LoadSectionAsync(false).ConfigureAwait(true);
        _notifyInfo(Loc.T("challenges.notAvailable"));
    }

    /// <summary>
    /// Always stops the previous loop. A new loop starts only when a challenge is selected and
    /// AutoRefreshInterval is not null.
    /// </summary>
    private void RestartAutoRefresh()
    {
        _autoRefresh?.Cancel();
        _autoRefresh = null;
        OnPropertyChanged(nameof(CanRefresh));
        RefreshCommand.NotifyCanExecuteChanged();
        if (SelectedChallenge is not { } selected || AutoRefreshInterval is not { } interval)
        {
            return;
        }

        var cts = _autoRefresh = new CancellationTokenSource();
        _ = AutoRefreshLoopAsync(selected.Id, interval, cts.Token);
    }

    private async Task AutoRefreshLoopAsync(
        Guid challengeId, TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(interval, cancellationToken).ConfigureAwait(true);
                // The loop also stops by itself once a different challenge is selected, even if it
                // was never cancelled.
                if (SelectedChallenge?.Id != challengeId)
                {
                    return;
                }

                // A tick is skipped while the board is hidden, a board load shows its overlay, a
                // manual refresh runs or attempt polling is active. Skipped ticks do not end the
                // loop.
                if (!ShowBoard || IsLoadingBoard || IsRefreshing || IsAwaitingAttemptResult)
                {
                    continue;
                }

                try
                {
                    // Silent: no loading overlay. A failed tick simply waits for
                    // the next one; the board keeps its last rows.
                    await LoadBoardAsync(append: false, reloadMe: true, silent: true).ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Swallowed by design: the next tick retries.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the selection changes or the view closes.
        }
    }

    /// <summary>Re-checks the board after a launch until it shows the caller's new time.</summary>
    public async Task RefreshAfterAttemptAsync(
        Guid challengeId,
        int maxChecks = 24,
        TimeSpan? interval = null,
        CancellationToken cancellationToken = default)
    {
        // When the challenge is already open, the entry version is recorded before
        // OpenChallengeByIdAsync. That call may reload Me, and a time that arrives during it still
        // counts as new.
        var open = SelectedChallenge?.Id == challengeId && Me is not null;
        var previousEntryVersion = open ? Me!.Entry?.EntryVersionId : null;
        if (!await OpenChallengeByIdAsync(challengeId).ConfigureAwait(true))
        {
            return;
        }

        if (SelectedChallenge?.Id != challengeId)
        {
            return;
        }

        if (!open)
        {
            // When the challenge was not open, the baseline comes from the Me just loaded, so only
            // a time arriving after that ends the polling early.
            previousEntryVersion = Me?.Entry?.EntryVersionId;
        }

        IsAwaitingAttemptResult = true;
        try
        {
            // With the defaults, this is up to 24 checks five seconds apart, about two minutes.
            for (var i = 0; i < maxChecks; i++)
            {
                if (SelectedChallenge?.Id != challengeId)
                {
                    return;
                }

                var entryVersion = Me?.Entry?.EntryVersionId;
                // A first entry counts as new too: null before and any version now.
                if (entryVersion is not null && entryVersion != previousEntryVersion)
                {
                    return;
                }

                // The token cancels only the wait; the board load itself runs without it.
                await Task.Delay(interval ?? TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(true);
                if (SelectedChallenge?.Id != challengeId)
                {
                    return;
                }

                await LoadBoardAsync(append: false, reloadMe: true, silent: true).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // The view closed; the next normal open shows the server answer.
        }
        finally
        {
            IsAwaitingAttemptResult = false;
        }
    }

    // ---- State --------------------------------------------------------------

    [ObservableProperty]
    private ChallengesAvailability _availability = ChallengesAvailability.Unknown;

    [ObservableProperty]
    private ChallengeSection _selectedSection = ChallengeSection.Active;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isLoadingBoard;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _nicknameSearchText = string.Empty;

    [ObservableProperty]
    private string _errorText = string.Empty;

    [ObservableProperty]
    private string _boardErrorText = string.Empty;

    [ObservableProperty]
    private string _detailStatusText = string.Empty;

    [ObservableProperty]
    private string _setupCopyNotice = string.Empty;

    /// <summary>
    /// Filled by ShowSetup and cleared by CloseDetail.
    /// </summary>
    public ObservableCollection<string> SetupHistoryLines { get; } = new();

    [ObservableProperty]
    private string _participationStatusText = string.Empty;

    [ObservableProperty]
    private ChallengeCardItem? _selectedChallenge;

    [ObservableProperty]
    private ChallengeMeDto? _me;

    /// <summary>
    /// "none", "provisional" or "official" as compared by IsBoardProvisional and IsBoardOfficial;
    /// ClearSelectionAsync resets it to "none".
    /// </summary>
    [ObservableProperty]
    private string _boardRankingStatus = "none";

    /// <summary>
    /// A null cursor means no further page of cards; CanLoadMore reads it.
    /// </summary>
    private string? _nextCursor;

    /// <summary>
    /// The leaderboard's next-page cursor; null ends board paging.
    /// </summary>
    private string? _boardCursor;

    private readonly ChallengeReferenceService? _references;

    private readonly Func<ImportedChallengeLap, Task>? _openInAnalysis;

    private SavedChallengeSetup? _savedSetup;

    /// <summary>
    /// Bumped by CloseDetail. Every detail-side async step compares against a copy of it before
    /// applying results.
    /// </summary>
    private int _detailVersion;

    [ObservableProperty]
    private bool _isDetailOpen;

    [ObservableProperty]
    private bool _isDetailBusy;

    [ObservableProperty]
    private EntryDetailDto? _detail;

    [ObservableProperty]
    private bool _actionsRevoked;

    [ObservableProperty]
    private ChallengeSetupCopy? _setupPreview;

    [ObservableProperty]
    private ChallengeReportViewModel? _reportForm;

    /// <summary>
    /// The caller's imported lap keyed by challenge and entry version. Nothing in the reset paths
    /// clears it; it is replaced when either key changes.
    /// </summary>
    private (Guid ChallengeId, Guid VersionId, ImportedChallengeLap Lap)? _mineLap;

    [ObservableProperty]
    private LapComparison? _comparison;

    [ObservableProperty]
    private bool _isComparing;

    /// <summary>
    /// Holds whatever objects SetupFieldsBuilder returns, so the view decides how to present them.
    /// </summary>
    public ObservableCollection<object> SetupFieldGroups { get; } = new();

    public ObservableCollection<LeaderboardRowItem> BoardRows { get; } = [];

    // ---- Collections --------------------------------------------------------

    public ObservableCollection<ChallengeCardItem> Items { get; } = [];

    /// <summary>
    /// Status texts are cleared rather than translated. Each card item is replaced by a new one
    /// built from the same card, so its texts are rebuilt, and the empty-name change tells bindings
    /// that every property changed.
    /// </summary>
    private void RefreshLanguage()
    {
        ErrorText = string.Empty;
        BoardErrorText = string.Empty;
        ParticipationStatusText = string.Empty;
        DetailStatusText = string.Empty;
        AbandonStatusText = string.Empty;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i] = new ChallengeCardItem(Items[i].Card);
        }

        OnPropertyChanged(string.Empty);
    }

    partial void OnAvailabilityChanged(ChallengesAvailability value)
    {
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(NeedsAvailabilityRetry));
        OnPropertyChanged(nameof(ShowEmptyList));
    }

    partial void OnSelectedSectionChanged(ChallengeSection value)
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsUpcoming));
        OnPropertyChanged(nameof(IsHistory));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanLoadMore));
        OnPropertyChanged(nameof(ShowEmptyList));
        OnPropertyChanged(nameof(CanParticipate));
        ParticipateCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsLoadingBoardChanged(bool value)
    {
        OnPropertyChanged(nameof(CanLoadMoreBoard));
        OnPropertyChanged(nameof(ShowEmptyBoard));
    }

    /// <summary>
    /// Every non-blank error is also sent to the error notifier; clearing the text sends nothing.
    /// </summary>
    partial void OnErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(ShowEmptyList));
        if (!string.IsNullOrWhiteSpace(value))
        {
            _notifyError(value);
        }
    }

    partial void OnBoardErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(ShowEmptyBoard));
        if (!string.IsNullOrWhiteSpace(value))
        {
            _notifyError(value);
        }
    }

    partial void OnParticipationStatusTextChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _notifyError(value);
        }
    }

    /// <summary>
    /// Each selection change, including a change to null, restarts the auto-refresh loop for the
    /// new selection.
    /// </summary>
    partial void OnSelectedChallengeChanged(ChallengeCardItem? value)
    {
        RestartAutoRefresh();
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanNavigateBack));
        OnPropertyChanged(nameof(ShowBoard));
        OnPropertyChanged(nameof(ShowEmptyBoard));
        OnPropertyChanged(nameof(ShowNoTime));
        OnPropertyChanged(nameof(CanParticipate));
        ParticipateCommand.NotifyCanExecuteChanged();
    }

    partial void OnMeChanged(ChallengeMeDto? value)
    {
        // Sector differences against the caller depend on Me, so an open card rebuilds its
        // summary.
        if (Detail is not null)
        {
            RebuildDetailSummary();
        }

        OnPropertyChanged(nameof(HasMyEntry));
        OnPropertyChanged(nameof(ShowNoTime));
        OnPropertyChanged(nameof(MyPositionText));
        OnPropertyChanged(nameof(MyDeltaText));
        OnPropertyChanged(nameof(IsCompetitivelySuspended));
        OnPropertyChanged(nameof(CompetitiveStatusText));
        OnAbandonStateChanged();
        OnPropertyChanged(nameof(CanParticipate));
        ParticipateCommand.NotifyCanExecuteChanged();
    }

    partial void OnBoardRankingStatusChanged(string value)
    {
        OnPropertyChanged(nameof(IsBoardProvisional));
        OnPropertyChanged(nameof(IsBoardOfficial));
    }

    // ---- Computed visibility / availability --------------------------------

    public bool IsAvailable => Availability == ChallengesAvailability.Available;

    public bool NeedsAvailabilityRetry =>
        Availability is ChallengesAvailability.Unknown or ChallengesAvailability.CheckFailed;

    public bool IsActive => SelectedSection == ChallengeSection.Active;

    public bool IsUpcoming => SelectedSection == ChallengeSection.Upcoming;

    public bool IsHistory => SelectedSection == ChallengeSection.History;

    public bool HasItems => Items.Count > 0;

    public bool ShowEmptyList =>
        IsAvailable && !IsLoading && string.IsNullOrEmpty(ErrorText) && Items.Count == 0;

    public bool CanLoadMore => _nextCursor is not null && !IsLoading;

    public bool CanLoadMoreBoard => _boardCursor is not null && !IsLoadingBoard;

    public bool HasSelection => SelectedChallenge is not null;

    public bool ShowBoard => SelectedChallenge is { IsCancelled: false };

    public bool ShowEmptyBoard => ShowBoard && !IsLoadingBoard
        && string.IsNullOrEmpty(BoardErrorText) && BoardRows.Count == 0;

    public bool IsBoardProvisional => string.Equals(BoardRankingStatus, "provisional", StringComparison.Ordinal);

    public bool IsBoardOfficial => string.Equals(BoardRankingStatus, "official", StringComparison.Ordinal);

    public bool HasMyEntry => Me?.Entry is not null;

    /// <summary>
    /// "No time" needs a loaded Me without an entry and is suppressed while an attempt result is
    /// awaited.
    /// </summary>
    public bool ShowNoTime => ShowBoard && Me is not null && Me.Entry is null && !IsAwaitingAttemptResult;

    public string MyPositionText => Me?.Entry is { } mine
        ? $"#{mine.Position}  {FormatLap(mine.LapTimeMs)}"
        : string.Empty;

    public bool IsCompetitivelySuspended => Me?.CompetitiveState == "suspended";

    public string CompetitiveStatusText => IsCompetitivelySuspended
        ? Loc.T("challenges.competitiveSuspended")
        : string.Empty;

    public string MyDeltaText => Me?.Entry is { } mine
        ? FormatDelta(mine.DeltaToLeaderMs)
        : string.Empty;

    /// <summary>Start/Resume is offered only for an open, non-abandoned, joined active challenge.</summary>
    public bool CanParticipate =>
        SelectedChallenge is { IsCancelled: false } challenge
        && Me is { CanStartAttempt: true }
        && _openParticipation is not null
        && !IsLoading;

    /// <summary>
    /// 83,456 ms gives 1 minute, 23 seconds and 456 thousandths, shown as "1:23.456". 9,050 ms
    /// shows as "9.050", and a negative value gives an empty string.
    /// </summary>
    public static string FormatLap(long milliseconds)
    {
        if (milliseconds < 0)
        {
            return string.Empty;
        }

        var minutes = milliseconds / 60_000;
        var seconds = (milliseconds / 1000) % 60;
        var thousandths = milliseconds % 1000;
        return minutes > 0
            ? $"{minutes}:{seconds:00}.{thousandths:000}"
            : $"{seconds}.{thousandths:000}";
    }

    /// <summary>
    /// Only positive deltas are shown; zero and negative give an empty string.
    /// </summary>
    public static string FormatDelta(long milliseconds) =>
        milliseconds > 0 ? "+" + FormatLap(milliseconds) : string.Empty;

    // ---- Commands -----------------------------------------------------------

    /// <summary>Lightweight authenticated read deciding whether the section is offered.</summary>
    public async Task CheckAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        // Probes with a single-item active list. UNAUTHENTICATED leaves the state Unknown, and
        // other failures become CheckFailed; both keep NeedsAvailabilityRetry true.
        var outcome = await _reads.ListAsync("active", null, null, 1, cancellationToken)
            .ConfigureAwait(true);
        Availability = outcome switch
        {
            { Success: true } => ChallengesAvailability.Available,
            { Code: "NOT_FOUND" } => ChallengesAvailability.Unavailable,
            { Code: "UNAUTHENTICATED" } => ChallengesAvailability.Unknown,
            _ => ChallengesAvailability.CheckFailed,
        };
    }

    /// <summary>Re-checks only a failed offer state; an already-loaded section is never touched.</summary>
    public Task RetryAvailabilityIfNeededAsync(CancellationToken cancellationToken = default) =>
        NeedsAvailabilityRetry ? CheckAvailabilityAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Puts the view back to its unloaded state. Setting SelectedChallenge to null here also stops
    /// the auto-refresh loop through its change hook.
    /// </summary>
    public void ResetAvailability()
    {
        Availability = ChallengesAvailability.Unknown;
        CloseDetail();
        Items.Clear();
        BoardRows.Clear();
        _nextCursor = null;
        _boardCursor = null;
        SelectedChallenge = null;
        Me = null;
        ErrorText = string.Empty;
        BoardErrorText = string.Empty;
        ParticipationStatusText = string.Empty;
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CanLoadMore));
        OnPropertyChanged(nameof(ShowEmptyList));
    }

    /// <summary>
    /// Every section other than Active and Upcoming maps to "history".
    /// </summary>
    private static string SectionKey(ChallengeSection section) => section switch
    {
        ChallengeSection.Active => "active",
        ChallengeSection.Upcoming => "upcoming",
        _ => "history",
    };

    public async Task EnterAsync()
    {
        // The list is reloaded first. A selection kept from before then gets a silent board and Me
        // reload.
        await LoadSectionAsync(append: false).ConfigureAwait(true);
        if (SelectedChallenge is not null)
        {
            await LoadBoardAsync(append: false, reloadMe: true, silent: true).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task SelectSectionAsync(ChallengeSection section)
    {
        SelectedSection = section;
        SearchText = string.Empty;
        await ClearSelectionAsync().ConfigureAwait(true);
        await LoadSectionAsync(append: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Search applies only to History, the only section whose load sends SearchText.
        if (!IsHistory)
        {
            return;
        }

        await ClearSelectionAsync().ConfigureAwait(true);
        await LoadSectionAsync(append: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task LoadMoreAsync()
    {
        return CanLoadMore ? LoadSectionAsync(append: true) : Task.CompletedTask;
    }

    private int _listVersion;

    /// <summary>Every load bumps the list version; older responses are discarded.</summary>
    private async Task LoadSectionAsync(bool append)
    {
        // The section is captured now, so a response belongs to the section that was current when
        // the request started.
        var version = ++_listVersion;
        var section = SelectedSection;
        var query = section == ChallengeSection.History && !string.IsNullOrWhiteSpace(SearchText)
            ? SearchText.Trim()
            : null;
        var cursor = append ? _nextCursor : null;
        IsLoading = true;
        ErrorText = string.Empty;
        try
        {
            var outcome = await _reads.ListAsync(SectionKey(section), query, cursor, PageSize).ConfigureAwait(true);
            if (version != _listVersion)
            {
                return;
            }

            if (!outcome.Success || outcome.Data is null)
            {
                // NOT_FOUND switches the whole feature to Unavailable and leaves the current items
                // as they are.
                if (outcome.Code == "NOT_FOUND")
                {
                    Availability = ChallengesAvailability.Unavailable;
                    return;
                }

                ErrorText = ListFailure(outcome.Code);
                // A failed first page clears the list. A failed append keeps the loaded items and
                // the cursor, so Load more can be tried again.
                if (!append)
                {
                    Items.Clear();
                    _nextCursor = null;
                }

                return;
            }

            if (!append)
            {
                Items.Clear();
            }

            foreach (var item in outcome.Data.Items)
            {
                Items.Add(new ChallengeCardItem(item));
            }

            _nextCursor = outcome.Data.NextCursor;
            // A successful load also marks the feature as available.
            if (Availability != ChallengesAvailability.Available)
            {
                Availability = ChallengesAvailability.Available;
            }
        }
        finally
        {
            // Only the newest load clears IsLoading; the derived list flags are raised in every
            // case.
            if (version == _listVersion)
            {
                IsLoading = false;
            }

            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(CanLoadMore));
            OnPropertyChanged(nameof(ShowEmptyList));
        }
    }

    private static string ListFailure(string code) => code switch
    {
        "UNAUTHENTICATED" => Loc.T("challenges.signInRequired"),
        "NETWORK_ERROR" => Loc.T("challenges.connectionRequired"),
        _ => Loc.T("challenges.serverRejected"),
    };

    [RelayCommand]
    private async Task SelectChallengeAsync(ChallengeCardItem? item)
    {
        if (item is null)
        {
            await ClearSelectionAsync().ConfigureAwait(true);
            return;
        }

        // The card is closed before the selection changes, so its version bump stops detail loads
        // for the old challenge.
        CloseDetail();
        SelectedChallenge = item;
        NicknameSearchText = string.Empty;
        ParticipationStatusText = string.Empty;
        await LoadBoardAsync(append: false, reloadMe: true, silent: false).ConfigureAwait(true);
    }

    private Task ClearSelectionAsync()
    {
        // Bumping the board version makes any in-flight board load discard its response.
        _boardVersion++;
        CloseDetail();
        SelectedChallenge = null;
        Me = null;
        BoardRows.Clear();
        _boardCursor = null;
        BoardErrorText = string.Empty;
        ParticipationStatusText = string.Empty;
        BoardRankingStatus = "none";
        OnPropertyChanged(nameof(CanLoadMoreBoard));
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SearchNicknameAsync() =>
        SelectedChallenge is null ? Task.CompletedTask : LoadBoardAsync(append: false, reloadMe: false);

    [RelayCommand]
    private Task LoadMoreBoardAsync() =>
        CanLoadMoreBoard ? LoadBoardAsync(append: true, reloadMe: false) : Task.CompletedTask;

    private int _boardVersion;

    /// <summary>
    /// Records which non-silent load owns the overlay. If visible load 5 is followed by silent load
    /// 6, load 5's finally still clears IsLoadingBoard, and load 6 never touches it.
    /// </summary>
    private int _boardLoadingVersion;

    /// <summary>
    /// Reloads the caller's entry on fresh loads only: reloading on
    /// pagination or nickname filtering returns a different <c>me</c> snapshot
    /// (null while the caller is on an earlier page) and unwrites a shown result.
    /// </summary>
    private async Task LoadBoardAsync(bool append, bool reloadMe = true, bool silent = false)
    {
        if (SelectedChallenge is not { } challenge)
        {
            return;
        }

        var version = ++_boardVersion;
        // A cancelled challenge shows no board; everything is cleared without any request.
        if (challenge.IsCancelled)
        {
            BoardRows.Clear();
            _boardCursor = null;
            Me = null;
            BoardRankingStatus = "none";
            BoardErrorText = string.Empty;
            return;
        }

        if (!silent)
        {
            _boardLoadingVersion = version;
            IsLoadingBoard = true;
        }

        BoardErrorText = string.Empty;
        try
        {
            var nickname = string.IsNullOrWhiteSpace(NicknameSearchText) ? null : NicknameSearchText.Trim();
            // The board and Me requests start together before either is awaited.
            var boardTask = _reads.LeaderboardAsync(challenge.Id, append ? _boardCursor : null, nickname, PageSize);
            // A failed me-side read must not mask the already-loaded board.
            var meTask = reloadMe ? _reads.MeAsync(challenge.Id) : null;
            var board = await boardTask.ConfigureAwait(true);
            var me = meTask is null ? null : await meTask.ConfigureAwait(true);
            if (version != _boardVersion)
            {
                return;
            }

            if (reloadMe)
            {
                // A failed Me read sets Me to null, which hides the caller's standing and the
                // abandon option.
                Me = me is { Success: true, Data: not null } ? me.Data : null;
            }

            if (!board.Success || board.Data is null)
            {
                // NOT_FOUND gets the not-available text; other codes use the same texts as list
                // failures.
                BoardErrorText = board.Code == "NOT_FOUND"
                    ? Loc.T("challenges.notAvailable")
                    : ListFailure(board.Code);
                if (!append)
                {
                    BoardRows.Clear();
                    _boardCursor = null;
                }

                // A missing challenge on a first-page load leaves the selection and reloads the
                // section; a failed append only shows the error.
                if (board.Code == "NOT_FOUND" && !append)
                {
                    _ = LeaveUnavailableChallengeAsync(challenge.Id);
                }

                return;
            }

            if (!append)
            {
                BoardRows.Clear();
            }

            foreach (var row in board.Data.Items)
            {
                // The second argument tells each row whether a profile callback exists.
                BoardRows.Add(new LeaderboardRowItem(row, _openPilotProfile is not null));
            }

            _boardCursor = board.Data.NextCursor;
            BoardRankingStatus = board.Data.RankingStatus;
            // BoardTotalEntries raises no change event of its own.
            BoardTotalEntries = board.Data.TotalEntries;
        }
        finally
        {
            if (!silent && version == _boardLoadingVersion)
            {
                IsLoadingBoard = false;
            }

            OnPropertyChanged(nameof(CanLoadMoreBoard));
            OnPropertyChanged(nameof(ShowEmptyBoard));
        }
    }

    [RelayCommand]
    private void OpenProfile(LeaderboardRowItem? row)
    {
        if (row is { CanOpenProfile: true, PilotId: { } pilotId })
        {
            _openPilotProfile?.Invoke(pilotId);
        }
    }

    [RelayCommand(CanExecute = nameof(CanParticipate))]
    private async Task ParticipateAsync()
    {
        if (SelectedChallenge is not { } challenge || _openParticipation is null)
        {
            return;
        }

        ParticipationStatusText = string.Empty;
        // IsLoading doubles as the busy flag here; through CanParticipate it disables the command
        // while the context loads.
        IsLoading = true;
        try
        {
            // The canonical start view: a launch never hands over only a bare id.
            var outcome = await _reads.ParticipationContextAsync(challenge.Id).ConfigureAwait(true);
            if (!outcome.Success || outcome.Data is null)
            {
                // Outside DTO availability (abandoned/ended/cancelled/stale) is a
                // recoverable state: refresh, section and selection all stay intact.
                ParticipationStatusText = outcome.Code switch
                {
                    "NOT_FOUND" => Loc.T("challenges.notAvailable"),
                    "UNAUTHENTICATED" => Loc.T("challenges.signInRequired"),
                    "NETWORK_ERROR" => Loc.T("challenges.connectionRequired"),
                    _ => Loc.T("challenges.serverRejected"),
                };
                return;
            }

            // The host receives the full participation payload, not only the challenge id.
            _openParticipation(outcome.Data);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
