/*
 * View model for the social screen: it shows pages of pilots for the selected section, runs pilot
 * search and performs friend and block actions. Commands go through LoadAsync, which picks one of
 * three API calls based on Section and hands the page to Adopt, which fills Items and stores the
 * paging cursor. Actions go through MutateAsync, which sends a per-action key and then reloads the
 * list. IsBusy is shared by loads and actions, so only one of them runs at a time. EnterAsync
 * checks availability before the first load, and ResetAvailability sets the state back to Unknown
 * so the next entry checks again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.ViewModels.Social;

public partial class SocialViewModel : ObservableObject
{
    private readonly ISocialNetworkApi api;
    private readonly Action<Guid>? openProfile;
    /// <summary>
    /// Maps "operation:pilotId" to a generated key. A failed action keeps its entry, so a retry for
    /// the same pilot sends the same key. The entry is removed only after success.
    /// </summary>
    private readonly Dictionary<string, string> _keys = [];
    /// <summary>
    /// Cursor returned with the last page. Null after a fresh start or when the server reported no
    /// further page.
    /// </summary>
    private string? _nextCursor;
    public SocialViewModel(ISocialNetworkApi api, Action<Guid>? openProfile = null)
    {
        this.api = api;
        this.openProfile = openProfile;
        // A language change reloads or re-labels the list so localized text such as the fallback
        // nickname is produced again.
        Loc.Instance.LanguageChanged += (_, _) => RefreshLanguageAsync();
    }

    public ObservableCollection<SocialPilotRow> Items { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable))]
    private SocialAvailability _availability;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearch))]
    [NotifyPropertyChangedFor(nameof(IsUnavailableFeature))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private string _section = "friends";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSearch))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSearch))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _statusText = string.Empty;

    [ObservableProperty] private bool _hasMore;
    /// <summary>
    /// Unavailable sections only get their notice re-translated. Other sections reload if the
    /// feature is available and no load is running.
    /// </summary>
    public async Task RefreshLanguageAsync()
    {
        if (IsUnavailableFeature)
        {
            StatusText = Loc.T("social.notAvailable");
            return;
        }
        if (IsAvailable && !IsBusy)
        {
            await LoadAsync(append: false).ConfigureAwait(true);
        }
        // An empty property name tells bindings that every property changed, so all localized
        // bindings refresh.
        OnPropertyChanged(string.Empty);
    }

    public bool IsAvailable => Availability == SocialAvailability.Available;
    public bool IsSearch => Section == "search";
    public bool IsUnavailableFeature => Section is "teams" or "championships";
    /// <summary>
    /// Requires empty StatusText so the empty-list view never shows on top of an error or notice.
    /// </summary>
    public bool ShowEmpty => IsAvailable && !IsBusy && !IsUnavailableFeature && Items.Count == 0 && StatusText.Length == 0;
    public bool HasStatus => StatusText.Length > 0;
    /// <summary>
    /// Uses the trimmed length, so " ab " counts as 2 and passes, while "a" or 65 characters fail.
    /// It also fails while busy.
    /// </summary>
    public bool CanSearch => SearchText.Trim().Length is >= 2 and <= 64 && !IsBusy;

    public async Task CheckAvailabilityAsync()
    {
        // Requests a single friends entry as a probe. NOT_FOUND means the feature is absent, and
        // any other failure counts as an error.
        var result = await api.RelationshipsAsync("friends", null, 1).ConfigureAwait(true);
        Availability = result.Success ? SocialAvailability.Available
            : result.Code == "NOT_FOUND" ? SocialAvailability.Unavailable
            : SocialAvailability.Error;
    }

    public async Task EnterAsync()
    {
        // The check runs only when the state is not already Available. The load then runs only if
        // that check succeeded.
        if (Availability != SocialAvailability.Available)
        {
            await CheckAvailabilityAsync().ConfigureAwait(true);
        }
        if (Availability == SocialAvailability.Available)
        {
            await LoadAsync(append: false).ConfigureAwait(true);
        }
    }

    public void ResetAvailability()
    {
        // Back to Unknown so that the next EnterAsync checks availability again, with the list and
        // paging cleared.
        Availability = SocialAvailability.Unknown;
        Items.Clear();
        _nextCursor = null;
        HasMore = false;
        StatusText = string.Empty;
    }

    [RelayCommand]
    private async Task SelectSectionAsync(string section)
    {
        // Unknown section names are ignored and leave the current state unchanged.
        var valid = section is "search" or "friends" or "blocked" or "pending-received" or "pending-sent" or "teams" or "championships";
        if (!valid)
        {
            return;
        }
        Section = section;
        Items.Clear();
        _nextCursor = null;
        HasMore = false;
        StatusText = IsUnavailableFeature ? Loc.T("social.notAvailable") : string.Empty;
        // The search section loads nothing here. It waits for the search command.
        if (!IsUnavailableFeature && !IsSearch)
        {
            await LoadAsync(append: false).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private Task SearchAsync() => CanSearch ? LoadAsync(append: false) : Task.CompletedTask;

    [RelayCommand]
    private Task RefreshAsync() => IsUnavailableFeature ? Task.CompletedTask : LoadAsync(append: false);

    [RelayCommand]
    private Task LoadMoreAsync() => HasMore && !IsBusy ? LoadAsync(append: true) : Task.CompletedTask;

    /// <summary>
    /// Guarded by IsBusy. A non-append load first clears the list and the cursor, then picks the
    /// request by section.
    /// </summary>
    private async Task LoadAsync(bool append)
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        StatusText = string.Empty;
        if (!append)
        {
            Items.Clear();
            _nextCursor = null;
        }
        try
        {
            if (IsSearch)
            {
                // IsBusy is already true at this point, so CanSearch is false. The check comes
                // down to the trimmed text being shorter than 2, and the finally block still
                // clears IsBusy.
                if (!CanSearch && SearchText.Trim().Length < 2)
                {
                    return;
                }
                // The stored cursor is sent only when appending. A fresh load always starts from
                // the first page.
                var searched = await api.SearchPilotsAsync(SearchText.Trim(), append ? _nextCursor : null).ConfigureAwait(true);
                if (!Adopt(searched, page => page.NextCursor, page => page.Items.Select(item => new SocialPilotRow { PilotId = item.PilotId, Nickname = item.Nickname, AvatarUrl = item.AvatarUrl, Country = item.Country }), append))
                {
                    return;
                }
            }
            else if (Section == "blocked")
            {
                // Asks for pages of 50. Rows are marked as blocked so the view can offer
                // unblocking.
                var blocked = await api.BlocksAsync(append ? _nextCursor : null, 50).ConfigureAwait(true);
                if (!Adopt(blocked, page => page.NextCursor, page => page.Items.Select(item => new SocialPilotRow { PilotId = item.PilotId, Nickname = item.Nickname, AvatarUrl = item.AvatarUrl, IsBlocked = true }), append))
                {
                    return;
                }
            }
            else
            {
                var relationships = await api.RelationshipsAsync(Section, append ? _nextCursor : null, 50).ConfigureAwait(true);
                // A missing nickname falls back to a localized label. The relationship is kept on
                // the row because the friend actions need its request id and version.
                if (!Adopt(relationships, page => page.NextCursor, page => page.Items.Select(item => new SocialPilotRow { PilotId = item.PilotId, Nickname = item.Nickname ?? Loc.T("social.pilot"), AvatarUrl = item.AvatarUrl, Relationship = item }), append))
                {
                    return;
                }
            }
            // Items.Count is not an observable property, so ShowEmpty is raised by hand after the
            // list changes.
            OnPropertyChanged(nameof(ShowEmpty));
        }
        finally
        {
            // Runs on early return and on exceptions, so the view never stays busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// On failure it sets a status message and returns false, and NOT_FOUND also marks the feature
    /// unavailable. On success it replaces or appends the rows. The new cursor decides HasMore: a
    /// null cursor ends paging.
    /// </summary>
    private bool Adopt<T>(ChallengeApiResult<T> result, Func<T, string?> cursor, Func<T, IEnumerable<SocialPilotRow>> rows, bool append) where T : class
    {
        if (!result.Success || result.Data is null)
        {
            StatusText = result.Code == "UNAUTHENTICATED" ? Loc.T("social.signInRequired") : Loc.T("social.loadFailed");
            if (result.Code == "NOT_FOUND")
            {
                Availability = SocialAvailability.Unavailable;
            }
            return false;
        }
        if (!append)
        {
            Items.Clear();
        }
        foreach (var row in rows(result.Data))
        {
            Items.Add(row);
        }
        _nextCursor = cursor(result.Data);
        HasMore = _nextCursor is not null;
        return true;
    }

    [RelayCommand]
    private void OpenProfile(SocialPilotRow? row)
    {
        if (row is not null)
        {
            openProfile?.Invoke(row.PilotId);
        }
    }

    private string Key(string operation, Guid pilot)
    {
        // For example "block:" followed by the pilot id in hyphenated form. The value is a new
        // GUID in 32-digit form, reused until removed.
        var key = $"{operation}:{pilot:D}";
        if (!_keys.TryGetValue(key, out var value))
        {
            _keys[key] = value = Guid.NewGuid().ToString("N");
        }
        return value;
    }

    /// <summary>
    /// Exceptions from send count as failure. On success the key is dropped and the current section
    /// is reloaded.
    /// </summary>
    private async Task MutateAsync(SocialPilotRow row, string operation, Func<string, Task<bool>> send)
    {
        if (row is null || IsBusy) return;
        IsBusy = true;
        StatusText = string.Empty;
        var key = Key(operation, row.PilotId);
        var success = false;
        try
        {
            success = await send(key).ConfigureAwait(true);
        }
        catch
        {
            success = false;
        }

        if (success)
        {
            _keys.Remove($"{operation}:{row.PilotId:D}");
            // Must be cleared before LoadAsync, which would otherwise return at once because of
            // its busy guard.
            IsBusy = false;
            await LoadAsync(append: false).ConfigureAwait(true);
        }
        else
        {
            StatusText = Loc.T("social.actionFailed");
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only rows with a request id can be accepted. Accept, reject and cancel share
    /// ResolveFriendRequestAsync, differ by the action string, and pass the relationship version.
    /// </summary>
    [RelayCommand]
    private Task AcceptAsync(SocialPilotRow? row) => row?.Relationship?.RequestId is Guid id ? MutateAsync(row, "accept", async key => (await api.ResolveFriendRequestAsync(id, "accept", row.Relationship.Version, key)).Success) : Task.CompletedTask;
    [RelayCommand]
    private Task RejectAsync(SocialPilotRow? row) => row?.Relationship?.RequestId is Guid id ? MutateAsync(row, "reject", async key => (await api.ResolveFriendRequestAsync(id, "reject", row.Relationship.Version, key)).Success) : Task.CompletedTask;
    [RelayCommand]
    private Task CancelAsync(SocialPilotRow? row) => row?.Relationship?.RequestId is Guid id ? MutateAsync(row, "cancel", async key => (await api.ResolveFriendRequestAsync(id, "cancel", row.Relationship.Version, key)).Success) : Task.CompletedTask;
    [RelayCommand]
    private Task RemoveAsync(SocialPilotRow? row)
    {
        // Removing needs the relationship for its version. Rows from search or the blocked list
        // have none.
        if (row?.Relationship is null)
        {
            return Task.CompletedTask;
        }
        return MutateAsync(row, "remove", async key =>
            (await api.RemoveFriendAsync(row.PilotId, row.Relationship.Version, key).ConfigureAwait(true)).Success);
    }
    [RelayCommand]
    private Task BlockAsync(SocialPilotRow? row) => row is null ? Task.CompletedTask : MutateAsync(row, "block", async key => (await api.BlockPilotAsync(row.PilotId, key)).Success);
    [RelayCommand]
    private Task UnblockAsync(SocialPilotRow? row) => row is null ? Task.CompletedTask : MutateAsync(row, "unblock", async key => (await api.UnblockPilotAsync(row.PilotId, key)).Success);
}
