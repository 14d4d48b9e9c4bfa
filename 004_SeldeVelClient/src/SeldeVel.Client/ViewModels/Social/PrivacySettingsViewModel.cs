/*
 * Edits the pilot's privacy flags against a server copy. LoadAsync fetches the preferences, and
 * Adopt copies them into the editable properties, the _stored snapshot and _version; IsDirty then
 * compares the properties with that snapshot. SaveAsync sends the edited values together with
 * _version. On success it adopts the returned model, on VERSION_CONFLICT it reloads and then shows
 * a conflict message, and on any other failure it only sets StatusText. IsLoaded and IsBusy gate
 * CanEdit and CanSave, and every property-change hook re-queries SaveCommand so the save button
 * follows dirtiness.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.ViewModels.Social;

/// <summary>
/// Own-privacy settings. Every flag defaults visible; the server owns the
/// optimistic-concurrency version, and a conflict reloads the server truth.
/// </summary>
public partial class PrivacySettingsViewModel : ObservableObject
{
    private readonly IPilotProfiles _api;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _showRealName = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _showSimRig = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private bool _showPc = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _friendRequests = "everyone";

    /// <summary>
    /// Snapshot of the last server response: IsDirty compares against it and Revert re-applies it.
    /// It starts as a default model, but IsDirty ignores it until IsLoaded is true.
    /// </summary>
    private PrivacyPreferencesModel _stored = new();
    /// <summary>
    /// Sent back unchanged with each save; only Adopt changes it.
    /// </summary>
    private long _version;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _isLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _statusText = string.Empty;

    public PrivacySettingsViewModel(IPilotProfiles api)
    {
        _api = api;
        // Clearing StatusText drops a message rendered in the old language. Re-raising
        // FriendRequestOptions makes bindings rebuild the option labels, because that property
        // builds a new list on every read.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            StatusText = string.Empty;
            OnPropertyChanged(nameof(FriendRequestOptions));
        };
    }

    public bool CanEdit => IsLoaded && !IsBusy;

    public IReadOnlyList<FriendRequestOption> FriendRequestOptions =>
    [
        new("everyone", Loc.T("privacy.friendRequestsEveryone")),
        new("nobody", Loc.T("privacy.friendRequestsNobody")),
    ];

    /// <summary>True when any editable value differs from the last anchored server truth.</summary>
    public bool IsDirty =>
        IsLoaded && (ShowRealName != _stored.ShowRealName
            || ShowSimRig != _stored.ShowSimRig
            || ShowPc != _stored.ShowPc
            || FriendRequests != _stored.FriendRequests);

    public bool CanSave => CanEdit && IsDirty;

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>The optimistic-concurrency version the next save must present; changes only when the
    /// server's row does.</summary>
    public long Version => _version;

    partial void OnShowRealNameChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnShowSimRigChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnShowPcChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnFriendRequestsChanged(string value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnIsLoadedChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    partial void OnIsBusyChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    public async System.Threading.Tasks.Task LoadAsync()
    {
        // A load requested while another load or a save is running is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = string.Empty;
        try
        {
            var result = await _api.PrivacyAsync().ConfigureAwait(true);
            if (result is { Success: true, Data: { } model })
            {
                Adopt(model);
                IsLoaded = true;
            }
            else
            {
                // A failed reload clears IsLoaded, which disables editing and saving and keeps
                // IsDirty false until a later load succeeds.
                IsLoaded = false;
                StatusText = result.Code == "UNAUTHENTICATED"
                    ? Loc.T("privacy.signInRequired") : Loc.T("privacy.loadFailed");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Revert()
    {
        if (!IsLoaded)
        {
            return;
        }

        Adopt(_stored);
        StatusText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Repeats the command's CanExecute condition, so a direct call does nothing unless the
        // data is loaded, nothing is in progress and something changed.
        if (!CanSave)
        {
            return;
        }

        IsBusy = true;
        StatusText = string.Empty;
        try
        {
            var result = await _api.SavePrivacyAsync(ShowRealName, ShowSimRig, ShowPc, FriendRequests, _version)
                .ConfigureAwait(true);
            if (result is { Success: true, Data: { } model })
            {
                Adopt(model);
                StatusText = Loc.T("privacy.saved");
                return;
            }

            if (result.Code == "VERSION_CONFLICT")
            {
                // Another write landed between load and save: server truth wins, the pilot is
                // told, then sees what is actually set.
                IsBusy = false;
                // IsBusy must be cleared first, because LoadAsync returns at once while it is
                // true; the finally block later sets it false again.
                await LoadAsync().ConfigureAwait(true);
                // Set after the reload because LoadAsync clears StatusText when it starts; if the
                // reload fails, its failure text is replaced by the conflict text.
                StatusText = Loc.T("privacy.conflict");
                return;
            }

            StatusText = result.Code == "UNAUTHENTICATED"
                ? Loc.T("privacy.signInRequired") : Loc.T("privacy.saveFailed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Adopt(PrivacyPreferencesModel model)
    {
        // The model becomes the snapshot, so after Adopt every editable value matches _stored and
        // IsDirty is false.
        _stored = model;
        _version = model.Version;
        ShowRealName = model.ShowRealName;
        ShowSimRig = model.ShowSimRig;
        ShowPc = model.ShowPc;
        FriendRequests = model.FriendRequests;
        // Needed because the setters raise IsDirty only when a value changes. For example, if
        // ShowPc was edited to false and the new model also has false, ShowPc raises nothing, yet
        // IsDirty flips from true to false.
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(Version));
        SaveCommand.NotifyCanExecuteChanged();
    }
}
