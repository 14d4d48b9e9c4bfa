/*
 * Backs the diary's social-laps panel. Each section reload reads every page of the matching
 * publication list from the API, or the saved-lap store, then resolves friend names and rebuilds
 * its collection newest first; a failed page leaves the current rows in place. Sharing takes two
 * steps: BeginShareAsync fills the friend and setup choices for one lap, then ConfirmShareAsync
 * builds the lap source, shares it with the lap's epoch, and records the epoch and a memo.
 * Withdrawals go through the epochs service and deletions through the eraser. Confirmations,
 * previews and notifications are injected callbacks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using LapPreview = SeldeVel.Client.Services.Social.LapPreview;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// The diary's lap-sharing sections: sharing a lap of the open session with friends, the laps
/// friends shared (view, save), the laps the pilot shared (recipients, withdraw, open the session)
/// and the saved laps (view, delete), with the read-only viewer of one lap.
/// </summary>
public sealed partial class DiarySocialLapsViewModel : ObservableObject
{
    /// <summary>
    /// Items requested per page; ReadAllAsync keeps following cursors, so this bounds each request,
    /// not the total.
    /// </summary>
    private const int PageLimit = 50;

    private readonly ISocialLapApi _api;
    private readonly Func<CancellationToken, Task<IReadOnlyList<(Guid PilotId, string Name)>>> _loadFriends;
    private readonly SocialLapSourceBuilder _sources;
    private readonly LapSharingService _sharing;
    private readonly ISocialLapEpochs _epochs;
    private readonly ISavedLapSource _savedLaps;
    private readonly string _appVersion;
    private readonly IDiaryLapSaver _saver;
    private readonly ISavedLapEraser _eraser;
    private readonly Func<DiarySavedLapItem, Task<bool>> _confirmDelete;
    private readonly Func<int, Task<bool>> _confirmBulkDelete;
    private readonly Func<int, Task<bool>> _confirmBulkWithdraw;
    private readonly Func<SocialPublicationDto, Task<SocialSetupResult<LapPreview>>> _preview;
    private readonly Func<Guid, Task<SocialSetupResult<OpenedSavedLap>>> _openSaved;
    private readonly ISharedLapMemos _memos;
    private readonly Func<IReadOnlyDictionary<Guid, DateTimeOffset>, Task<IReadOnlyList<SharedLapMemo>>> _recoverMemos;
    private readonly Func<IReadOnlyList<string>, Task<bool>> _confirmRegrant;

    /// <summary>
    /// The session last given to UpdateSessionAsync or BeginShareAsync; ConfirmShareAsync shares
    /// from it.
    /// </summary>
    private SessionDetailDto? _session;
    /// <summary>
    /// The lap chosen in BeginShareAsync; null while no share step is open, which makes
    /// ConfirmShareAsync do nothing.
    /// </summary>
    private (int SequenceIndex, int LapNumber, int LapTimeMs)? _shareLap;
    /// <summary>
    /// Replaced, not edited, on each load; sent items receive the dictionary current at their load.
    /// </summary>
    private Dictionary<Guid, string> _friendNames = new();

    public DiarySocialLapsViewModel(
        ISocialLapApi api,
        Func<CancellationToken, Task<IReadOnlyList<(Guid PilotId, string Name)>>> loadFriends,
        SocialLapSourceBuilder sources,
        LapSharingService sharing,
        ISocialLapEpochs epochs,
        ISavedLapSource savedLaps,
        string appVersion,
        IDiaryLapSaver saver,
        ISavedLapEraser eraser,
        Func<DiarySavedLapItem, Task<bool>> confirmDelete,
        Func<int, Task<bool>> confirmBulkDelete,
        Func<int, Task<bool>> confirmBulkWithdraw,
        Func<SocialPublicationDto, Task<SocialSetupResult<LapPreview>>> preview,
        Func<Guid, Task<SocialSetupResult<OpenedSavedLap>>> openSaved,
        ISharedLapMemos memos,
        Func<IReadOnlyDictionary<Guid, DateTimeOffset>, Task<IReadOnlyList<SharedLapMemo>>> recoverMemos,
        Func<IReadOnlyList<string>, Task<bool>> confirmRegrant)
    {
        _api = api;
        _loadFriends = loadFriends;
        _sources = sources;
        _sharing = sharing;
        _epochs = epochs;
        _savedLaps = savedLaps;
        _appVersion = appVersion;
        _saver = saver;
        _eraser = eraser;
        _confirmDelete = confirmDelete;
        _confirmBulkDelete = confirmBulkDelete;
        _confirmBulkWithdraw = confirmBulkWithdraw;
        _preview = preview;
        _openSaved = openSaved;
        _memos = memos;
        _recoverMemos = recoverMemos;
        _confirmRegrant = confirmRegrant;
    }

    public Action<string>? NotifySuccess { get; set; }
    public Action<string>? NotifyError { get; set; }
    public Action<Guid>? OpenSessionRequested { get; set; }

    public ObservableCollection<DiarySocialLapItem> ReceivedLaps { get; } = new();
    public ObservableCollection<DiarySocialLapItem> SentLaps { get; } = new();
    public ObservableCollection<DiarySavedLapItem> SavedLaps { get; } = new();
    public ObservableCollection<DiaryShareFriend> ShareFriends { get; } = new();
    public ObservableCollection<SocialLapSetupChoice> SetupChoices { get; } = new();

    /// <summary>
    /// One of received, sent or saved; any other value is read as received by IsEmpty and
    /// RefreshAsync.
    /// </summary>
    [ObservableProperty] private string _section = "received";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _canShareSession;

    [ObservableProperty] private bool _isShareOpen;
    [ObservableProperty] private string _shareLabel = string.Empty;
    [ObservableProperty] private bool _shareWithFriends;
    [ObservableProperty] private SocialLapSetupChoice? _selectedSetupChoice;

    [ObservableProperty] private bool _isViewerOpen;
    [ObservableProperty] private string _viewerLabel = string.Empty;
    [ObservableProperty] private IReadOnlyList<TelemetryFrameSlim>? _viewerFrames;
    /// <summary>The channels the viewed lap carries; null draws it as the simulator's own reading.</summary>
    [ObservableProperty] private IReadOnlySet<string>? _viewerChannels;

    public bool IsEmpty => Section switch
    {
        "sent" => SentLaps.Count == 0,
        "saved" => SavedLaps.Count == 0,
        _ => ReceivedLaps.Count == 0,
    };

    /// <summary>
    /// Closes the viewer first so it does not keep showing a lap of the section being left.
    /// </summary>
    public async Task SelectSectionAsync(string section)
    {
        Section = section;
        CloseViewer();
        await RefreshAsync();
    }

    /// <summary>Re-reads the shown section.</summary>
    public async Task RefreshAsync()
    {
        IsBusy = true;
        StatusText = string.Empty;
        try
        {
            switch (Section)
            {
                case "sent": await LoadSentAsync(); break;
                case "saved": await LoadSavedAsync(); break;
                default: await LoadReceivedAsync(); break;
            }
        }
        catch (Exception ex)
        {
            // Any load failure shows its message in the panel instead of propagating to the
            // caller.
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Raised here because the loaders change the collections without notifying IsEmpty.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private async Task<List<SocialPublicationDto>?> ReadAllAsync(string section)
    {
        var all = new List<SocialPublicationDto>();
        string? cursor = null;
        // Follows NextCursor until the API returns none. One failed page discards everything read
        // so far and returns null, which makes the loaders return before clearing their lists.
        do
        {
            var page = await _api.LapPublicationsAsync(section, cursor, PageLimit);
            if (!page.Success || page.Data is null)
            {
                NotifyError?.Invoke(Loc.T("social.loadFailed"));
                return null;
            }
            all.AddRange(page.Data.Items);
            cursor = page.Data.NextCursor;
        } while (cursor is not null);
        return all;
    }

    private async Task LoadFriendNamesAsync()
    {
        // A pilot listed twice keeps the first name returned.
        _friendNames = (await _loadFriends(CancellationToken.None))
            .GroupBy(friend => friend.PilotId)
            .ToDictionary(group => group.Key, group => group.First().Name);
    }

    private async Task LoadReceivedAsync()
    {
        var publications = await ReadAllAsync("received");
        if (publications is null) return;
        await LoadFriendNamesAsync();
        // Publication ids already in the saved-lap store, used to mark received laps as saved.
        var saved = (await _savedLaps.ListAsync()).Select(entry => entry.PublicationId).ToHashSet();
        ReceivedLaps.Clear();
        foreach (var publication in publications.OrderByDescending(p => p.PublishedAtUtc))
        {
            var author = _friendNames.GetValueOrDefault(publication.OwnerId);
            // An owner missing from the friends list is shown with the fallback label, while the
            // name as found (null for that owner) is passed along too.
            ReceivedLaps.Add(new DiarySocialLapItem(publication, author ?? Loc.T("diary.social.friendFallback"), false, author)
            {
                IsAlreadySaved = saved.Contains(publication.Id),
            });
        }
    }

    private async Task LoadSentAsync()
    {
        var publications = await ReadAllAsync("sent");
        if (publications is null) return;
        await LoadFriendNamesAsync();
        // Copied into a mutable dictionary so recovered memos can be added next to the stored
        // ones.
        var memos = new Dictionary<Guid, SharedLapMemo>(await _memos.ListAsync());
        // Memos lost with another machine are rebuilt from the pilot's own sessions.
        var wanted = publications.Where(p => !memos.ContainsKey(p.SourceLocalId))
            .GroupBy(p => p.SourceLocalId)
            .ToDictionary(group => group.Key, group => group.Min(p => p.PublishedAtUtc));
        // Only sources without a memo are asked for, each with its earliest publication time. Each
        // recovered memo is stored so a later load finds it directly.
        foreach (var memo in await _recoverMemos(wanted))
        {
            await _memos.NoteAsync(memo);
            memos[memo.LapSourceId] = memo;
        }
        SentLaps.Clear();
        foreach (var publication in publications.OrderByDescending(p => p.PublishedAtUtc))
            SentLaps.Add(new DiarySocialLapItem(publication, Loc.T("diary.social.you"), true, null, _friendNames)
            {
                Memo = memos.GetValueOrDefault(publication.SourceLocalId),
            });
    }

    private async Task LoadSavedAsync()
    {
        await _eraser.CleanupAsync();
        SavedLaps.Clear();
        foreach (var entry in (await _savedLaps.ListAsync()).OrderByDescending(e => e.SavedAtUtc))
            SavedLaps.Add(new DiarySavedLapItem(entry));
    }

    /// <summary>Whether a lap of the open session can be shared (supported simulator, known identity and capture).</summary>
    public async Task UpdateSessionAsync(SessionDetailDto? session)
    {
        _session = session;
        // Reset before the await so sharing stays off while the new session is inspected.
        CanShareSession = false;
        if (session is null) return;
        var readiness = await _sources.InspectAsync(session);
        // Applies the result only if no later call replaced _session during the inspection, so a
        // slow answer for an old session cannot enable sharing for a new one.
        if (ReferenceEquals(_session, session)) CanShareSession = readiness.CanShare;
    }

    /// <summary>Opens the share step for one lap: the friends (with what they already hold) and the setup to send.</summary>
    public async Task BeginShareAsync(SessionDetailDto session, int sequenceIndex, int lapNumber, int lapTimeMs, string label)
    {
        _session = session;
        _shareLap = (sequenceIndex, lapNumber, lapTimeMs);
        ShareLabel = label;
        IsBusy = true;
        try
        {
            var friends = await _loadFriends(CancellationToken.None);
            var shared = await _sharing.FindSharedAsync(session.Id, sequenceIndex, lapNumber);
            // Without an earlier publication of this lap, or when the lookup fails, the map is
            // empty and every friend defaults to CanSend below.
            var standing = shared is { Success: true, Data: { } publication }
                ? LapSharingService.StandingOf(publication)
                : new Dictionary<Guid, LapRecipientStanding>();
            // The friends-audience toggle starts from the existing publication and is off when
            // there is none.
            ShareWithFriends = shared.Data?.FriendsAudienceEnabled == true;
            ShareFriends.Clear();
            foreach (var (pilotId, name) in friends)
                ShareFriends.Add(new DiaryShareFriend
                {
                    PilotId = pilotId,
                    Nickname = name,
                    Standing = standing.GetValueOrDefault(pilotId, LapRecipientStanding.CanSend),
                });

            SetupChoices.Clear();
            foreach (var entry in session.Setups.Where(entry => entry.Snapshot is not null))
                SetupChoices.Add(new SocialLapSetupChoice { EntryId = entry.Id, Label = entry.Label });
            // Only setups with a snapshot are offered, and the no-setup choice is always last, so
            // the first snapshot setup is preselected when one exists.
            SetupChoices.Add(new SocialLapSetupChoice { EntryId = null, Label = Loc.T("diary.social.noSetup") });
            SelectedSetupChoice = SetupChoices.FirstOrDefault();
            IsShareOpen = true;
        }
        catch (Exception ex)
        {
            NotifyError?.Invoke(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Also called after a successful share to close the step and drop its choices.
    /// </summary>
    [RelayCommand]
    private void CancelShare()
    {
        IsShareOpen = false;
        _shareLap = null;
        ShareFriends.Clear();
        SetupChoices.Clear();
    }

    [RelayCommand]
    private async Task ConfirmShareAsync()
    {
        // Does nothing unless BeginShareAsync set both the session and the lap.
        if (_session is not { } session || _shareLap is not { } lap) return;
        // Selected friends count only if available. Revoked friends among them need an explicit
        // confirmation, and declining cancels the whole share.
        var chosen = ShareFriends.Where(friend => friend.Selected && friend.IsAvailable).ToList();
        var regrant = chosen.Where(friend => friend.IsRevoked).ToList();
        if (regrant.Count > 0 && !await _confirmRegrant(regrant.Select(friend => friend.Nickname).ToList())) return;

        IsBusy = true;
        try
        {
            // A null source means the lap cannot be built from the session, reported as an unknown
            // lap.
            var source = await _sources.BuildAsync(session, lap.SequenceIndex, lap.LapNumber, lap.LapTimeMs, _appVersion);
            if (source is null)
            {
                NotifyError?.Invoke(Loc.T("diary.social.lapUnknown"));
                return;
            }
            // Derived from the session id, sequence index and lap number; the same id keys the
            // epoch and the memo.
            var lapSourceId = SocialLapExporter.LapSourceId(session.Id, lap.SequenceIndex, lap.LapNumber);
            var epoch = await _epochs.EpochAsync(lapSourceId);
            // Revoked friends are sent both in the recipient list and in the separate regrant
            // list.
            var result = await _sharing.ShareAsync(source, ShareWithFriends, chosen.Select(friend => friend.PilotId).ToList(),
                epoch, SelectedSetupChoice?.EntryId, regrant.Select(friend => friend.PilotId).ToList());
            if (!result.Success || result.Data is not { } outcome)
            {
                NotifyError?.Invoke(Loc.T("social.actionFailed"));
                return;
            }
            // The epoch is noted as shared and the memo written only after the server accepted the
            // share; a failure leaves both untouched.
            await _epochs.NoteSharedAsync(lapSourceId, epoch);
            // The memo keeps the session start as local-time text, plus what the server reports
            // about capture profile and setup inclusion.
            await _memos.NoteAsync(new SharedLapMemo(lapSourceId, session.Id, lap.SequenceIndex, lap.LapNumber, lap.LapTimeMs,
                session.CarModel, session.TrackName, session.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                outcome.CaptureProfile, outcome.SetupIncluded, DateTimeOffset.UtcNow));
            NotifySuccess?.Invoke(Loc.T("diary.social.shared", ShareLabel));
            CancelShare();
            // The sent list is reloaded only when it is the section on screen.
            if (Section == "sent") await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveLapAsync(DiarySocialLapItem? item)
    {
        if (item is not { CanSave: true }) return;
        // The known author name is preferred, with the displayed label as fallback; a fresh Guid
        // is passed with each save.
        var result = await _saver.SaveAsync(item.Publication, item.KnownAuthorName ?? item.Author, Guid.NewGuid());
        if (!result.Ok)
        {
            NotifyError?.Invoke(Loc.T("social.actionFailed"));
            return;
        }
        // Marks the row saved in place instead of reloading the received list.
        item.IsAlreadySaved = true;
        NotifySuccess?.Invoke(Loc.T("diary.social.saved"));
    }

    [RelayCommand]
    private async Task ViewLapAsync(DiarySocialLapItem? item)
    {
        if (item is not { CanView: true }) return;
        var preview = await _preview(item.Publication);
        if (!preview.Ok || preview.Value is not { } lap)
        {
            NotifyError?.Invoke(Loc.T("social.actionFailed"));
            return;
        }
        // The label appends the lap time as m:ss.fff, so 83456 ms shows 1:23.456. The viewer's
        // channels are the union of comparable and partial coverage.
        OpenViewer($"{item.Author} · {TimeSpan.FromMilliseconds(lap.LapTimeMs):m\\:ss\\.fff}", lap.Frames,
            lap.Coverage.Comparable.Concat(lap.Coverage.Partial).ToHashSet(StringComparer.Ordinal));
    }

    [RelayCommand]
    private async Task ViewSavedAsync(DiarySavedLapItem? item)
    {
        if (item is null) return;
        var opened = await _openSaved(item.Entry.Id);
        if (!opened.Ok || opened.Value is not { } saved)
        {
            NotifyError?.Invoke(Loc.T("diary.social.fileMissing"));
            return;
        }
        // Saved laps use their stored time text; a failed open is reported as a missing file.
        OpenViewer($"{item.Author} · {item.Time}", saved.Pack.Frames,
            saved.Coverage.Comparable.Concat(saved.Coverage.Partial).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Channels are set before frames, so a handler reacting to the new frames already sees the
    /// matching channel set.
    /// </summary>
    private void OpenViewer(string label, IReadOnlyList<TelemetryFrameSlim> frames, IReadOnlySet<string> channels)
    {
        ViewerLabel = label;
        ViewerChannels = channels;
        ViewerFrames = frames;
        IsViewerOpen = true;
    }

    /// <summary>
    /// Clears frames and channels as well, so a closed viewer holds no lap data.
    /// </summary>
    [RelayCommand]
    private void CloseViewer()
    {
        IsViewerOpen = false;
        ViewerFrames = null;
        ViewerChannels = null;
        ViewerLabel = string.Empty;
    }

    [RelayCommand]
    private async Task DeleteSavedAsync(DiarySavedLapItem? item)
    {
        // Needs the user's confirmation for the single item.
        if (item is null || !await _confirmDelete(item)) return;
        if (await DeleteSavedCoreAsync(item)) NotifySuccess?.Invoke(Loc.T("diary.social.deleted"));
    }

    [RelayCommand]
    private async Task DeleteSelectedSavedAsync()
    {
        var selected = SavedLaps.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0 || !await _confirmBulkDelete(selected.Count)) return;
        // Items are deleted one by one. A failure reports an error and skips that item, and the
        // success message counts only the ones removed.
        var deleted = 0;
        foreach (var item in selected)
            if (await DeleteSavedCoreAsync(item)) deleted++;
        if (deleted > 0) NotifySuccess?.Invoke(Loc.T("diary.social.deletedCount", deleted));
    }

    private async Task<bool> DeleteSavedCoreAsync(DiarySavedLapItem item)
    {
        // The row is removed from the list only after the eraser reports success.
        var result = await _eraser.DeleteAsync(item.Entry.Id);
        if (!result.Ok)
        {
            NotifyError?.Invoke(Loc.T("social.actionFailed"));
            return false;
        }
        SavedLaps.Remove(item);
        OnPropertyChanged(nameof(IsEmpty));
        return true;
    }

    [RelayCommand]
    private async Task WithdrawAsync(DiarySocialLapItem? item)
    {
        // The single withdrawal uses the bulk confirmation with a count of one.
        if (item is not { CanWithdraw: true } || !await _confirmBulkWithdraw(1)) return;
        await WithdrawCoreAsync(item);
        // The list is reloaded whatever the outcome, so its rows show the server's current state.
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task WithdrawSelectedAsync()
    {
        var selected = SentLaps.Where(item => item.IsSelected && item.CanWithdraw).ToList();
        if (selected.Count == 0 || !await _confirmBulkWithdraw(selected.Count)) return;
        foreach (var item in selected) await WithdrawCoreAsync(item);
        await RefreshAsync();
    }

    private async Task WithdrawCoreAsync(DiarySocialLapItem item)
    {
        // Only a Completed outcome counts as withdrawn; pending local or remote, rejected and
        // no-session outcomes are all reported as a failure.
        var outcome = await _epochs.WithdrawAsync(item.Publication.SourceLocalId);
        if (outcome.Kind is RemovalOutcomeKind.Completed)
            NotifySuccess?.Invoke(Loc.T("diary.social.withdrawn"));
        else
            NotifyError?.Invoke(Loc.T("social.actionFailed"));
    }

    [RelayCommand]
    private void OpenSession(DiarySocialLapItem? item)
    {
        // Opens the session only for an item that allows it and has a memo, using the memo's
        // session id.
        if (item is { CanOpenSession: true, Memo: { } memo }) OpenSessionRequested?.Invoke(memo.SessionId);
    }
}
