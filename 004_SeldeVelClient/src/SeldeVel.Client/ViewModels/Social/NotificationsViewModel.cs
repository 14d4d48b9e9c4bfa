using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.ViewModels.Social;

/// <summary>
/// The notification inbox. The service polls in the background while the pilot is signed in; every change it
/// reports is applied to the list on the UI thread. Opening an item marks it read and hands it to the shell.
/// </summary>
public partial class NotificationsViewModel : ObservableObject
{
    private readonly NotificationService _service;
    private readonly Func<InboxItemModel, bool> _open;
    private readonly Func<InboxItemModel, bool> _canOpen;
    private CancellationTokenSource? _polling;

    public NotificationsViewModel(
        NotificationService service,
        Func<InboxItemModel, bool> open,
        Func<InboxItemModel, bool> canOpen)
    {
        _service = service;
        _open = open;
        _canOpen = canOpen;
        _service.Changed += () => Application.Current?.Dispatcher?.BeginInvoke(Apply);
        Loc.Instance.LanguageChanged += (_, _) => Apply();
    }

    public ObservableCollection<NotificationItemViewModel> Items { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int _unreadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _hasMore;

    public bool HasUnread => UnreadCount > 0;
    public bool HasStatus => StatusText.Length > 0;
    public bool ShowEmpty => !IsBusy && Items.Count == 0 && StatusText.Length == 0;

    public void StartPolling()
    {
        if (_polling is not null)
            return;
        _polling = new CancellationTokenSource();
        _ = PollAsync(_polling.Token);
    }

    public void StopPolling()
    {
        _polling?.Cancel();
        _polling?.Dispose();
        _polling = null;
    }

    public void Wake() => _service.Wake();

    /// <summary>Shows what the service holds; once polling stopped (signed out) the inbox is empty.</summary>
    public void Apply()
    {
        var polling = _polling is not null;
        Items.Clear();
        if (polling)
        {
            foreach (var item in _service.Items)
                Items.Add(new NotificationItemViewModel(item, _canOpen(item)));
        }
        UnreadCount = polling ? _service.UnreadCount : 0;
        HasMore = polling && _service.NextCursor is not null;
        StatusText = !polling ? string.Empty : _service.State switch
        {
            NotificationPollState.SignedOut => Loc.T("notifications.signInRequired"),
            NotificationPollState.Unavailable => Loc.T("notifications.unavailable"),
            NotificationPollState.Backoff when Items.Count == 0 => Loc.T("notifications.loadFailed"),
            _ => string.Empty,
        };
        OnPropertyChanged(nameof(ShowEmpty));
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _service.RunAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            await _service.PollOnceAsync().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            Apply();
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (!HasMore || IsBusy)
            return;
        IsBusy = true;
        try
        {
            await _service.LoadMoreAsync().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            Apply();
        }
    }

    [RelayCommand]
    private async Task MarkReadAsync(NotificationItemViewModel? row)
    {
        if (row is null || !row.IsUnread)
            return;
        var outcome = await _service.MarkReadAsync(row.Item.Id).ConfigureAwait(true);
        Apply();
        if (!outcome.Ok)
            StatusText = Loc.T("notifications.actionFailed");
    }

    [RelayCommand]
    private async Task OpenAsync(NotificationItemViewModel? row)
    {
        if (row is null || !row.CanOpen)
            return;
        if (row.IsUnread)
            await _service.MarkReadAsync(row.Item.Id).ConfigureAwait(true);
        if (!_open(row.Item))
            StatusText = Loc.T("notifications.openFailed");
    }
}

/// <summary>One inbox row: the notification's wording by kind, its dates and whether it can be opened.</summary>
public sealed class NotificationItemViewModel
{
    public NotificationItemViewModel(InboxItemModel item, bool canOpen)
    {
        Item = item;
        CanOpen = canOpen;
    }

    public InboxItemModel Item { get; }
    public bool CanOpen { get; }
    public bool IsUnread => Item.ReadAtUtc is null;

    public string Title
    {
        get
        {
            var key = "notifications.kind." + Item.Kind;
            var text = Loc.T(key);
            return text == key ? Loc.T("notifications.kind.other") : text;
        }
    }

    public string DateText => Item.AvailableAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public bool HasDeadline => Item.DeadlineAtUtc is not null;
    public string DeadlineText => Item.DeadlineAtUtc is { } deadline
        ? Loc.T(Item.DeadlineExpired ? "notifications.deadlineExpired" : "notifications.deadline",
            deadline.ToLocalTime().ToString("dd/MM/yyyy HH:mm"))
        : string.Empty;
}
