/*
 * Backs a profile screen that shows either the signed-in user's own profile or another pilot's
 * published profile, and lets the viewer act on the friendship with a visited pilot. LoadUserData
 * copies ApiClient.CurrentUser into bindable properties. LoadPilotAsync switches to visited mode,
 * empties the fields and asks PilotProfileLoader for the pilot; it then applies the result through
 * ApplyVisited, hands over to ShowOwn when the profile is the viewer's own, or leaves a status
 * text. Computed flags such as ShowProfileBody and the Can* properties read IsVisited,
 * VisitStatusText, Relationship and IsSocialActionBusy, and many of them are raised by hand
 * through NotifySocialActions and explicit OnPropertyChanged calls. The social commands share one
 * busy flag and a per-operation key table, so a retry after a network error reuses its key.
 */
using System.Windows;

namespace SeldeVel.Client.ViewModels;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;

public partial class ProfilePreviewViewModel : ObservableObject
{
    /// <summary>
    /// Source of the signed-in user's data in LoadUserData and target of every social call; the
    /// same instance is handed to the loader.
    /// </summary>
    private readonly ApiClient _apiClient;

    /// <summary>
    /// Loads another pilot's published profile for this screen.
    /// </summary>
    private readonly PilotProfileLoader _loader;

    /// <summary>
    /// Opens the challenge detail for a row of the visited pilot's results, a
    /// challenge this application knows. Set by the screen.
    /// </summary>
    private System.Action<Guid>? _openChallenge;

    /// <summary>The pilot whose profile is currently visited.</summary>
    private Guid _visitedPilotId;

    /// <summary>
    /// Not linked to Initials by an attribute, so LoadUserData and ApplyVisited raise Initials
    /// themselves after setting it.
    /// </summary>
    [ObservableProperty]
    private string _nickname = string.Empty;

    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _country = string.Empty;

    [ObservableProperty]
    private string _bio = string.Empty;

    [ObservableProperty]
    private string _joinedDateText = string.Empty;

    /// <summary>
    /// Changing it raises both Initials and AvatarSource, so the picture is rebuilt from the new
    /// string on the next read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initials))]
    [NotifyPropertyChangedFor(nameof(AvatarSource))]
    private string _avatarUrl = string.Empty;

    /// <summary>
    /// Filled only for the own profile; ApplyVisited empties it so a visited page shows none of the
    /// viewer's games.
    /// </summary>
    [ObservableProperty]
    private string _favoriteGamesSummary = string.Empty;

    [ObservableProperty]
    private bool _hasFavoriteGames;

    /// <summary>
    /// Read-only cards for the favourite games, rebuilt from the catalog on each LoadUserData and
    /// emptied on a visit.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SimulatorCardViewModel> Simulators { get; } = [];

    /// <summary>
    /// Wheelbase, pedals and cockpit each have a summary that falls back to the localized
    /// "profile.unspecified" text, while the raw fields below stay empty when absent.
    /// </summary>
    [ObservableProperty]
    private string _wheelbaseSummary = string.Empty;

    [ObservableProperty]
    private string _pedalsSummary = string.Empty;

    [ObservableProperty]
    private string _cockpitSummary = string.Empty;

    /// <summary>
    /// Raw rig and PC fields raise their Has* visibility flags through these attributes; each Has*
    /// is true only for non-blank text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWheelbase))]
    private string _wheelbase = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWheelRim))]
    private string _wheelRim = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPedals))]
    private string _pedals = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCockpit))]
    private string _cockpit = string.Empty;

    /// <summary>
    /// Shifter, handbrake and monitor flags are stored rather than derived: LoadUserData takes them
    /// from the DTO booleans and ApplyVisited from "true" text in the published dictionaries.
    /// </summary>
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

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCpu))]
    private string _cpu = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGpu))]
    private string _gpu = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRam))]
    private string _ram = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMotherboard))]
    private string _motherboard = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCabinet))]
    private string _cabinet = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPowerSupply))]
    private string _powerSupply = string.Empty;

    /// <summary>
    /// The own profile joins the disk list with commas; a visited profile receives it already as
    /// one string under "disks".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDisksSummary))]
    private string _disksSummary = string.Empty;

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

    // True while the screen shows another pilot's published profile instead
    // of the signed-in user's own. Every bound surface reads from the VM,
    // so one switch here keeps the whole profile coherent.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOwn), nameof(ShowFavoriteGames), nameof(ShowProfileBody))]
    private bool _isVisited;

    /// <summary>
    /// Non-empty only in visited mode: while loading, after a failed or denied load, or after a
    /// block. Any non-empty value hides the profile body.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProfileBody), nameof(HasVisitStatus))]
    private string _visitStatusText = string.Empty;

    /// <summary>
    /// True from the start of LoadPilotAsync until its finally block runs.
    /// </summary>
    [ObservableProperty]
    private bool _isVisitLoading;

    /// <summary>
    /// The own profile shows the full name regardless; a visited one shows it only when the pilot
    /// publishes it, as ShowFullName combines.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFullName))]
    private bool _showsRealName = true;

    /// <summary>
    /// Both sections default to shown; ApplyVisited takes them from the published profile and
    /// ShowOwn sets them back to true.
    /// </summary>
    [ObservableProperty]
    private bool _showPcSection = true;

    [ObservableProperty]
    private bool _showSimRigSection = true;

    /// <summary>
    /// Result rows of the visited pilot only, cleared on every switch. Collection changes do not
    /// raise HasResults or ShowNoResults, so the methods that edit it raise them afterwards.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PilotResultRow> Results { get; } = [];

    public ProfilePreviewViewModel(ApiClient apiClient)
    {
        _apiClient = apiClient;
        // The loader is given the same ApiClient instance this view model uses.
        _loader = new PilotProfileLoader(apiClient);
        // A language switch re-runs LoadUserData so the "unspecified" placeholders and the join
        // date text are rebuilt for the own profile.
        Loc.Instance.LanguageChanged += (_, _) => LoadUserData();
    }

    public void LoadUserData()
    {
        if (IsVisited)
        {
            // The visited pilot's profile is fetched state, not a translation:
            // it does not change because the language did.
            return;
        }

        // With no signed-in user nothing is overwritten and the previous values stay on screen.
        UserProfileDto? user = _apiClient.CurrentUser;
        if (user is null) return;

        Nickname = user.Nickname ?? string.Empty;
        Country = user.Country ?? string.Empty;
        Bio = user.Bio ?? string.Empty;
        AvatarUrl = user.AvatarUrl ?? string.Empty;
        // Formatted with the current culture as the full month name and a four-digit year, with no
        // day.
        JoinedDateText = user.JoinedAt.ToString("MMMM yyyy");

        string firstName = user.FirstName ?? string.Empty;
        string lastName = user.LastName ?? string.Empty;
        // Joining and then trimming drops the space when a part is missing: first name "A" with no
        // last name gives "A", and two missing parts give an empty string.
        FullName = $"{firstName} {lastName}".Trim();

        // Simulators: sync DTO array with observable VM collection.
        // Only show catalog cards for the games this user actually plays.
        Simulators.Clear();

        // A null list counts as no favourites, so the summary and the card list are both empty.
        List<string> favorites = user.FavoriteGames ?? [];
        HasFavoriteGames = favorites.Count > 0;
        FavoriteGamesSummary = HasFavoriteGames ? string.Join(", ", favorites) : string.Empty;

        // A catalog card is kept only when the favourite list contains its DisplayName;
        // List.Contains uses default string equality, so the match is case-sensitive. Kept cards
        // are checked and made non-interactive so the preview cannot change them.
        foreach (SimulatorCardViewModel sim in SimulatorCardViewModel.GetDefaultCatalog())
        {
            if (favorites.Contains(sim.DisplayName))
            {
                sim.IsChecked = true;
                sim.IsInteractive = false;
                Simulators.Add(sim);
            }
        }

        // SECCIÓN: SIM RIG Hardware
        Wheelbase = user.SimRigHardware?.Wheelbase ?? string.Empty;
        // Every rig field falls back to empty text, and every flag to false, when the DTO has no
        // SimRigHardware.
        WheelRim = user.SimRigHardware?.WheelRim ?? string.Empty;
        Pedals = user.SimRigHardware?.Pedals ?? string.Empty;
        Cockpit = user.SimRigHardware?.Cockpit ?? string.Empty;
        HasShifterH = user.SimRigHardware?.HasShifterH ?? false;
        ShifterH = user.SimRigHardware?.ShifterH ?? string.Empty;
        HasShifterSeq = user.SimRigHardware?.HasShifterSeq ?? false;
        ShifterSeq = user.SimRigHardware?.ShifterSeq ?? string.Empty;
        HasHandbrake = user.SimRigHardware?.HasHandbrake ?? false;
        Handbrake = user.SimRigHardware?.Handbrake ?? string.Empty;

        string unspecified = Loc.T("profile.unspecified");
        // The summaries test for blank text, so a whitespace-only wheelbase shows the placeholder;
        // the null-forgiving reads are reached only after that test proved the value present.
        WheelbaseSummary = !string.IsNullOrWhiteSpace(user.SimRigHardware?.Wheelbase)
            ? user.SimRigHardware!.Wheelbase!
            : unspecified;
        PedalsSummary = !string.IsNullOrWhiteSpace(user.SimRigHardware?.Pedals)
            ? user.SimRigHardware!.Pedals!
            : unspecified;
        CockpitSummary = !string.IsNullOrWhiteSpace(user.SimRigHardware?.Cockpit)
            ? user.SimRigHardware!.Cockpit!
            : unspecified;

        // SECCIÓN: PC Hardware
        Cpu = user.PcHardware?.Cpu ?? string.Empty;
        Gpu = user.PcHardware?.Gpu ?? string.Empty;
        Ram = user.PcHardware?.Ram ?? string.Empty;
        Motherboard = user.PcHardware?.Motherboard ?? string.Empty;
        Cabinet = user.PcHardware?.Cabinet ?? string.Empty;
        PowerSupply = user.PcHardware?.PowerSupply ?? string.Empty;
        // A null or empty disk list gives an empty summary, which turns HasDisksSummary off; two
        // disks "A" and "B" give "A, B".
        System.Collections.Generic.List<string>? disks = user.PcHardware?.Disks;
        DisksSummary = disks is not null && disks.Count > 0 ? string.Join(", ", disks) : string.Empty;
        HasSingleMonitor = user.PcHardware?.HasSingleMonitor ?? false;
        SingleMonitor = user.PcHardware?.SingleMonitor ?? string.Empty;
        HasTripleMonitor = user.PcHardware?.HasTripleMonitor ?? false;
        TripleMonitor = user.PcHardware?.TripleMonitor ?? string.Empty;
        HasVrHeadset = user.PcHardware?.HasVrHeadset ?? false;
        VrHeadset = user.PcHardware?.VrHeadset ?? string.Empty;

        // Nickname has no attribute linking it to Initials, so the change is announced here.
        OnPropertyChanged(nameof(Initials));
    }

    /// <summary>
    /// Rebuilt on every read from AvatarUrl. It accepts a base64 data URI, an http or https
    /// address, or an existing local non-UNC file, and returns null for anything else or when
    /// decoding throws.
    /// </summary>
    public ImageSource? AvatarSource
    {
        get
        {
            if (string.IsNullOrEmpty(AvatarUrl)) return null;
            try
            {
                if (AvatarUrl.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                {
                    // The payload is the text after the first comma; a string with no comma makes
                    // parts[1] throw, and the catch turns that into null.
                    string[] parts = AvatarUrl.Split(',');
                    byte[] imageBytes = System.Convert.FromBase64String(parts[1]);
                    BitmapImage img = new();
                    img.BeginInit();
                    // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                    // immutable so it can be shared across threads.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = new System.IO.MemoryStream(imageBytes);
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
                else if (AvatarUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // Addresses on dicebear.com are switched from the SVG to the PNG endpoint
                    // because WPF's BitmapImage has no SVG decoder.
                    string url = AvatarUrl.Contains("dicebear.com", StringComparison.OrdinalIgnoreCase)
                        ? AvatarUrl.Replace("/svg?", "/png?", StringComparison.OrdinalIgnoreCase)
                        : AvatarUrl;
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri? web) &&
                        (web.Scheme == Uri.UriSchemeHttp || web.Scheme == Uri.UriSchemeHttps))
                    {
                        return new BitmapImage(web);
                    }
                }
                else if (IsLocalFilePath(AvatarUrl) && System.IO.File.Exists(AvatarUrl))
                {
                    return new BitmapImage(new Uri(AvatarUrl));
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// GetFullPath resolves the text against the current directory. A result that starts with two
    /// slashes or two backslashes, or that Uri reports as UNC, is refused, and text that either
    /// call cannot parse also gives false; for example \\host\share\a.png returns false.
    /// </summary>
    private static bool IsLocalFilePath(string path)
    {
        try
        {
            string full = System.IO.Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }
            return !new Uri(full).IsUnc;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first two characters of the trimmed, upper-cased nickname, or fewer when it is shorter:
    /// "  ace " gives "AC", "x" gives "X", and a blank nickname gives "?".
    /// </summary>
    public string Initials =>
        string.IsNullOrWhiteSpace(Nickname)
            ? "?"
            : Nickname.Trim().ToUpperInvariant()[..Math.Min(2, Nickname.Trim().Length)];

    // Each hardware section hides the labels the user left empty.
    public bool HasWheelbase => !string.IsNullOrWhiteSpace(Wheelbase);
    public bool HasWheelRim => !string.IsNullOrWhiteSpace(WheelRim);
    public bool HasPedals => !string.IsNullOrWhiteSpace(Pedals);
    public bool HasCockpit => !string.IsNullOrWhiteSpace(Cockpit);
    public bool HasCpu => !string.IsNullOrWhiteSpace(Cpu);
    public bool HasGpu => !string.IsNullOrWhiteSpace(Gpu);
    public bool HasRam => !string.IsNullOrWhiteSpace(Ram);
    public bool HasMotherboard => !string.IsNullOrWhiteSpace(Motherboard);
    public bool HasCabinet => !string.IsNullOrWhiteSpace(Cabinet);
    public bool HasPowerSupply => !string.IsNullOrWhiteSpace(PowerSupply);
    public bool HasDisksSummary => !string.IsNullOrWhiteSpace(DisksSummary);

    /// <summary>
    /// IsOwn, ShowFavoriteGames, ShowProfileBody and HasVisitStatus are raised through the
    /// attribute lists on IsVisited and VisitStatusText.
    /// </summary>
    public bool IsOwn => !IsVisited;
    public bool ShowFullName => !IsVisited || ShowsRealName;
    public bool ShowFavoriteGames => !IsVisited;
    public bool HasVisitStatus => !string.IsNullOrEmpty(VisitStatusText);
    /// <summary>
    /// The own profile always shows its body; a visited one shows it only once no status text is
    /// left, which is after a successful load.
    /// </summary>
    public bool ShowProfileBody => !IsVisited || string.IsNullOrEmpty(VisitStatusText);
    public bool HasResults => Results.Count > 0;
    /// <summary>
    /// The empty-results message appears only for a visited profile whose body is visible; while a
    /// status hides the body, the message stays off.
    /// </summary>
    public bool ShowNoResults => IsVisited && ShowProfileBody && Results.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSocialActionStatus))]
    private string _socialActionStatus = string.Empty;

    public bool HasSocialActionStatus => !string.IsNullOrEmpty(SocialActionStatus);

    /// <summary>
    /// Each friendship action needs visited mode, no action in flight and the matching capability
    /// on Relationship; a null relationship disables them all.
    /// </summary>
    public bool CanSendFriendRequest => IsVisited && !IsSocialActionBusy &&
        (Relationship?.Capabilities.CanSendFriendRequest ?? false);

    public bool CanCancelFriendRequest => IsVisited && !IsSocialActionBusy &&
        (Relationship?.Capabilities.CanCancelFriendRequest ?? false);

    public bool CanAcceptFriendRequest => IsVisited && !IsSocialActionBusy &&
        (Relationship?.Capabilities.CanAcceptFriendRequest ?? false);

    public bool CanRejectFriendRequest => IsVisited && !IsSocialActionBusy &&
        (Relationship?.Capabilities.CanRejectFriendRequest ?? false);

    public bool CanRemoveFriend => IsVisited && !IsSocialActionBusy &&
        (Relationship?.Capabilities.CanRemoveFriend ?? false);

    /// <summary>
    /// Blocking needs no capability flag, only a known pilot id and a visible profile body, so it
    /// is offered even with no relationship.
    /// </summary>
    public bool CanBlockPilot => IsVisited && !IsSocialActionBusy &&
        _visitedPilotId != Guid.Empty && ShowProfileBody;

    [ObservableProperty]
    private SocialRelationshipModel? _relationship;

    /// <summary>
    /// Replacing the relationship re-evaluates every action flag and the relationship text.
    /// </summary>
    partial void OnRelationshipChanged(SocialRelationshipModel? value) => NotifySocialActions();

    /// <summary>
    /// Maps the relationship state to localized text; any other state, or no relationship, gives
    /// empty text, which HasRelationshipText turns into hidden.
    /// </summary>
    public string RelationshipText => Relationship?.State switch
    {
        "pending_sent" => Loc.T("social.relationship.pendingSent"),
        "pending_received" => Loc.T("social.relationship.pendingReceived"),
        "friends" => Loc.T("social.relationship.friends"),
        _ => string.Empty
    };

    public bool HasRelationshipText => RelationshipText.Length > 0;

    [ObservableProperty]
    private bool _isSocialActionBusy;

    partial void OnIsSocialActionBusyChanged(bool value) => NotifySocialActions();

    /// <summary>
    /// These properties are computed from several sources without attributes, so this raises them
    /// together. It runs when Relationship or IsSocialActionBusy changes and at the end of
    /// ApplyVisited.
    /// </summary>
    private void NotifySocialActions()
    {
        foreach (string p in new[] { nameof(CanSendFriendRequest), nameof(CanCancelFriendRequest),
            nameof(CanAcceptFriendRequest), nameof(CanRejectFriendRequest), nameof(CanRemoveFriend),
            nameof(CanBlockPilot), nameof(RelationshipText), nameof(HasRelationshipText) })
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// Wires the screen's challenge opener. Until it is called every result
    /// row stays inert.
    /// </summary>
    public void SetOpenChallenge(System.Action<Guid> open) => _openChallenge = open;

    /// <summary>
    /// Visits another pilot's profile. A policy denial, a failure, or a
    /// missing profile each leave an explicit status instead of the profile body.
    /// </summary>
    public async Task LoadPilotAsync(Guid pilotId)
    {
        // The id is recorded before the await so the check after it can compare ids. ClearVisited
        // runs once visited mode and the loading text are set, so the previous profile's fields
        // are emptied while the loading text shows.
        _visitedPilotId = pilotId;
        IsVisited = true;
        IsVisitLoading = true;
        VisitStatusText = Loc.T("profile.loading");
        ClearVisited();

        try
        {
            (PilotProfileLoadState state, VisitedProfile? profile) =
                await _loader.LoadAsync(pilotId).ConfigureAwait(true);

            // ConfigureAwait(true) resumes on the calling context for the property writes below.
            // If ShowOwn or another LoadPilotAsync moved on while this load waited, the result is
            // dropped so it cannot overwrite the newer screen.
            if (!IsVisited || _visitedPilotId != pilotId) return;

            if (state == PilotProfileLoadState.Loaded && profile is not null)
            {
                // The viewer is this very account: it becomes the own profile,
                // the same place every other entry point would reach it.
                if (profile.IsSelf)
                {
                    // ShowOwn clears visited mode and the status text and reloads from
                    // CurrentUser.
                    ShowOwn();
                    return;
                }

                // Clearing the status before the data is applied turns ShowProfileBody on.
                VisitStatusText = string.Empty;
                ApplyVisited(profile);
                return;
            }

            // Any state other than Loaded, SignedOut or Failed, and also Loaded with a null
            // profile, shows the not-available text.
            VisitStatusText = state switch
            {
                PilotProfileLoadState.SignedOut => Loc.T("profile.signInRequired"),
                PilotProfileLoadState.Failed => Loc.T("profile.loadFailed"),
                _ => Loc.T("profile.notAvailable")
            };
        }
        finally
        {
            // Runs on every exit path, including the early returns and a thrown exception.
            IsVisitLoading = false;
        }
    }

    /// <summary>
    /// Returns to the signed-in user's own profile.
    /// </summary>
    [RelayCommand]
    public void ShowOwn()
    {
        // An empty id marks the own profile, which also keeps CanBlockPilot false.
        _visitedPilotId = Guid.Empty;
        IsVisited = false;
        VisitStatusText = string.Empty;
        SocialActionStatus = string.Empty;
        Relationship = null;
        // The own profile shows every section and the full name, whatever the last visited pilot
        // published.
        ShowPcSection = ShowSimRigSection = ShowsRealName = true;
        Results.Clear();
        // Results.Clear does not raise these computed flags, so they are raised here.
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowNoResults));
        // Must follow IsVisited = false, since LoadUserData returns early in visited mode.
        LoadUserData();
    }

    [RelayCommand]
    private void OpenResult(PilotResultRow? row)
    {
        // A null row, or no opener wired yet, does nothing.
        if (row is not null) _openChallenge?.Invoke(row.ChallengeId);
    }

    /// <summary>
    /// Empties identity, the main rig and PC text fields, the results, the relationship and the
    /// action status, so none of the previous profile shows during a load or after a block.
    /// </summary>
    private void ClearVisited()
    {
        Nickname = FullName = Country = Bio = AvatarUrl = JoinedDateText = string.Empty;
        Wheelbase = WheelRim = Pedals = Cockpit = string.Empty;
        Cpu = Gpu = Ram = Motherboard = Cabinet = PowerSupply = DisksSummary = string.Empty;
        Results.Clear();
        // When it was not already null, this also raises every social action flag through
        // OnRelationshipChanged.
        Relationship = null;
        SocialActionStatus = string.Empty;
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowNoResults));
    }

    /// <summary>
    /// Copies a loaded VisitedProfile into the same properties the own profile uses, reading
    /// hardware from two string dictionaries keyed by camel-case names.
    /// </summary>
    private void ApplyVisited(VisitedProfile profile)
    {
        // Hardware summaries reuse the same rule as the own profile: fields the
        // account published, or the localized "not specified" placeholder.
        static string Get(System.Collections.Generic.IReadOnlyDictionary<string, string> source, string key) =>
            source.TryGetValue(key, out string? value) ? value : string.Empty;

        // Only the text "true", in any letter case, counts as set; a missing key, "false" or any
        // other text gives false.
        static bool Flag(System.Collections.Generic.IReadOnlyDictionary<string, string> source, string key) =>
            string.Equals(Get(source, key), "true", StringComparison.OrdinalIgnoreCase);

        Nickname = profile.Nickname;
        Country = profile.Country;
        Bio = profile.Bio;
        AvatarUrl = profile.AvatarUrl;
        JoinedDateText = profile.JoinedText;
        FullName = profile.FullName;
        // These three come from what the pilot chose to publish and drive ShowFullName and the
        // visibility of the two hardware sections.
        ShowsRealName = profile.ShowsName;
        ShowSimRigSection = profile.HasSimRigSection;
        ShowPcSection = profile.HasPcSection;

        System.Collections.Generic.IReadOnlyDictionary<string, string> sim = profile.SimRig;
        System.Collections.Generic.IReadOnlyDictionary<string, string> pc = profile.Pc;
        // Missing keys give empty text, which hides the matching label through its Has* flag.
        Wheelbase = Get(sim, "wheelbase");
        WheelRim = Get(sim, "wheelRim");
        Pedals = Get(sim, "pedals");
        Cockpit = Get(sim, "cockpit");
        HasShifterH = Flag(sim, "hasShifterH");
        ShifterH = Get(sim, "shifterH");
        HasShifterSeq = Flag(sim, "hasShifterSeq");
        ShifterSeq = Get(sim, "shifterSeq");
        HasHandbrake = Flag(sim, "hasHandbrake");
        Handbrake = Get(sim, "handbrake");
        string unspecified = Loc.T("profile.unspecified");
        // Get already returns an empty string for an absent value, so a length test is enough to
        // pick the placeholder.
        WheelbaseSummary = Wheelbase.Length > 0 ? Wheelbase : unspecified;
        PedalsSummary = Pedals.Length > 0 ? Pedals : unspecified;
        CockpitSummary = Cockpit.Length > 0 ? Cockpit : unspecified;

        Cpu = Get(pc, "cpu");
        Gpu = Get(pc, "gpu");
        Ram = Get(pc, "ram");
        Motherboard = Get(pc, "motherboard");
        Cabinet = Get(pc, "cabinet");
        PowerSupply = Get(pc, "powerSupply");
        // The published profile carries the disks as a single string, copied as it is.
        DisksSummary = Get(pc, "disks");
        HasSingleMonitor = Flag(pc, "hasSingleMonitor");
        SingleMonitor = Get(pc, "singleMonitor");
        HasTripleMonitor = Flag(pc, "hasTripleMonitor");
        TripleMonitor = Get(pc, "tripleMonitor");
        HasVrHeadset = Flag(pc, "hasVrHeadset");
        VrHeadset = Get(pc, "vrHeadset");

        // Favourite games still set by the signed-in user must not survive
        // into somebody else's page.
        HasFavoriteGames = false;
        FavoriteGamesSummary = string.Empty;
        Simulators.Clear();

        Results.Clear();
        // Rows are added in the order the loader returned them.
        foreach (PilotResultRow result in profile.Results) Results.Add(result);

        // Raises the social flags only when the value differs; the explicit NotifySocialActions
        // below also covers an unchanged relationship and CanBlockPilot, which depends on visit
        // state.
        Relationship = profile.Relationship;

        // Changes to Nickname and to Results do not raise these computed properties by themselves.
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowNoResults));
        NotifySocialActions();
    }

    /// <summary>
    /// Holds one pending request key per operation name: "send", "cancel", "accept", "reject",
    /// "remove" or "block". A key is kept only after a network error, so repeating that operation
    /// sends the same key.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _socialKeys = new();

    /// <summary>
    /// Returns the stored key for the operation, or creates a GUID in 32-hex-digit form, stores it
    /// and returns it.
    /// </summary>
    private string SocialKey(string operation)
    {
        if (_socialKeys.TryGetValue(operation, out string? key)) return key;
        _socialKeys[operation] = key = System.Guid.NewGuid().ToString("N");
        return key;
    }

    /// <summary>
    /// Shared runner for the friendship actions. It refuses to start while another action is busy,
    /// sends with the operation's key, replaces Relationship on success and otherwise shows a
    /// localized failure text.
    /// </summary>
    private async Task ApplyRelationshipAsync(
        string operation,
        System.Func<string, Task<ChallengeApiResult<SocialRelationshipModel>>> send)
    {
        // A second command while an action is running returns at once instead of sending twice.
        if (IsSocialActionBusy) return;
        IsSocialActionBusy = true;
        SocialActionStatus = string.Empty;
        ChallengeApiResult<SocialRelationshipModel> result =
            await send(SocialKey(operation)).ConfigureAwait(true);
        // A success without data counts as a failure and shows the failure text.
        if (result.Success && result.Data is not null)
        {
            Relationship = result.Data;
            _socialKeys.Remove(operation);
        }
        else
        {
            // Only a NETWORK_ERROR keeps the key, so a retry of the same operation reuses it; any
            // other outcome makes the next attempt create a new key.
            if (result.Code != "NETWORK_ERROR") _socialKeys.Remove(operation);
            SocialActionStatus = result.Code == "REQUESTS_DISABLED"
                ? Loc.T("social.request.disabled")
                : Loc.T("social.actionFailed");
        }
        // Clearing busy re-raises every action flag through OnIsSocialActionBusyChanged, so the
        // buttons follow the new relationship.
        IsSocialActionBusy = false;
    }

    /// <summary>
    /// Generated as SendFriendRequestCommand with no CanExecute, so the method itself rechecks
    /// CanSendFriendRequest and otherwise returns a completed task.
    /// </summary>
    [RelayCommand]
    private Task SendFriendRequestAsync() => CanSendFriendRequest
        ? ApplyRelationshipAsync("send", key => _apiClient.SendFriendRequestAsync(_visitedPilotId, key))
        : Task.CompletedTask;

    /// <summary>
    /// Resolving needs the pending RequestId, and with none the command does nothing. Version is
    /// read from Relationship when the request is sent.
    /// </summary>
    [RelayCommand]
    private Task CancelFriendRequestAsync() => CanCancelFriendRequest && Relationship?.RequestId is { } request
        ? ApplyRelationshipAsync("cancel", key => _apiClient.ResolveFriendRequestAsync(
            request, "cancel", Relationship!.Version, key))
        : Task.CompletedTask;

    [RelayCommand]
    private Task AcceptFriendRequestAsync() => CanAcceptFriendRequest && Relationship?.RequestId is { } request
        ? ApplyRelationshipAsync("accept", key => _apiClient.ResolveFriendRequestAsync(
            request, "accept", Relationship!.Version, key))
        : Task.CompletedTask;

    [RelayCommand]
    private Task RejectFriendRequestAsync() => CanRejectFriendRequest && Relationship?.RequestId is { } request
        ? ApplyRelationshipAsync("reject", key => _apiClient.ResolveFriendRequestAsync(
            request, "reject", Relationship!.Version, key))
        : Task.CompletedTask;

    /// <summary>
    /// Removal targets the visited pilot and sends the Version of the relationship captured when
    /// the command ran.
    /// </summary>
    [RelayCommand]
    private Task RemoveFriendAsync() => CanRemoveFriend && Relationship is { } relationship
        ? ApplyRelationshipAsync("remove", key => _apiClient.RemoveFriendAsync(
            _visitedPilotId, relationship.Version, key))
        : Task.CompletedTask;

    /// <summary>
    /// Blocks the visited pilot with its own "block" key. It does not go through
    /// ApplyRelationshipAsync and relies on CanBlockPilot, which already excludes a busy state.
    /// </summary>
    [RelayCommand]
    private async Task BlockPilotAsync()
    {
        if (!CanBlockPilot) return;
        IsSocialActionBusy = true;
        SocialActionStatus = string.Empty;
        const string operation = "block";
        ChallengeApiResult<BlockStateModel> result =
            await _apiClient.BlockPilotAsync(_visitedPilotId, SocialKey(operation))
                .ConfigureAwait(true);
        // Success empties the profile and shows the not-available status; that hides the body and
        // so disables further blocking.
        if (result.Success)
        {
            _socialKeys.Remove(operation);
            ClearVisited();
            VisitStatusText = Loc.T("profile.notAvailable");
        }
        else
        {
            // Same key rule as the friendship actions: the key is kept only after a network error.
            if (result.Code != "NETWORK_ERROR") _socialKeys.Remove(operation);
            SocialActionStatus = Loc.T("social.actionFailed");
        }

        IsSocialActionBusy = false;
    }
}
