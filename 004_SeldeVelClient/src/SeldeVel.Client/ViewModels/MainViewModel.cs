/*
 * Acts as the application shell. The constructor builds every panel's view model, connects them to
 * each other through callbacks and events, and then loads the saved login while the loading view
 * is showing. Most navigation goes through NavigateWithLoaderAsync. It shows LoadingVM first, runs
 * a prepare step, and then sets CurrentView to the view that step returned, or puts back the
 * previous view if it returned none. Each non-null CurrentView change is recorded as a NavFrame in
 * NavigationHistory. Back and Forward replay those frames with recording suppressed. Login,
 * onboarding and logout callbacks reset history, presence, availability flags and notification
 * polling around the shared IsLoggedIn and _apiClient.CurrentUser state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Client.ViewModels.Challenges;
using SeldeVel.Client.ViewModels.Social;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.Identity;

namespace SeldeVel.Client.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The image is rebuilt on every read from AvatarUrl, and the NotifyPropertyChangedFor on
        /// the AvatarUrl field re-raises it. AvatarUrl is accepted in three forms: a data URI, an
        /// http(s) URL or an existing local file path. Anything else, and any exception while
        /// loading, yields null.
        /// </summary>
        public ImageSource? AvatarSource
        {
            get
            {
                if (string.IsNullOrEmpty(AvatarUrl)) return null;

                try
                {
                    // For a data URI, only the text after the first comma is decoded as base64. A
                    // value with no comma makes the [1] index throw, which the catch below turns
                    // into null.
                    if (AvatarUrl.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                    {
                        var base64Data = AvatarUrl.Split(',')[1];
                        var imageBytes = Convert.FromBase64String(base64Data);
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad makes EndInit read the whole stream up front, so the bitmap does
                        // not depend on the MemoryStream afterwards.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = new System.IO.MemoryStream(imageBytes);
                        bitmap.EndInit();
                        // A frozen bitmap is immutable in WPF and can be used from threads other
                        // than the one that created it.
                        bitmap.Freeze();
                        return bitmap;
                    }
                    else if (AvatarUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // For URLs on that avatar host, the first "/svg?" is rewritten to "/png?"
                        // because BitmapImage decodes raster formats and not SVG. The guest
                        // default URL is one such case.
                        var url = AvatarUrl.Contains("dicebear.com", StringComparison.OrdinalIgnoreCase)
                            ? AvatarUrl.Replace("/svg?", "/png?", StringComparison.OrdinalIgnoreCase)
                            : AvatarUrl;
                        // Remote URLs are handed to BitmapImage as-is, and it fetches them itself.
                        return new BitmapImage(new Uri(url));
                    }
                    else if (System.IO.File.Exists(AvatarUrl))
                    {
                        // This branch is reached only when the value is neither a data URI nor an
                        // http-prefixed string and a file exists at that path.
                        return new BitmapImage(new Uri(AvatarUrl));
                    }
                }
                catch { /* Ignore image load errors */ }
                // This is also reached for a non-empty value that matches none of the three forms.
                return null;
            }
        }

        /// <summary>
        /// Gives the first two characters of the trimmed, upper-cased driver name. For example, "
        /// ana " gives "AN" and "x" gives "X". A null or whitespace-only name gives "?". Setting
        /// DriverName does not raise this property, so the code that changes the name raises it
        /// explicitly.
        /// </summary>
        public string DriverInitials
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DriverName))
                    return "?";

                var trimmed = DriverName.Trim().ToUpperInvariant();
                // The length check keeps the two-character range from running past a one-character
                // name. Trimming after the whitespace test guarantees at least one character here.
                return trimmed.Length < 2 ? trimmed[..1] : trimmed[..2];
            }
        }

        public IReadOnlyList<LanguageOption> LanguageOptions => LanguagePreference.Options;

        /// <summary>
        /// The getter always reads the live language from Loc. The setter raises the change only
        /// when SetLanguage reports success, so an unknown or unchanged code leaves bindings alone.
        /// OnLanguageChanged raises the same property again when the language changes elsewhere.
        /// </summary>
        public string SelectedLanguageCode
        {
            get => Loc.Instance.CurrentLanguage;
            set
            {
                if (Loc.Instance.SetLanguage(value))
                    OnPropertyChanged(nameof(SelectedLanguageCode));
            }
        }

        /// <summary>
        /// All of these are assigned once in the constructor and kept for the view model's
        /// lifetime. Navigation switches CurrentView between these instances. The onboarding view
        /// built in OnLoginSuccess, the participation view and the moderation case view are
        /// separate instances created on demand.
        /// </summary>
        public LoadingViewModel LoadingVM { get; }
        public LoginViewModel LoginVM { get; }
        public OnboardingViewModel OnboardingVM { get; }
        public ProfileViewModel ProfileVM { get; }
        public ProfilePreviewViewModel ProfilePreviewVM { get; }
        public SessionCleanupController Cleanup { get; }
        public SettingsViewModel SettingsVM { get; }
        public HubHomeViewModel HomeVM { get; }
        public GameSidebarViewModel GameSidebarVM { get; }
        public GameTitleViewModel GameTitleVM { get; }
        public TelemetryViewModel TelemetryVM { get; }
        public RaceDiaryViewModel RaceDiaryVM { get; }
        public FuelCalculatorViewModel FuelCalculatorVM { get; }
        public AnalysisWorkspaceViewModel AnalysisWorkspaceVM { get; }
        public SetupLibraryViewModel SetupLibraryVM { get; }
        public ChallengesViewModel ChallengesVM { get; }
        public NotificationsViewModel NotificationsVM { get; }
        public SocialViewModel SocialVM { get; }

        /// <summary>Social links (pilot list, challenge participants) are hidden
        /// unless the social platform is released.</summary>
        public bool SocialFeaturesEnabled => ReleaseFeatures.SocialPlatform;

        /// <summary>
        /// One settings store is shared by localisation, unit display, UpdateService, SettingsVM
        /// and the challenge participation view, so they all read and write the same settings.
        /// </summary>
        private readonly AppSettingsStore _appSettings = new();
        /// <summary>
        /// Holds the back and forward stack of NavFrame values. OnCurrentViewChanged records
        /// frames, ApplyFrame suppresses recording, and login, onboarding and logout reset it.
        /// </summary>
        private readonly NavigationHistory _history = new();
        /// <summary>
        /// Raises SessionAvailable and Reconnected events, which are turned into diary or home
        /// refreshes.
        /// </summary>
        private readonly LocalAgentEventService _agentEvents = new();
        private readonly ApiClient _apiClient;
        private readonly ConnectionStatusService _connection;
        private readonly PresenceHeartbeatService _presence;
        /// <summary>
        /// The same TitleLaunchStore and PlayTitleOrchestrator given to the sidebar, the title page
        /// and home are kept here for OpenChallengeParticipation, which reads and configures the
        /// "assetto_corsa" entry.
        /// </summary>
        private readonly TitleLaunchStore _titleStore;
        private readonly PlayTitleOrchestrator _play;

        /// <summary>
        /// A change here calls NotifyHistoryChanged through the generated partial hook, because
        /// both history availability checks require a logged-in user.
        /// </summary>
        [ObservableProperty]
        private bool _isLoggedIn;

        /// <summary>
        /// Starts as the localised guest label. ApplyDriverIdentity, OnLoggedOut and
        /// OnLanguageChanged rewrite it.
        /// </summary>
        [ObservableProperty]
        private string _driverName = Loc.T("status.guest");

        /// <summary>
        /// The guest default is also written in OnLoggedOut. The two literals need to stay equal so
        /// the signed-out avatar looks the same at startup and after logout.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AvatarSource))]
        private string _avatarUrl = "https://api.dicebear.com/7.x/identicon/svg?seed=Guest";

        [ObservableProperty]
        private bool _isProfileDropdownOpen;

        /// <summary>
        /// Typed as object because it holds any of the panel view models. Each non-null change is
        /// recorded in _history and triggers a refresh of the analysis session leases.
        /// </summary>
        [ObservableProperty]
        private object _currentView;

        /// <summary>
        /// This and MinimizeToTray mirror the saved settings and are only written by
        /// ApplyAppSettingsFromStore.
        /// </summary>
        [ObservableProperty]
        private bool _showConnectionBadge = true;

        [ObservableProperty]
        private bool _minimizeToTray;

        /// <summary>
        /// This text and the three fields below are derived from ConnectionStatusService in
        /// ApplyConnectionDisplay and re-localised there on a language change.
        /// </summary>
        [ObservableProperty]
        private string _backendStatusText = Loc.T("status.serverChecking");

        // true=up, false=down, null=checking.
        [ObservableProperty]
        private bool? _serverReachable;

        /// <summary>
        /// Stays at the unchecked label until the connection service first reports a status.
        /// </summary>
        [ObservableProperty]
        private string _listenerStatusText = Loc.T("status.listenerUnchecked");

        [ObservableProperty]
        private bool _listenerProcessRunning;

        /// <summary>Short version line shown under the version.</summary>
        public string VersionWatermarkText { get; } = ClientVersionStatus.Current.ShortDisplay;

        /// <summary>Shown only on the beta channel.</summary>
        public bool ShowVersionWatermark { get; } =
            string.Equals(ClientVersionStatus.Current.Version.Channel, "beta", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Drained after login, after onboarding and whenever the server becomes reachable again
        /// for a logged-in user.
        /// </summary>
        private readonly ReceivedSetupAcknowledgementDrain _receivedSetupAcks;
        /// <summary>
        /// Created lazily by the first RequestDiaryRefresh and reused for every later request.
        /// </summary>
        private RefreshCoalescer? _diaryRefresh;
        /// <summary>
        /// The same kind string marks received-lap notices both in the notification openable filter
        /// and in OpenNotification, so the two checks agree.
        /// </summary>
        private const string ReceivedLapNoticeKind = "social.lap-received";

        /// <summary>
        /// Construction order matters here. Settings stores are attached before any settings are
        /// applied, and the base URL is applied before the connection service starts or the saved
        /// token is loaded. HomeVM exists before the connection handler is subscribed, because
        /// ApplyConnectionDisplay writes to it. CurrentView becomes LoadingVM before
        /// InitializeSessionAsync starts.
        /// </summary>
        public MainViewModel(ApiClient apiClient)
        {
            _apiClient = apiClient;
            // Localisation and unit display persist through the same store the rest of the shell
            // uses.
            Loc.Instance.AttachStore(_appSettings);
            UnitDisplay.Instance.AttachStore(_appSettings);
            Loc.Instance.LanguageChanged += OnLanguageChanged;

            LoadingVM = new LoadingViewModel();
            // Login and onboarding report completion through OnLoginSuccess and
            // OnOnboardingSuccess. Onboarding and profile use OnLoggedOut to return to the
            // signed-out state.
            LoginVM = new LoginViewModel(_apiClient, OnLoginSuccess);
            OnboardingVM = new OnboardingViewModel(_apiClient, OnOnboardingSuccess, OnLoggedOut);
            ProfileVM = new ProfileViewModel(_apiClient, OnLoggedOut);
            ProfilePreviewVM = new ProfilePreviewViewModel(_apiClient);

            // Runs before ConnectionStatusService.Start and InitializeSessionAsync, so _apiClient
            // already has the saved backend URL when the first requests go out.
            ApplyAppSettingsFromStore();

            _connection = new ConnectionStatusService();
            _presence = new PresenceHeartbeatService(_apiClient);
            var update = new UpdateService(_appSettings);
            // SettingsVM calls back into ApplyAppSettingsFromStore, so saved changes to the URL,
            // badge, tray or startup flag take effect immediately.
            SettingsVM = new SettingsViewModel(_apiClient, _appSettings, ApplyAppSettingsFromStore, _connection);

            var titles = new TitleLaunchStore();
            var setupPaths = new SetupPathSettingsStore();
            // One orchestrator is shared by the sidebar, the title page, home and challenge
            // participation, so launch and first-run configuration go through one object.
            var play = new PlayTitleOrchestrator(titles, setupPaths);
            _titleStore = titles;
            _play = play;
            var recency = new SessionRecencyService(_apiClient);

            // EnsureAgentOnPlay is set on the sidebar, the title page and home alike.
            GameSidebarVM = new GameSidebarViewModel(recency, titles, play)
            {
                OpenTitle = id => OpenGameTitle(id),
                EnsureAgentOnPlay = true,
            };

            GameTitleVM = new GameTitleViewModel(titles, setupPaths, play)
            {
                OpenSessions = OpenGameSessions,
                OpenSetups = OpenGameSetups,
                EnsureAgentOnPlay = true,
            };

            // Home gets the API client only when the time-attack feature is released, and null
            // otherwise.
            HomeVM = new HubHomeViewModel(recency, new GlobalToolStore(), play, GameSidebarVM,
                                          ReleaseFeatures.TimeAttack ? _apiClient : null)
            {
                OpenTitle = id => OpenGameTitle(id),
                OpenSession = OpenActivitySession,
                OpenChallenge = id => _ = OpenChallengeAsync(id),
                OpenChallenges = () => _ = NavigateToChallenges(),
                EnsureAgentOnPlay = true
            };
            // The handler is subscribed before Start, so status changes raised from Start onward
            // reach it. Its dispatched body uses null-conditional access because ChallengesVM,
            // SocialVM and NotificationsVM are only assigned further down.
            _connection.PropertyChanged += OnConnectionStatusChanged;
            _connection.Start();

            // Telemetry / fuel are parked for now — home is not linked to them.

            TelemetryVM = new TelemetryViewModel();
            FuelCalculatorVM = new FuelCalculatorViewModel();
            AnalysisWorkspaceVM = new AnalysisWorkspaceViewModel(_apiClient);
            SetupLibraryVM = new SetupLibraryViewModel(_apiClient);
            // Acknowledgements are drained against the setup library's own store.
            _receivedSetupAcks = new ReceivedSetupAcknowledgementDrain(
                _apiClient, SetupLibraryVM.Library.Store);
            // The lambdas passed here are evaluated when the service calls them, so they see the
            // current telemetry connection state and owner resolution rather than values from
            // construction time.
            var challengeReferences = new ChallengeReferenceService(
                _apiClient,
                new SetupLibraryStore(),
                new ChallengeSetupApplier(SetupLibraryVM.Library, _apiClient),
                () => TelemetryVM.IsConnected,
                () => SetupLibraryVM.Library.ResolveOwner(_apiClient),
                _apiClient);
            // Success, error and info messages from the challenges panel are routed to the
            // app-wide toast service.
            ChallengesVM = new ChallengesViewModel(
                _apiClient, OpenChallengeParticipation, OpenPilotProfile, challengeReferences,
                OpenChallengeLapInAnalysis, _apiClient,
                message => AppToastService.Current.Success(message),
                message => AppToastService.Current.Error(message),
                message => AppToastService.Current.Info(message));
            // A race result surfaces a session-first summary dialog (attempt outcome,
            // entry timing, challenge context) rather than navigating away — the
            // challenge stays open so the whole loop stays in this panel.
            ChallengesVM.PropertyChanged += OnInnerNavigationChanged;
            // Converts speed through the shared unit display, narrowing the value to float as
            // FormatSpeed expects.
            ChallengesVM.FormatSpeed = k => UnitDisplay.Instance.FormatSpeed((float)k);
            ChallengesVM.FormatFuel = l => UnitDisplay.Instance.FormatFuel(l);
            // Deep link from a setup-derived stat chip into this user's library.
            ChallengesVM.OpenSetupInLibrary = id => OpenSetupInLibrary(id);
            ChallengesVM.SetupFieldsBuilder = copy =>
            {
                var doc = SetupLibraryVM.Library.Garage.Get(copy.Artifact.Payload.SimulatorId)
                           ?.ToDocument(SocialSetupReferenceService.SnapshotOf(copy.Artifact), copy.Artifact.Payload.CarId);
                return doc == null
                    ? new List<object>()
                    : SetupGarageUi.FromDocument(doc).Cast<object>().ToList();
            };
            // Re-formats challenge values whenever the user switches units.
            UnitDisplay.Instance.UnitsChanged += (_, _) => ChallengesVM.RefreshUnits();
            // Challenge links inside a profile preview use the same challenge-opening path as home
            // and notifications.
            ProfilePreviewVM.SetOpenChallenge(id => _ = OpenChallengeAsync(id));
            SocialVM = new SocialViewModel(_apiClient, OpenPilotProfile);
            // The second lambda decides which inbox items count as openable. It matches exactly
            // the four action kinds and the received-lap kind that OpenNotification handles, so
            // the two must be changed together.
            NotificationsVM = new NotificationsViewModel(
                new NotificationService(_apiClient),
                item => OpenNotification(item),
                item => item.Actions.Any(action => action.Kind is "open_challenge" or "open_explanation" or "open_decision" or "open_notice")
                        || item.Kind == ReceivedLapNoticeKind);
            // Only names the car for an Assetto Corsa session.
            SetupLibraryVM.CurrentSessionCar = () =>
            {
                // The frame is read once, so both checks see the same snapshot. A missing frame,
                // another simulator or a blank car model all give null.
                var f = TelemetryVM.LastFrame;
                return f is { SimulatorId: Shared.Simulators.SimulatorId.AssettoCorsa }
                            && !string.IsNullOrWhiteSpace(f.CarModel)
                    ? f.CarModel
                    : null;
            };
            // After loading the diary values, converted from liters into display units, this sets
            // CurrentView directly without the loader. The switch is still recorded in history
            // through OnCurrentViewChanged.
            RaceDiaryVM = new RaceDiaryViewModel(_apiClient, (avgFuel, lapMin, lapSec, tankCap) =>
            {
                FuelCalculatorVM.LoadFromDiary(UnitDisplay.Instance.FromLiters(avgFuel), lapMin, lapSec,
                    UnitDisplay.Instance.FromLiters(tankCap));
                CurrentView = FuelCalculatorVM;
            });
            // One lifecycle store is shared by deletion, cleanup, diary ownership evidence and
            // analysis leases.
            var sessionStore = new Shared.Telemetry.Storage.SessionLifecycleStore();
            // The predicate reports whether a session id is on screen in the analysis workspace.
            // It checks the selected session, the summary, the own reference and every comparison
            // entry, and always returns false when another view is current.
            var deletion = new DiaryDeletionService(_apiClient, sessionStore,
                id => CurrentView == AnalysisWorkspaceVM &&
                    (AnalysisWorkspaceVM.SelectedSession?.Id == id ||
                     AnalysisWorkspaceVM.SelectedSessionSummary?.Id == id ||
                     AnalysisWorkspaceVM.SelectedOwnReferenceSession?.Session.Id == id ||
                     AnalysisWorkspaceVM.ComparisonEntries.Any(x => x.SourceSessionId == id)))
            { RegisterLocalSources = RaceDiaryVM.RegisterLocalSourcesAsync };
            // The scope comes from the API client's social session scope, or null when none is
            // available. The last lambda lists up to 500 operations for the scope's owner and
            // returns their distinct session ids as a set.
            Cleanup = new SessionCleanupController(_apiClient, new FileSessionCleanupStore(
                FileSessionCleanupStore.DefaultRoot()), deletion,
                () => _apiClient.TryGetSocialSessionScope(out var userId, out var origin)
                    ? new CleanupScope(userId, origin) : null, new WindowCleanupPresenter(),
                InstallCohortState.Current,
                async (scope, ct) => (await sessionStore.ListOperationsAsync(DiaryDeletionService.Owner(scope), false, 500, ct))
                    .Select(x => x.SessionId).ToHashSet());
            // Settings and the diary share one cleanup controller, so a scope reset or refresh is
            // seen by both.
            SettingsVM.Cleanup = RaceDiaryVM.Cleanup = Cleanup;
            RaceDiaryVM.RecordDiaryOwnership = (scope, ids, ct) =>
                sessionStore.RecordDiaryPageEvidenceAsync(DiaryDeletionService.Owner(scope), ids, ct);
            // Without a social session scope, deletion is not attempted and a Failed outcome is
            // returned straight away.
            RaceDiaryVM.DeleteWithCoordinator = id =>
                _apiClient.TryGetSocialSessionScope(out var userId, out var origin)
                    ? deletion.ManualAsync(new(userId, origin), id)
                    : Task.FromResult(new SessionDeletionOutcome(SessionDeletionOutcomeKind.Failed));
            // When the analysis workspace is current, the lease set is every comparison source id
            // plus the three selected ids. OfType<Guid> drops the null ones and Distinct removes
            // repeats. In any other view the set is empty.
            var analysisLeases = new AnalysisSessionLeases(sessionStore, () =>
                ReferenceEquals(CurrentView, AnalysisWorkspaceVM)
                    ? AnalysisWorkspaceVM.ComparisonEntries.Select(x => x.SourceSessionId)
                        .Append(AnalysisWorkspaceVM.SelectedSession?.Id)
                        .Append(AnalysisWorkspaceVM.SelectedSessionSummary?.Id)
                        .Append(AnalysisWorkspaceVM.SelectedOwnReferenceSession?.Session.Id)
                        .OfType<Guid>().Distinct()
                    : Enumerable.Empty<Guid>());
            // Leases are refreshed on the three selection changes, on comparison list changes and
            // on CurrentView changes. Each refresh task is discarded.
            AnalysisWorkspaceVM.PropertyChanged += (_, e) => { if (e.PropertyName is
                nameof(AnalysisWorkspaceVM.SelectedSession) or nameof(AnalysisWorkspaceVM.SelectedSessionSummary) or
                nameof(AnalysisWorkspaceVM.SelectedOwnReferenceSession)) _ = analysisLeases.RefreshAsync(); };
            AnalysisWorkspaceVM.ComparisonEntries.CollectionChanged += (_, _) => _ = analysisLeases.RefreshAsync();
            PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CurrentView)) _ = analysisLeases.RefreshAsync(); };
            // A deletion event whose scope no longer matches the current login, for example after
            // an account switch, is ignored. Otherwise the id is marked complete, removed from
            // both session lists, and the diary selection is cleared if it pointed at that
            // session.
            deletion.Deleted += (scope, id) =>
            {
                if (!_apiClient.TryGetSocialSessionScope(out var userId, out var origin) ||
                    new CleanupScope(userId, origin) != scope) return;
                Cleanup.MarkDeletionComplete(id);
                if (AnalysisWorkspaceVM.Sessions.FirstOrDefault(x => x.Id == id) is { } a) AnalysisWorkspaceVM.Sessions.Remove(a);
                if (RaceDiaryVM.Sessions.FirstOrDefault(x => x.Id == id) is { } b) RaceDiaryVM.Sessions.Remove(b);
                if (RaceDiaryVM.SelectedSession?.Id == id) RaceDiaryVM.SelectedSession = null;
            };

            // Setup links inside the diary navigate through OpenSetupInLibrary.
            RaceDiaryVM.AttachSetupLibrary(SetupLibraryVM, OpenSetupInLibrary);
            RaceDiaryVM.TryGetLiveFrame = () => TelemetryVM.LastFrame;

            // Diary detail and setup library surface changes affect the inner Back state, so they
            // refresh the shell's history flags.
            RaceDiaryVM.PropertyChanged += OnInnerNavigationChanged;
            SetupLibraryVM.PropertyChanged += OnInnerNavigationChanged;

            // Both a new session and a reconnect lead to one coalesced refresh of whichever
            // session surface is visible.
            _agentEvents.SessionAvailable += OnSessionAvailable;
            _agentEvents.Reconnected += OnAgentEventsReconnected;
            _agentEvents.Start();
            // An unauthorized response from the API client takes the user through the full
            // signed-out reset.
            _apiClient.OnUnauthorized += OnLoggedOut;
            _apiClient.OnProfileUpdated += OnProfileUpdated;
            // The update service asks this whenever it needs to know whether live capture is
            // running.
            update.IsLiveCaptureActive = () => TelemetryVM.IsConnected;
            LoadingVM.StatusText = Loc.T("loading.starting");
            // The loading view is shown while the saved token is checked. InitializeSessionAsync
            // is not awaited, so the constructor returns and that task later picks the login or
            // post-login view.
            CurrentView = LoadingVM;
            InitializeSessionAsync();
            update.StartBackgroundChecks();
        }

        /// <summary>
        /// Shared gate for NavigateWithLoaderAsync. It is only read and written from the code in
        /// that method.
        /// </summary>
        private bool _isNavigatingWithLoader;

        /// <summary>
        /// Paints the global loader FIRST, yields one full Loaded priority tick so that
        /// render actually happens, THEN runs prepare(), so slow API calls never run
        /// while the loader is still only queued and unrendered.
        /// Strict single-flight: no new navigation re-enters while the gate is held.
        /// </summary>
        private async Task NavigateWithLoaderAsync(string status, Func<Task<object?>> prepare)
        {
            // A second navigation while one is running is dropped, not queued. The caller's task
            // completes at once and nothing changes.
            if (_isNavigatingWithLoader)
                return;

            _isNavigatingWithLoader = true;
            // Captured so the view can be put back if prepare returns null or throws.
            var previous = CurrentView;
            try
            {
                LoadingVM.StatusText = status;
                CurrentView = LoadingVM;

                // Awaiting an empty callback at Loaded priority lets the dispatcher render the
                // loading view before prepare starts. Without an Application instance, the yield
                // is skipped.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null)
                    await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);

                // A non-null result becomes the new view. A null result restores the previous view
                // only while the loader is still showing, so a view that prepare set itself is
                // kept.
                var next = await prepare();
                if (next is not null)
                    CurrentView = next;
                else if (ReferenceEquals(CurrentView, LoadingVM))
                    CurrentView = previous;
            }
            catch
            {
                // On failure, the previous view comes back if the loader is still showing, and the
                // exception is rethrown to the caller's task.
                if (ReferenceEquals(CurrentView, LoadingVM))
                    CurrentView = previous;
                throw;
            }
            finally
            {
                // The gate is always released, including after a thrown exception, so later
                // navigations are not blocked.
                _isNavigatingWithLoader = false;
            }
        }

        /// <summary>
        /// Pushes the current saved settings into the API base URL, the two shell flags and the
        /// Windows startup registration. It runs at construction and whenever SettingsVM saves.
        /// </summary>
        private void ApplyAppSettingsFromStore()
        {
            var settings = _appSettings.Current;
            _apiClient.SetBaseUrl(settings.BackendUrl);
            ShowConnectionBadge = settings.ShowConnectionBadge;
            MinimizeToTray = settings.MinimizeToTray;
            WindowsStartupService.SetEnabled(settings.LaunchOnStartup);
        }

        /// <summary>
        /// The display is updated for every property change. Follow-up work runs only when
        /// ServerReachable itself changes and the new value is true.
        /// </summary>
        private void OnConnectionStatusChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ApplyConnectionDisplay();
            // Once the server is reachable again, recheck availability and wake the
            // notification feed for a logged-in user.
            if (e.PropertyName == nameof(ConnectionStatusService.ServerReachable) &&
                _connection.ServerReachable == true)
                Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (!IsLoggedIn) return;
                    // Challenge availability is retried and social availability re-checked only
                    // for released features. The notification feed is woken if either feature is
                    // released.
                    if (ReleaseFeatures.TimeAttack) _ = ChallengesVM?.RetryAvailabilityIfNeededAsync();
                    if (SocialFeaturesEnabled) SocialVM?.CheckAvailabilityAsync();
                    if (ReleaseFeatures.TimeAttack || SocialFeaturesEnabled)
                        NotificationsVM?.Wake();
                    DrainReceivedSetupAcks();
                });
        }

        /// <summary>
        /// The session id is not used. Any new session only asks for a refresh of the visible
        /// surface.
        /// </summary>
        private void OnSessionAvailable(Guid sessionId) =>
            Application.Current?.Dispatcher?.BeginInvoke(RequestDiaryRefresh);

        private void RequestDiaryRefresh()
        {
            // All requests go through one coalescer built with a 400 ms interval and
            // RefreshVisibleSessionSurfaceAsync as its action.
            _diaryRefresh ??= new RefreshCoalescer(RefreshVisibleSessionSurfaceAsync, TimeSpan.FromMilliseconds(400));
            _ = RunDiaryRefreshAsync();
        }

        private async Task RunDiaryRefreshAsync()
        {
            // Exceptions are swallowed because callers discard this task.
            try { await _diaryRefresh!.RequestAsync(); }
            catch (Exception) { }
        }

        private void OnAgentEventsReconnected() =>
            Application.Current?.Dispatcher?.BeginInvoke(RequestDiaryRefresh);

        /// <summary>
        /// Only the diary or home is refreshed, depending on which is current. Any other view, or a
        /// signed-out state, makes this a no-op.
        /// </summary>
        private async Task RefreshVisibleSessionSurfaceAsync()
        {
            if (!IsLoggedIn) return;
            if (ReferenceEquals(CurrentView, RaceDiaryVM)) await RaceDiaryVM.RefreshAfterReconnectAsync();
            else if (ReferenceEquals(CurrentView, HomeVM)) await HomeVM.RefreshActivityAsync();
        }

        /// <summary>
        /// Copies the connection service state into the shell properties and home's listener
        /// indicator. OnLanguageChanged calls it again so the text is re-localised.
        /// </summary>
        private void ApplyConnectionDisplay()
        {
            ServerReachable = _connection.ServerReachable;
            ListenerProcessRunning = _connection.ListenerProcessRunning;
            // Maps the three-state reachability to text. The server texts include the current base
            // URL.
            BackendStatusText = ServerReachable switch
            {
                true => Loc.T("status.serverOk", _apiClient.BaseUrl),
                false => Loc.T("status.serverFail", _apiClient.BaseUrl),
                null => Loc.T("status.serverChecking"),
            };
            ListenerStatusText = ListenerProcessRunning
                ? Loc.T("status.listenerOn") : Loc.T("status.listenerOff");
            // Keep the hub strip in sync with the shell indicators.
            HomeVM.IsListenerRunning = ListenerProcessRunning;
            HomeVM.ListenerStatusText = ListenerProcessRunning
                ? Loc.T("status.listenerOnShort") : Loc.T("status.listenerOffShort");
        }

        /// <summary>
        /// TryLoadSavedTokenAsync decides between the full post-login path and the login view.
        /// </summary>
        private async Task InitializeSessionAsync()
        {
            var isLoggedIn = await _apiClient.TryLoadSavedTokenAsync();
            if (isLoggedIn)
            {
                OnLoginSuccess();
            }
            else
            {
                CurrentView = LoginVM;
            }
        }

        /// <summary>
        /// NicknameResolver gets the nickname, first and last names, each linked account's provider
        /// and username, and the email. A blank result falls back to the localised pilot label. The
        /// guest branch returns before DriverInitials is raised, so callers that reach it raise
        /// that property themselves.
        /// </summary>
        private void ApplyDriverIdentity()
        {
            var me = _apiClient.CurrentUser;
            if (me is null)
            {
                DriverName = Loc.T("status.guest");
                return;
            }

            var name = NicknameResolver.Resolve(
                me.Nickname,
                me.FirstName,
                me.LastName,
                me.LinkedAccounts.Select(a => (a.Provider, (string?)a.ExternalUsername)),
                me.Email);
            DriverName = !string.IsNullOrWhiteSpace(name) ? name : Loc.T("status.pilotFallback");
            OnPropertyChanged(nameof(DriverInitials));
        }

        /// <summary>
        /// The order matters here. History is cleared before IsLoggedIn turns true, presence
        /// starts, and identity and avatar are applied. A user with an incomplete profile is sent
        /// to a new onboarding view, and the hub loads, polling and drains below are skipped.
        /// </summary>
        public void OnLoginSuccess()
        {
            // Neither of these two calls is awaited.
            Cleanup.RefreshAsync();
            RaceDiaryVM?.InvalidatePistaPhases();

            _history.Reset();
            IsLoggedIn = true;
            _presence.Start();

            if (_apiClient.CurrentUser is not null)
            {
                ApplyDriverIdentity();
                AvatarUrl = _apiClient.CurrentUser.AvatarUrl;

                if (!_apiClient.CurrentUser.IsProfileComplete)
                {
                    // This is a fresh instance, separate from OnboardingVM, which ResolveHomeView
                    // returns for an incomplete profile.
                    CurrentView = new OnboardingViewModel(_apiClient, OnOnboardingSuccess, OnLoggedOut);
                    return;
                }
            }

            // From here on, this tail is repeated in OnOnboardingSuccess, and the two need to stay
            // in step.
            ProfileVM.LoadUserData();
            ProfilePreviewVM.LoadUserData();
            CurrentView = HomeVM;
            HomeVM.LoadAsync();
            // Availability checks are fired without awaiting and only for released features.
            // Polling starts and is woken at once when either feature is released.
            if (ReleaseFeatures.TimeAttack) _ = ChallengesVM.CheckAvailabilityAsync();
            if (SocialFeaturesEnabled) _ = SocialVM.CheckAvailabilityAsync();
            if (ReleaseFeatures.TimeAttack || SocialFeaturesEnabled)
            {
                NotificationsVM.StartPolling();
                // Refresh on entry.
                NotificationsVM.Wake();
            }

            DrainReceivedSetupAcks();
        }

        /// <summary>
        /// Finishes the post-login setup that OnLoginSuccess skipped for an incomplete profile. It
        /// does not restart presence or reset cleanup, because that already happened at login.
        /// </summary>
        public void OnOnboardingSuccess()
        {
            _history.Reset();
            ProfileVM.LoadUserData();
            ProfilePreviewVM.LoadUserData();
            if (_apiClient.CurrentUser is not null)
                ApplyDriverIdentity();

            CurrentView = HomeVM;
            HomeVM.LoadAsync();
            if (ReleaseFeatures.TimeAttack) _ = ChallengesVM.CheckAvailabilityAsync();
            if (SocialFeaturesEnabled) _ = SocialVM.CheckAvailabilityAsync();
            if (ReleaseFeatures.TimeAttack || SocialFeaturesEnabled)
            {
                NotificationsVM.StartPolling();
                NotificationsVM.Wake();
            }
            DrainReceivedSetupAcks();
        }

        /// <summary>
        /// Fire-and-forget wrapper, so synchronous callers and the dispatcher callback do not wait
        /// for the drain.
        /// </summary>
        private void DrainReceivedSetupAcks() => _ = DrainReceivedSetupAcksCoreAsync();
        /// <summary>
        /// Three steps run in sequence. Received-setup acknowledgements are drained only when
        /// social features are enabled. Pending setup source removals and then lap removals are
        /// resumed. Failures in the first two steps are swallowed so later steps still run.
        /// </summary>
        private async Task DrainReceivedSetupAcksCoreAsync()
        {
            try
            {
                if (SocialFeaturesEnabled)
                    await _receivedSetupAcks.DrainOnceAsync();
            }
            catch { }
            try { await SetupLibraryVM.ResumeSourceRemovalsAsync(); } catch { }
            await RaceDiaryVM.ResumeLapRemovalsAsync();
        }

        /// <summary>
        /// The avatar and identity are refreshed only while a current user exists, but the preview
        /// always reloads.
        /// </summary>
        private void OnProfileUpdated()
        {
            if (_apiClient.CurrentUser is not null)
            {
                AvatarUrl = _apiClient.CurrentUser.AvatarUrl;
                ApplyDriverIdentity();
            }
            ProfilePreviewVM.LoadUserData();
        }

        /// <summary>
        /// Resets every piece of per-account state before the login view is shown. This covers the
        /// cleanup scope, history, presence, telemetry listening, availability flags, notification
        /// polling, identity and avatar.
        /// </summary>
        public void OnLoggedOut()
        {
            Cleanup.ResetScope();
            RaceDiaryVM?.InvalidatePistaPhases();
            _history.Reset();
            _presence.Stop();
            TelemetryVM.StopListening();
            IsLoggedIn = false;
            // Drop any in-memory availability so a next login (possibly under a
            // different account) re-reads the flags and starts from its own state.
            ChallengesVM?.ResetAvailability();
            SocialVM?.ResetAvailability();
            NotificationsVM?.StopPolling();
            // Apply follows StopPolling so the notification view updates after polling has
            // stopped.
            NotificationsVM?.Apply();
            DriverName = Loc.T("status.guest");
            AvatarUrl = "https://api.dicebear.com/7.x/identicon/svg?seed=Guest";
            IsProfileDropdownOpen = false;
            // Raised explicitly because setting DriverName does not notify DriverInitials.
            OnPropertyChanged(nameof(DriverInitials));
            CurrentView = LoginVM;
        }

        [RelayCommand]
        private void ToggleProfileDropdown() => IsProfileDropdownOpen = !IsProfileDropdownOpen;

        [RelayCommand]
        private void CloseProfileDropdown() => IsProfileDropdownOpen = false;

        /// <summary>
        /// When signed out, prepare returns null, so the loader puts back whatever view was
        /// showing.
        /// </summary>
        [RelayCommand]
        private Task NavigateToProfilePreview() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return Task.FromResult<object?>(null);
                ProfilePreviewVM.ShowOwn();
                return Task.FromResult<object?>(ProfilePreviewVM);
            });

        /// <summary>
        /// The navigation task is discarded, so callbacks that take a Guid can use this.
        /// </summary>
        private void OpenPilotProfile(Guid pilotId) => _ = NavigateToPilotProfileAsync(pilotId);

        private Task NavigateToPilotProfileAsync(Guid pilotId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                // A pilot profile is reached through social links or challenges,
                // so it is gated off only when both are.
                if (!SocialFeaturesEnabled && !ReleaseFeatures.TimeAttack) return null;
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                await ProfilePreviewVM.LoadPilotAsync(pilotId);
                return ProfilePreviewVM;
            });

        /// <summary>
        /// The challenges panel is entered and awaited first, and only then is the requested
        /// challenge opened by id.
        /// </summary>
        private async Task OpenChallengeAsync(Guid challengeId)
        {
            if (!ReleaseFeatures.TimeAttack) return;
            await NavigateToChallenges();
            await ChallengesVM.OpenChallengeByIdAsync(challengeId);
        }

        [RelayCommand]
        private Task NavigateToSettings() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return Task.FromResult<object?>(null);
                // Account state and app settings are reloaded on every entry, so the panel shows
                // the latest stored values.
                SettingsVM.RefreshAccountState();
                SettingsVM.LoadAppSettings();
                return Task.FromResult<object?>(SettingsVM);
            });

        /// <summary>
        /// Picks the login view when signed out, onboarding when the current user's profile is
        /// incomplete, and home otherwise.
        /// </summary>
        private object ResolveHomeView()
        {
            if (!IsLoggedIn)
                return LoginVM;
            if (_apiClient.CurrentUser is not null && !_apiClient.CurrentUser.IsProfileComplete)
                return OnboardingVM;
            return HomeVM;
        }

        private void GoHome() => CurrentView = ResolveHomeView();

        /// <summary>
        /// Home's time-attack data is refreshed without awaiting, and only when home is the
        /// resolved target.
        /// </summary>
        [RelayCommand]
        private Task NavigateToHome() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                TelemetryVM.StopListening();
                var next = ResolveHomeView();
                if (ReferenceEquals(next, HomeVM))
                    HomeVM.RefreshTimeAttackAsync();
                return Task.FromResult<object?>(next);
            });

        [RelayCommand]
        private Task NavigateToProfile() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return Task.FromResult<object?>(LoginVM);
                ProfileVM.LoadUserData();
                return Task.FromResult<object?>(ProfileVM);
            });

        /// <summary>
        /// The navigation task is discarded here. No StopListening call or login check is made
        /// before the setup opens.
        /// </summary>
        private void OpenSetupInLibrary(Guid setupId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSetups"), () =>
            {
                SetupLibraryVM.OpenSetup(setupId);
                return Task.FromResult<object?>(SetupLibraryVM);
            });

        [RelayCommand]
        private Task NavigateToSetupLibrary() =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSetups"), () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return Task.FromResult<object?>(LoginVM);
                // Hub entry: no game context, refresh the list.
                SetupLibraryVM.ClearGameContext();
                SetupLibraryVM.RefreshListCommand.Execute(null);
                return Task.FromResult<object?>(SetupLibraryVM);
            });

        [RelayCommand]
        private Task NavigateToChallenges() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                // With the time-attack feature unreleased, null keeps the current view. EnterAsync
                // is awaited so the panel is loaded before it is shown.
                if (!ReleaseFeatures.TimeAttack) return null;
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                await ChallengesVM.EnterAsync();
                return ChallengesVM;
            });

        [RelayCommand]
        private Task NavigateToNotifications() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                // Notifications open while either feature is released. The refresh is awaited so
                // the list is current when it appears.
                if (!SocialFeaturesEnabled && !ReleaseFeatures.TimeAttack) return null;
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                await NotificationsVM.RefreshCommand.ExecuteAsync(null);
                return NotificationsVM;
            });

        [RelayCommand]
        private Task NavigateToSocial() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                // Social is gated on its own release flag alone.
                if (!SocialFeaturesEnabled) return null;
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                await SocialVM.EnterAsync();
                return SocialVM;
            });

        /// <summary>
        /// Handles a notification in priority order: a received-lap notice first, then any
        /// moderation action with a parseable entity id, then an open_challenge action. It returns
        /// true only when it acted. An item carrying both open_decision and open_challenge opens
        /// the moderation case, and an unparseable id falls through to the next check.
        /// </summary>
        private bool OpenNotification(InboxItemModel item)
        {
            if (item.Kind == ReceivedLapNoticeKind) { OpenReceivedLapsAsync(); return true; }
            var moderation = item.Actions.FirstOrDefault(action => action.Kind is "open_explanation"
                or "open_decision" or "open_notice");
            if (moderation is not null && Guid.TryParse(moderation.EntityId, out var caseId))
            { OpenModerationAsync(moderation.Kind, caseId); return true; }
            var challenge = item.Actions.FirstOrDefault(action => action.Kind == "open_challenge");
            if (challenge is not null && Guid.TryParse(challenge.EntityId, out var id))
            {
                _ = OpenChallengeAsync(id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each call builds a new case view model and loads it inside the prepare step, so it
        /// appears already populated.
        /// </summary>
        private Task OpenModerationAsync(string actionKind, Guid entityId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                var viewModel = new ChallengeCaseViewModel(_apiClient, actionKind, entityId,
                    message => AppToastService.Current.Success(message),
                    message => AppToastService.Current.Error(message));
                await viewModel.LoadAsync();
                return viewModel;
            });

        /// <summary>
        /// The received section is selected only if the diary actually became current, since the
        /// navigation may have been dropped or redirected to login.
        /// </summary>
        private async Task OpenReceivedLapsAsync()
        {
            await NavigateToRaceDiaryCommand.ExecuteAsync(null);
            if (ReferenceEquals(CurrentView, RaceDiaryVM))
                await RaceDiaryVM.SelectDiarySectionCommand.ExecuteAsync("received");
        }

        /// <summary>
        /// Opens the participation view inside the hub (sidebar and title bar stay
        /// visible) and hands off to the Assetto Corsa Play flow, configuring the
        /// title first when no executable can be resolved.
        /// </summary>
        private void OpenChallengeParticipation(ChallengeParticipationPayloadDto payload)
        {
            // The executable is resolved in this order: the configured play tool, then the first
            // launcher tool that resolves, then the detected install path.
            var config = _titleStore.Get("assetto_corsa");
            var executable = AcPlayProgramResolver.ResolveFromLauncher(config.PlayTool?.Path)
                                is { } preferred
                ? preferred
                : config.Tools.Select(tool => AcPlayProgramResolver.ResolveFromLauncher(tool.Path))
                             .FirstOrDefault(path => path != null)
                    ?? AcPlayProgramResolver.ResolveChallengeExecutable(config.DetectedInstallPath);
            // Without configuration or an executable, first-launch configuration runs in challenge
            // mode. If it returns false, nothing happens. Otherwise the entry is re-read and only
            // its last tool is tried.
            if (!config.IsConfigured || executable is null)
            {
                if (!_play.TryConfigureFirstLaunch("assetto_corsa", forChallenge: true)) return;
                config = _titleStore.Get("assetto_corsa");
                executable = AcPlayProgramResolver.ResolveFromLauncher(
                    config.Tools.LastOrDefault()?.Path);
                if (executable is null) return;
            }
            // Executable is non-null at this point. Its directory is passed to the participation
            // context as the simulator root.
            var simulatorRoot = Path.GetDirectoryName(executable)!;
            var context = new ChallengeParticipationContext(payload.Challenge, payload.Rule,
                payload.Manifest, payload.CapabilityProfile, payload.ParticipantGeneration, simulatorRoot);
            var coordinator = PlayTitleChallengeLauncher.CreateCoordinator(_play, executable);
            // The completion callback captures this variable. It is assigned inside the prepare
            // lambda when the view model is created, before that view model can report a finished
            // attempt.
            ChallengeParticipationViewModel? participation = null;
            _ = NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
                Task.FromResult<object?>(participation = new ChallengeParticipationViewModel(_apiClient, _appSettings,
                    _connection, context, coordinator,
                    (challengeId, attemptId) => FinishChallengeAttemptAsync(
                        participation!, challengeId, attemptId))));
        }

        /// <summary>
        /// Called once the attempt has finished: returns to the challenge, refreshes
        /// its board and shows the attempt summary.
        /// </summary>
        private async Task FinishChallengeAttemptAsync(
            ChallengeParticipationViewModel participation, Guid challengeId, Guid attemptId)
        {
            // The previous entry, rival rows and total are captured before the board refresh
            // replaces them. They are only taken when the finished attempt belongs to the
            // challenge currently selected.
            if (!ReleaseFeatures.TimeAttack) return;
            var card = ChallengesVM.SelectedChallenge;
            // If the selected challenge has a different id or none is selected, sameBoard is
            // false. The summary then gets no previous time, no rivals and a total of 0.
            var sameBoard = card?.Id == challengeId;
            var previousEntry = sameBoard ? ChallengesVM.Me?.Entry : null;
            // Captured before the refresh replaces the board.
            var previousRival = sameBoard
                ? ChallengesVM.BoardRows.Select(item => new SummaryRival(item.Row.LapTimeMs,
                    previousEntry is not null && item.Row.EntryVersionId == previousEntry.EntryVersionId)).ToArray()
                : Array.Empty<SummaryRival>();
            int previousTotal = sameBoard ? ChallengesVM.BoardTotalEntries : 0;
            // The app returns to the challenges panel only if the participation view is still
            // showing, so a user who has navigated elsewhere stays where they are.
            if (ReferenceEquals(CurrentView, participation))
                await NavigateToChallenges();
            // The refresh starts here but is awaited only after the summary dialog has been shown.
            var refresh = ChallengesVM.RefreshAfterAttemptAsync(challengeId);
            // The summary charts the local candidate laps recorded for this attempt.
            var store = new Shared.Telemetry.Storage.LapTelemetryStore(
                Shared.LocalApp.LocalAppSettings.DirectoryPath);
            // Reads the locally stored competitive candidates for this attempt and turns each into
            // a lap time plus a snake_case state name.
            async Task<IReadOnlyList<LocalAttemptLap>> LoadAttemptLapsAsync(System.Threading.CancellationToken ct) =>
                (await store.ListCompetitiveCandidatesAsync(attemptId)).Select(static item =>
                    new LocalAttemptLap(item.LapTimeMs, CandidateStateName(item.State))).ToArray();
            // The ranking itself comes from the server.
            async Task<ChallengeMeDto?> RefreshRankingAsync(System.Threading.CancellationToken cancellationToken)
            {
                var me = await _apiClient.MeAsync(challengeId, cancellationToken);
                return me is { Success: true, Data: { } value } ? value : null;
            }
            Dialogs.AttemptSummaryDialog.Show(new AttemptSummaryViewModel(LoadAttemptLapsAsync, RefreshRankingAsync,
                previousEntry?.LapTimeMs, previousRival, previousTotal));
            await refresh;
        }

        /// <summary>
        /// Turns an enum name into snake_case by inserting an underscore before each capital except
        /// the first, then lower-casing. For example, AbcDef becomes abc_def.
        /// </summary>
        private static string CandidateStateName(Shared.Telemetry.Storage.CompetitiveCandidateState state) =>
            System.Text.RegularExpressions.Regex.Replace(
                state.ToString(), "(?<!^)([A-Z])", "_$1").ToLowerInvariant();

        /// <summary>
        /// The reference pack is applied only after the workspace navigation has been awaited and
        /// its sessions loaded.
        /// </summary>
        private async Task OpenChallengeLapInAnalysis(ImportedChallengeLap lap)
        {
            await NavigateToAnalysisWorkspaceCommand.ExecuteAsync(null);
            await AnalysisWorkspaceVM.UseReferencePackAsync(
                lap.Pack, lap.AbsentChannelIds, lap.PartialChannelIds);
        }

        [RelayCommand]
        private Task NavigateToRaceDiary() =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSessions"), async () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                // Direct nav: no game context.
                RaceDiaryVM.ClearGameContext();
                await RaceDiaryVM.LoadSessionsAsync();
                return RaceDiaryVM;
            });

        [RelayCommand]
        private void NavigateToTelemetry() => NavigateToHome();

        [RelayCommand]
        private Task NavigateToFuelCalculator() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                // The fuel calculator needs no loading. The loader only gates it behind login.
                if (!IsLoggedIn) return Task.FromResult<object?>(LoginVM);
                return Task.FromResult<object?>(FuelCalculatorVM);
            });

        [RelayCommand]
        private Task NavigateToAnalysisWorkspace() =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), async () =>
            {
                // The workspace's sessions are loaded before it is shown.
                TelemetryVM.StopListening();
                IsProfileDropdownOpen = false;
                if (!IsLoggedIn) return LoginVM;
                await AnalysisWorkspaceVM.LoadSessionsAsync();
                return AnalysisWorkspaceVM;
            });

        // Opens a game's title page, optionally anchored at its configuration.
        public void OpenGameTitle(string catalogId, bool anchorConfig = false) =>
            NavigateWithLoaderAsync(Loc.T("hub.loading"), () =>
            {
                // GameTitleVM is a single shared instance, and each call reloads it for the
                // requested catalog id and the matching sidebar item.
                TelemetryVM.StopListening();
                GameTitleVM.Load(catalogId, GameSidebarVM.Find(catalogId), anchorConfig);
                return Task.FromResult<object?>(GameTitleVM);
            });

        private void OpenActivitySession(Guid sessionId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSessions"), async () =>
            {
                // The game context is cleared before the session opens, so the diary is not
                // filtered.
                TelemetryVM.StopListening();
                RaceDiaryVM.ClearGameContext();
                await RaceDiaryVM.OpenSessionAsync(sessionId);
                return RaceDiaryVM;
            });

        // Bridge onto the game's sessions: requires local data for it (so a
        // filter chip can never be orphaned), then enters with the filter seeded.
        private Task OpenGameSessions(string catalogId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSessions"), async () =>
            {
                // Telemetry listening is stopped before the diary is checked for sessions of this
                // game.
                TelemetryVM.StopListening();
                // null means the probe could not tell — say so rather than pretend no data.
                var has = await RaceDiaryVM.HasSessionsForCatalogAsync(catalogId);
                // A definite false shows an informational dialog, and an unknown result (null)
                // shows a load-failure dialog. Both return null, so the loader restores the
                // previous view.
                if (has != true)
                {
                    var name = Shared.Setups.SimulatorIdMap.ToDisplayName(catalogId);
                    if (has == false)
                        Dialogs.ConfirmDialog.Info(Loc.T("hub.noSessionsForSim", name));
                    else
                        Dialogs.ConfirmDialog.Error(Loc.T("diary.loadFailed"));
                    return null;
                }
                await RaceDiaryVM.FilterToCatalogAsync(catalogId);
                return RaceDiaryVM;
            });

        private Task OpenGameSetups(string catalogId) =>
            NavigateWithLoaderAsync(Loc.T("hub.loadingSetups"), () =>
            {
                // The setup library is narrowed to the given catalog before it is shown.
                TelemetryVM.StopListening();
                SetupLibraryVM.SelectCatalog(catalogId);
                return Task.FromResult<object?>(SetupLibraryVM);
            });

        [RelayCommand]
        private void OpenSidebarSessions(GameTitleItemViewModel? item)
        {
            // Null or uninstalled sidebar items are ignored. The same guard appears in the setups
            // and config commands below.
            if (item is null || !item.IsInstalled) return;
            OpenGameSessions(item.CatalogId);
        }

        [RelayCommand]
        private void OpenSidebarSetups(GameTitleItemViewModel? item)
        {
            if (item is null || !item.IsInstalled) return;
            OpenGameSetups(item.CatalogId);
        }

        [RelayCommand]
        private void OpenSidebarConfig(GameTitleItemViewModel? item)
        {
            if (item is null || !item.IsInstalled) return;
            OpenGameTitle(item.CatalogId, anchorConfig: true);
        }

        // ======================================================================
        // Navigation history (back / forward) — inner panel first, frames second.
        // ======================================================================
        public bool CanNavigateBack =>
            IsLoggedIn && ((CurrentView as IHistoryNavigable)?.CanNavigateBack == true || _history.CanGoBack);

        /// <summary>
        /// Forward relies only on shell history. Panels provide no inner forward step.
        /// </summary>
        public bool CanNavigateForward => IsLoggedIn && _history.CanGoForward;

        /// <summary>
        /// Logging in or out changes both history flags, because each one requires IsLoggedIn.
        /// </summary>
        partial void OnIsLoggedInChanged(bool value) => NotifyHistoryChanged();

        /// <summary>
        /// Every non-null view change is recorded, including the loading view. ApplyFrame wraps its
        /// own assignment in suppression so replaying a frame adds no new entry.
        /// </summary>
        partial void OnCurrentViewChanged(object value)
        {
            if (value is not null)
                _history.Record(CaptureFrame(value));
            NotifyHistoryChanged();
        }

        /// <summary>
        /// Only these three inner properties affect CanNavigateBack. Other property changes on the
        /// panels are ignored.
        /// </summary>
        private void OnInnerNavigationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RaceDiaryViewModel.IsDetailVisible)
                || e.PropertyName == nameof(SetupLibraryViewModel.HubSurface)
                || e.PropertyName == nameof(ChallengesViewModel.CanNavigateBack))
                NotifyHistoryChanged();
        }

        /// <summary>
        /// Only the game title frame stores a catalog id, because the one GameTitleVM instance
        /// shows different games and needs the id to reopen the right one.
        /// </summary>
        private NavFrame CaptureFrame(object view) =>
            new(view, ReferenceEquals(view, GameTitleVM) ? GameTitleVM.CatalogId : null);

        /// <summary>
        /// Frames hold identity, not live state. A game title frame reloads its catalog, and
        /// telemetry listening is started only when replaying the telemetry view, and stopped
        /// otherwise.
        /// </summary>
        private void ApplyFrame(NavFrame frame)
        {
            // A frame carries identity, not live state — re-open its destination.
            if (ReferenceEquals(frame.View, GameTitleVM) && !string.IsNullOrWhiteSpace(frame.GameCatalogId))
                GameTitleVM.Load(frame.GameCatalogId!, GameSidebarVM.Find(frame.GameCatalogId!));
            if (ReferenceEquals(frame.View, TelemetryVM))
                TelemetryVM.StartListening();
            else
                TelemetryVM.StopListening();

            // Suppression stops OnCurrentViewChanged from recording the replayed view as a new
            // step. The finally block ends suppression even if a property-change handler throws.
            _history.BeginSuppress();
            try
            {
                CurrentView = frame.View;
            }
            finally
            {
                _history.EndSuppress();
            }
        }

        /// <summary>
        /// Re-localises everything this view model builds from Loc text. That covers the language
        /// selector, the connection texts, and the guest or resolved driver name.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(SelectedLanguageCode));
            ApplyConnectionDisplay();

            if (!IsLoggedIn)
                DriverName = Loc.T("status.guest");
            else if (_apiClient.CurrentUser is not null)
                ApplyDriverIdentity();
        }
        /// <summary>
        /// Both flag notifications and both command CanExecute refreshes are raised together, so
        /// buttons and bindings stay in step.
        /// </summary>
        private void NotifyHistoryChanged()
        {
            OnPropertyChanged(nameof(CanNavigateBack));
            OnPropertyChanged(nameof(CanNavigateForward));
            NavigateBackCommand.NotifyCanExecuteChanged();
            NavigateForwardCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// An inner panel that can step back handles Back first. Only when it cannot does the shell
        /// pop a frame. A null frame from GoBack leaves the view unchanged, but the flags are still
        /// refreshed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNavigateBack))]
        private void NavigateBack()
        {
            // Inner back (a panel's dialog, or stepping back down the panel's own
            // breadcrumb) takes precedence over shell history, so Back never
            // escapes a panel that still has somewhere to go.
            if (CurrentView is IHistoryNavigable inner && inner.TryNavigateBack())
            {
                NotifyHistoryChanged();
                return;
            }

            var frame = _history.GoBack();
            if (frame is not null) ApplyFrame(frame.Value);
            NotifyHistoryChanged();
        }

        [RelayCommand(CanExecute = nameof(CanNavigateForward))]
        private void NavigateForward()
        {
            // A null frame from GoForward leaves the current view unchanged, but the flags are
            // still refreshed.
            var frame = _history.GoForward();
            if (frame is not null) ApplyFrame(frame.Value);
            NotifyHistoryChanged();
        }

        [RelayCommand]
        private void Logout()
        {
            // The API client is logged out first, then OnLoggedOut runs the full signed-out reset.
            _apiClient.Logout();
            TelemetryVM.StopListening();
            IsProfileDropdownOpen = false;
            OnLoggedOut();
        }
    }
}
