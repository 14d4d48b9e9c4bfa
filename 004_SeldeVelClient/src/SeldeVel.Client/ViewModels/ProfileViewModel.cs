/*
 * Backs the profile screen: it copies the signed-in user held by ApiClient.CurrentUser into
 * bindable fields, lets the user edit them, and sends them back as one UpdateProfileRequestDto.
 * LoadUserData is the single path from server state to the UI. The constructor, a successful save,
 * each unlink and each link attempt all call it, so every remote action ends by rereading
 * CurrentUser. Four commands reach the server: save, Steam link/unlink and Google link/unlink. The
 * shared IsBusy flag disables the three that have a CanExecute while one of them runs. Avatar
 * editing is local until saved: a chosen image becomes a data URI in AvatarUrl, and removal
 * replaces it with a generated identicon URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared.Constants;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels
{
    public partial class ProfileViewModel : ObservableObject
    {
        /// <summary>
        /// Shared client that holds CurrentUser and performs every remote call here; LoadUserData
        /// reads its state rather than any response object.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Invoked by Logout after the client session is cleared, so the host can leave this
        /// screen; the call is null-conditional.
        /// </summary>
        private readonly Action? _onLoggedOut;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property of the same name
        /// without the underscore, which raises change notifications for bindings.
        /// </summary>
        [ObservableProperty]
        private string _nickname = string.Empty;

        [ObservableProperty]
        private string _nicknamePlaceholder = string.Empty;

        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _firstName = string.Empty;

        [ObservableProperty]
        private string _lastName = string.Empty;

        [ObservableProperty]
        private DateTime? _birthDate;

        [ObservableProperty]
        private string _country = string.Empty;

        [ObservableProperty]
        private string _bio = string.Empty;

        /// <summary>
        /// Fixed list for the country picker, read straight from CountryData on every get.
        /// </summary>
        public List<string> Countries => CountryData.Countries;

        /// <summary>
        /// Changing AvatarUrl also notifies AvatarSource and CanRemoveAvatar, because both are
        /// computed from it and have no stored state of their own.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AvatarSource))]
        [NotifyPropertyChangedFor(nameof(CanRemoveAvatar))]
        private string _avatarUrl = string.Empty;

        /// <summary>
        /// False for an empty URL and for the generated identicon URL that RemoveAvatar sets, so
        /// "remove" is offered only while a real photo is shown.
        /// </summary>
        public bool CanRemoveAvatar => !string.IsNullOrEmpty(AvatarUrl) && !AvatarUrl.Contains("dicebear.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Turns AvatarUrl into something an Image control can show. It handles three forms: an
        /// inline data URI, a web URL, or a local file path. Anything else, or any exception while
        /// decoding, gives null.
        /// </summary>
        public ImageSource? AvatarSource
        {
            get
            {
                // An empty AvatarUrl means no image; null lets the view show nothing or its own
                // fallback.
                if (string.IsNullOrEmpty(AvatarUrl)) return null;
                try
                {
                    // Data URIs come from ChangeAvatar; the bytes are decoded in memory instead of
                    // being fetched.
                    if (AvatarUrl.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                    {
                        // The part after the first comma is the payload; for
                        // "data:image/png;base64,AAAA" this takes "AAAA". A URI with no comma
                        // throws here and falls through to null.
                        var base64 = AvatarUrl.Split(',')[1];
                        var bytes = Convert.FromBase64String(base64);
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = new MemoryStream(bytes);
                        image.EndInit();
                        return image;
                    }
                    else if (AvatarUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // WPF's BitmapImage cannot decode SVG, so the identicon URL is rewritten
                        // from its /svg? endpoint to /png? with the same query; other web URLs are
                        // used unchanged.
                        var url = AvatarUrl.Contains("dicebear.com", StringComparison.OrdinalIgnoreCase)
                            ? AvatarUrl.Replace("/svg?", "/png?", StringComparison.OrdinalIgnoreCase)
                            : AvatarUrl;
                        return new BitmapImage(new Uri(url));
                    }
                    else if (File.Exists(AvatarUrl))
                    {
                        // Reached only when the string is neither a data URI nor http(s) and names
                        // an existing file on disk.
                        return new BitmapImage(new Uri(AvatarUrl));
                    }
                }
                catch { }
                // Unrecognised forms and swallowed exceptions both end here.
                return null;
            }
        }

        [ObservableProperty]
        private string _joinedDateText = string.Empty;

        /// <summary>
        /// Editable list of disk rows. SaveProfileAsync sends only their Name values and drops
        /// blank ones, so an empty row added by AddDisk and never filled is not saved.
        /// </summary>
        public ObservableCollection<DiskItem> Disks { get; } = new();

        [ObservableProperty]
        private string _cpu = string.Empty;

        [ObservableProperty]
        private string _gpu = string.Empty;

        [ObservableProperty]
        private string _ram = string.Empty;

        /// <summary>
        /// "Single Monitor" is the default, here and again in LoadUserData whenever the server
        /// value is blank.
        /// </summary>
        [ObservableProperty]
        private string _displaySetup = "Single Monitor";

        [ObservableProperty]
        private string _motherboard = string.Empty;

        [ObservableProperty]
        private string _cabinet = string.Empty;

        [ObservableProperty]
        private string _powerSupply = string.Empty;

        /// <summary>
        /// Each Has… flag is paired with the text field that follows it. Both are sent as they are;
        /// this class does not clear the text when the flag is off.
        /// </summary>
        [ObservableProperty]
        private bool _hasSingleMonitor;

        [ObservableProperty]
        private string _singleMonitor = string.Empty;

        [ObservableProperty]
        private bool _hasTripleMonitor;

        [ObservableProperty]
        private string _tripleMonitor = string.Empty;

        [ObservableProperty]
        private bool _hasVrHeadset;

        [ObservableProperty]
        private string _vrHeadset = string.Empty;

        [ObservableProperty]
        private string _wheelbase = string.Empty;

        [ObservableProperty]
        private string _wheelRim = string.Empty;

        [ObservableProperty]
        private string _pedals = string.Empty;

        [ObservableProperty]
        private string _shifterHandbrake = string.Empty;

        [ObservableProperty]
        private string _cockpit = string.Empty;

        [ObservableProperty]
        private bool _hasShifterH;

        [ObservableProperty]
        private string _shifterH = string.Empty;

        [ObservableProperty]
        private bool _hasShifterSeq;

        [ObservableProperty]
        private string _shifterSeq = string.Empty;

        [ObservableProperty]
        private bool _hasHandbrake;

        [ObservableProperty]
        private string _handbrake = string.Empty;

        /// <summary>
        /// One card per catalog entry; IsChecked marks a favourite, and the checked DisplayNames
        /// become FavoriteGames on save.
        /// </summary>
        public ObservableCollection<SimulatorCardViewModel> Simulators { get; } = new();

        [ObservableProperty]
        private bool _isSteamLinked;

        /// <summary>
        /// Placeholder for an unlinked account. It is refreshed on language change and in
        /// LoadUserData.
        /// </summary>
        [ObservableProperty]
        private string _steamUsername = Loc.T("profile.notLinked");

        [ObservableProperty]
        private bool _isGoogleLinked;

        [ObservableProperty]
        private string _googleEmail = Loc.T("profile.notLinked");

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Toggling IsBusy re-evaluates CanExecute on the save command and both link commands,
        /// which disables them while any one of them is in flight.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
        [NotifyCanExecuteChangedFor(nameof(ToggleSteamLinkCommand))]
        [NotifyCanExecuteChangedFor(nameof(ToggleGoogleLinkCommand))]
        private bool _isBusy;

        /// <summary>
        /// LoadUserData runs last, after _apiClient is assigned, because it reads CurrentUser from
        /// it.
        /// </summary>
        public ProfileViewModel(ApiClient apiClient, Action onLoggedOut)
        {
            _apiClient = apiClient;
            _onLoggedOut = onLoggedOut;

            // Only the "not linked" texts are retranslated; a linked account shows the external
            // username, which does not depend on language.
            Loc.Instance.LanguageChanged += (s, e) =>
            {
                if (!IsSteamLinked) SteamUsername = Loc.T("profile.notLinked");
                if (!IsGoogleLinked) GoogleEmail = Loc.T("profile.notLinked");
            };

            LoadUserData();
        }

        /// <summary>
        /// Overwrites every field and rebuilds both collections from CurrentUser, so unsaved edits
        /// are discarded each time it runs.
        /// </summary>
        public void LoadUserData()
        {
            var user = _apiClient.CurrentUser;
            // With no signed-in user the method returns before touching anything, so the fields
            // keep their previous values.
            if (user == null) return;

            Nickname = user.Nickname ?? string.Empty;
            // The placeholder is derived from the linked accounts' (provider, external username)
            // pairs.
            NicknamePlaceholder = SeldeVel.Shared.Identity.NicknameResolver.ProviderName(
                user.LinkedAccounts.Select(a => (a.Provider, a.ExternalUsername)));
            Email = user.Email;
            FirstName = user.FirstName;
            LastName = user.LastName;
            BirthDate = user.BirthDate;
            Country = user.Country;
            Bio = user.Bio;
            AvatarUrl = user.AvatarUrl;
            // Uses a day/month/year pattern; the "/" in a custom .NET format is replaced by the
            // current culture's date separator.
            JoinedDateText = user.JoinedAt.ToString("dd/MM/yyyy");

            Cpu = user.PcHardware?.Cpu ?? string.Empty;
            Gpu = user.PcHardware?.Gpu ?? string.Empty;
            Ram = user.PcHardware?.Ram ?? string.Empty;
            // Unlike its neighbours, this uses the default whenever the value is null, empty or
            // whitespace, not only when PcHardware is null.
            DisplaySetup = !string.IsNullOrWhiteSpace(user.PcHardware?.DisplaySetup) ? user.PcHardware.DisplaySetup : "Single Monitor";
            Motherboard = user.PcHardware?.Motherboard ?? string.Empty;
            Cabinet = user.PcHardware?.Cabinet ?? string.Empty;
            PowerSupply = user.PcHardware?.PowerSupply ?? string.Empty;
            HasSingleMonitor = user.PcHardware?.HasSingleMonitor ?? false;
            SingleMonitor = user.PcHardware?.SingleMonitor ?? string.Empty;
            HasTripleMonitor = user.PcHardware?.HasTripleMonitor ?? false;
            TripleMonitor = user.PcHardware?.TripleMonitor ?? string.Empty;
            HasVrHeadset = user.PcHardware?.HasVrHeadset ?? false;
            VrHeadset = user.PcHardware?.VrHeadset ?? string.Empty;

            // Cleared first so that repeated loads do not append duplicate rows.
            Disks.Clear();
            if (user.PcHardware?.Disks != null)
            {
                foreach (var disk in user.PcHardware.Disks)
                {
                    Disks.Add(new DiskItem(disk));
                }
            }

            Wheelbase = user.SimRigHardware?.Wheelbase ?? string.Empty;
            WheelRim = user.SimRigHardware?.WheelRim ?? string.Empty;
            Pedals = user.SimRigHardware?.Pedals ?? string.Empty;
            ShifterHandbrake = user.SimRigHardware?.ShifterHandbrake ?? string.Empty;
            Cockpit = user.SimRigHardware?.Cockpit ?? string.Empty;
            HasShifterH = user.SimRigHardware?.HasShifterH ?? false;
            ShifterH = user.SimRigHardware?.ShifterH ?? string.Empty;
            HasShifterSeq = user.SimRigHardware?.HasShifterSeq ?? false;
            ShifterSeq = user.SimRigHardware?.ShifterSeq ?? string.Empty;
            HasHandbrake = user.SimRigHardware?.HasHandbrake ?? false;
            Handbrake = user.SimRigHardware?.Handbrake ?? string.Empty;

            // The cards are rebuilt from the default catalog each time, so a favourite name that
            // matches no catalog DisplayName gets no card and is not sent on the next save.
            Simulators.Clear();
            var userFavorites = user.FavoriteGames ?? new List<string>();
            foreach (var preset in SimulatorCardViewModel.GetDefaultCatalog())
            {
                // A plain List.Contains check, which compares names exactly and is case-sensitive.
                preset.IsChecked = userFavorites.Contains(preset.DisplayName);
                Simulators.Add(preset);
            }

            // Provider names are compared ignoring case, and only the first Steam account counts.
            var steam = user.LinkedAccounts.FirstOrDefault(a => a.Provider.Equals("Steam", StringComparison.OrdinalIgnoreCase));
            IsSteamLinked = steam != null;
            SteamUsername = steam != null ? steam.ExternalUsername : Loc.T("profile.notLinked");

            var google = user.LinkedAccounts.FirstOrDefault(a => a.Provider.Equals("Google", StringComparison.OrdinalIgnoreCase));
            IsGoogleLinked = google != null;
            GoogleEmail = google != null ? google.ExternalUsername : Loc.T("profile.notLinked");
        }

        /// <summary>
        /// CanExecute for the three remote commands: they are enabled only while no other remote
        /// action holds IsBusy.
        /// </summary>
        private bool CanRunRemoteProfileAction()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Sends the whole editable profile in one request and reloads from CurrentUser on success;
        /// a null result is treated as failure.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRunRemoteProfileAction))]
        private async Task SaveProfileAsync()
        {
            IsBusy = true;
            StatusMessage = Loc.T("profile.saving");

            // Order follows the Simulators collection, which is the catalog order.
            var selectedGames = Simulators.Where(s => s.IsChecked).Select(s => s.DisplayName).ToList();

            // Hardware and rig DTOs are always built, even when every field in them is empty.
            var request = new UpdateProfileRequestDto
            {
                Nickname = Nickname,
                FirstName = FirstName,
                LastName = LastName,
                BirthDate = BirthDate,
                Country = Country,
                Bio = Bio,
                AvatarUrl = AvatarUrl,

                PcHardware = new PcHardwareDto
                {
                    Cpu = Cpu,
                    Gpu = Gpu,
                    Ram = Ram,
                    DisplaySetup = DisplaySetup,
                    Motherboard = Motherboard,
                    Cabinet = Cabinet,
                    PowerSupply = PowerSupply,
                    Disks = Disks.Select(d => d.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList(),
                    HasSingleMonitor = HasSingleMonitor,
                    SingleMonitor = SingleMonitor,
                    HasTripleMonitor = HasTripleMonitor,
                    TripleMonitor = TripleMonitor,
                    HasVrHeadset = HasVrHeadset,
                    VrHeadset = VrHeadset
                },

                SimRigHardware = new SimRigHardwareDto
                {
                    Wheelbase = Wheelbase,
                    WheelRim = WheelRim,
                    Pedals = Pedals,
                    ShifterHandbrake = ShifterHandbrake,
                    Cockpit = Cockpit,
                    HasShifterH = HasShifterH,
                    ShifterH = ShifterH,
                    HasShifterSeq = HasShifterSeq,
                    ShifterSeq = ShifterSeq,
                    HasHandbrake = HasHandbrake,
                    Handbrake = Handbrake
                },

                FavoriteGames = selectedGames
            };

            try
            {
                // The finally block clears IsBusy even if this call throws.
                var updatedUser = await _apiClient.UpdateProfileAsync(request);
                if (updatedUser != null)
                {
                    StatusMessage = Loc.T("profile.savedOk");
                    // Reloaded before the success dialog is shown, so the form already shows
                    // server state when the dialog appears.
                    LoadUserData();
                    ConfirmDialog.Success(StatusMessage, Loc.T("profile.savedTitle"));
                }
                else
                {
                    StatusMessage = Loc.T("profile.saveFailed");
                    ConfirmDialog.Error(StatusMessage, Loc.T("profile.saveFailedTitle"));
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Adds a blank row for the user to fill in; blank rows are ignored on save.
        /// </summary>
        [RelayCommand]
        private void AddDisk()
        {
            Disks.Add(new DiskItem());
        }

        /// <summary>
        /// A null parameter from the binding is ignored.
        /// </summary>
        [RelayCommand]
        private void RemoveDisk(DiskItem item)
        {
            if (item != null)
            {
                Disks.Remove(item);
            }
        }

        /// <summary>
        /// Picks a local image, checks its size, sends it through the crop dialog and stores the
        /// cropped result in AvatarUrl as a data URI. Nothing is uploaded until SaveProfileAsync
        /// runs.
        /// </summary>
        [RelayCommand]
        private void ChangeAvatar()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.T("profile.imageFilter"),
                Title = Loc.T("profile.pickPhoto")
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var rawBytes = System.IO.File.ReadAllBytes(dlg.FileName);
                    // The limit is 10 × 1024 × 1024 = 10,485,760 bytes on the raw file, checked
                    // before cropping.
                    if (rawBytes.Length > 10 * 1024 * 1024)
                    {
                        StatusMessage = Loc.T("profile.imageTooBig");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.imageTooBigTitle"));
                        return;
                    }

                    // Owned by the main window so the modal crop dialog stays in front of it.
                    var cropWindow = new Dialogs.ImageCropDialog(rawBytes)
                    {
                        Owner = Application.Current.MainWindow
                    };

                    if (cropWindow.ShowDialog() == true && cropWindow.CroppedImageBytes != null)
                    {
                        // The stored type is always image/png, whatever format the source file
                        // had, and AvatarSource then decodes it through its data-URI branch.
                        var contentType = "image/png";
                        var base64 = Convert.ToBase64String(cropWindow.CroppedImageBytes);
                        AvatarUrl = $"data:{contentType};base64,{base64}";
                        ConfirmDialog.Success(Loc.T("profile.cropped"));
                    }
                }
                catch (Exception ex)
                {
                    ConfirmDialog.Error(Loc.T("profile.imageLoadFailed"), ex);
                }
            }
        }

        /// <summary>
        /// Replaces the photo with a generated identicon seeded by the nickname; CanRemoveAvatar
        /// becomes false because of the URL this sets.
        /// </summary>
        [RelayCommand]
        private void RemoveAvatar()
        {
            // The nickname is escaped for the query string, so "Ana Li" becomes seed=Ana%20Li.
            AvatarUrl = "https://api.dicebear.com/7.x/identicon/svg?seed=" + Uri.EscapeDataString(Nickname);
            ConfirmDialog.Success(Loc.T("profile.photoRemoved"));
        }

        /// <summary>
        /// Shows a warning dialog and returns true only if the user confirms; the caller runs
        /// nothing remote otherwise.
        /// </summary>
        private static bool ConfirmUnlink(string provider) =>
            ConfirmDialog.Confirm(
                message: Loc.T("profile.unlinkConfirm", provider),
                title: Loc.T("profile.unlinkConfirmTitle", provider),
                kind: ConfirmDialogKind.Warning,
                confirmText: Loc.T("profile.unlinkConfirmYes"),
                cancelText: Loc.T("common.cancel"));

        /// <summary>
        /// Unlinks Steam if it is linked, otherwise runs the desktop OAuth link flow; the current
        /// IsSteamLinked value decides which branch runs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRunRemoteProfileAction))]
        private async Task ToggleSteamLinkAsync()
        {
            if (IsSteamLinked)
            {
                // The confirmation comes before IsBusy is set, so cancelling leaves the commands
                // enabled and the state unchanged.
                if (!ConfirmUnlink("Steam")) return;
                IsBusy = true;
                StatusMessage = Loc.T("profile.unlinkingSteam");
                try
                {
                    var response = await _apiClient.UnlinkAccountAsync("Steam");
                    // A non-blank server message is preferred; otherwise the text is picked by
                    // Success.
                    StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? (response.Success ? Loc.T("profile.steamUnlinked") : Loc.T("profile.steamUnlinkFailed"))
                        : response.Message;
                    // Reloaded whether or not the unlink succeeded, so IsSteamLinked reflects
                    // CurrentUser.
                    LoadUserData();
                    if (response.Success) ConfirmDialog.Success(StatusMessage, Loc.T("profile.steamUnlinkedTitle"));
                    else ConfirmDialog.Error(StatusMessage, Loc.T("profile.unlinkFailed"));
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                IsBusy = true;
                StatusMessage = Loc.T("profile.waitSteam");
                try
                {
                    // The awaited result carries a Status string plus LinkSuccess and Nickname;
                    // null means the flow produced no result.
                    var result = await DesktopOAuthFlow.RunLinkAsync(_apiClient, "steam");
                    // The early return still runs the finally block, which reloads data and clears
                    // IsBusy.
                    if (result == null)
                    {
                        StatusMessage = Loc.T("profile.steamLinkFailed");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.steamError"));
                        return;
                    }

                    // Success needs both Status "ready" (compared ignoring case) and LinkSuccess;
                    // "ready" without LinkSuccess falls to the generic failure branch.
                    if (string.Equals(result.Status, "ready", StringComparison.OrdinalIgnoreCase)
                        && result.LinkSuccess)
                    {
                        var nick = result.Nickname ?? Loc.T("profile.steamPilot");
                        StatusMessage = Loc.T("profile.steamLinked", nick);
                        // Fetches the profile before the dialog; the LoadUserData call in finally
                        // then reads CurrentUser into the fields.
                        await _apiClient.GetProfileAsync();
                        ConfirmDialog.Success(StatusMessage, Loc.T("profile.steamLinkedTitle"));
                    }
                    else if (string.Equals(result.Status, "expired", StringComparison.OrdinalIgnoreCase))
                    {
                        StatusMessage = Loc.T("profile.steamTimeout");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.timeout"));
                    }
                    else
                    {
                        StatusMessage = Loc.T("profile.steamLinkFailed");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.steamError"));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the flow or the fetch is shown here, and StatusMessage
                    // keeps the "waiting" text.
                    ConfirmDialog.Error(Loc.T("profile.steamLinkFailed"), ex);
                }
                finally
                {
                    // Runs on every outcome, including the early return and the catch, so the
                    // linked-state fields always match CurrentUser afterwards.
                    LoadUserData();
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Same flow as ToggleSteamLinkAsync, with the Google provider name and Google message
        /// keys.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRunRemoteProfileAction))]
        private async Task ToggleGoogleLinkAsync()
        {
            if (IsGoogleLinked)
            {
                if (!ConfirmUnlink("Google")) return;
                IsBusy = true;
                StatusMessage = Loc.T("profile.unlinkingGoogle");
                try
                {
                    var response = await _apiClient.UnlinkAccountAsync("Google");
                    StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? (response.Success ? Loc.T("profile.googleUnlinked") : Loc.T("profile.googleUnlinkFailed"))
                        : response.Message;
                    LoadUserData();
                    if (response.Success) ConfirmDialog.Success(StatusMessage, Loc.T("profile.googleUnlinkedTitle"));
                    else ConfirmDialog.Error(StatusMessage, Loc.T("profile.unlinkFailed"));
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                IsBusy = true;
                StatusMessage = Loc.T("profile.waitGoogle");
                try
                {
                    var result = await DesktopOAuthFlow.RunLinkAsync(_apiClient, "google");
                    if (result == null)
                    {
                        StatusMessage = Loc.T("profile.googleLinkFailed");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.googleError"));
                        return;
                    }

                    if (string.Equals(result.Status, "ready", StringComparison.OrdinalIgnoreCase)
                        && result.LinkSuccess)
                    {
                        var nick = result.Nickname ?? Loc.T("profile.googlePilot");
                        StatusMessage = Loc.T("profile.googleLinked", nick);
                        await _apiClient.GetProfileAsync();
                        ConfirmDialog.Success(StatusMessage, Loc.T("profile.googleLinkedTitle"));
                    }
                    else if (string.Equals(result.Status, "expired", StringComparison.OrdinalIgnoreCase))
                    {
                        StatusMessage = Loc.T("profile.googleTimeout");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.timeout"));
                    }
                    else
                    {
                        StatusMessage = Loc.T("profile.googleLinkFailed");
                        ConfirmDialog.Error(StatusMessage, Loc.T("profile.googleError"));
                    }
                }
                catch (Exception ex)
                {
                    ConfirmDialog.Error(Loc.T("profile.googleLinkFailed"), ex);
                }
                finally
                {
                    LoadUserData();
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Not guarded by IsBusy, so it stays available during a remote action.
        /// </summary>
        [RelayCommand]
        private void Logout()
        {
            // The client session is cleared before the callback runs, so the host sees a
            // logged-out client.
            _apiClient.Logout();
            _onLoggedOut?.Invoke();
        }
    }
}
