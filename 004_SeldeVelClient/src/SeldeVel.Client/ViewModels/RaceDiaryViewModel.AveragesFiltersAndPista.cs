/*
 * Turns a session's laps into display averages, keeps the car, track and session-type filter lists
 * in step with the chosen simulator, attaches setup snapshots to Pista sessions, and manages a
 * manually stored phase label for finalized Pista sessions. The filter lists are refetched through
 * EnsureDependentFilterOptionsAsync, which uses _filterOptionsVersion so that only the newest
 * request may change state. Phase editing is gated by arming: SetLoadedDetail records the loading
 * account, LoadSelectedPistaPhase reads the store and arms _armedUser and _armedSession, and
 * ScopeMatches must hold again before SavePistaPhase writes and again after it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel
{
    /// <summary>
    /// Sets the SessionAvg* properties and SessionEstTankCapacity from the detail's laps. It
    /// filters the laps twice, averages what remains, and estimates tank capacity separately from
    /// every lap. For example, an average of 92,345 ms gives minutes 1, seconds 32.345 and the
    /// string "01:32.345".
    /// </summary>
    private void CalculateSessionAverages(SessionDetailDto detail, bool isPista = false, double? nativeTankLiters = null)
    {
        // With no laps at all, every output is cleared, including the tank estimate. The later
        // no-valid-laps branch leaves the tank estimate to the code below.
        if (detail == null || detail.Laps == null || detail.Laps.Count == 0)
        {
            SessionAvgFuelPerLap = null;
            SessionAvgLapTimeSeconds = null;
            SessionAvgLapTimeMinutes = null;
            SessionEstTankCapacity = null;
            SessionAvgLapTimeString = "--:--.---";
            
            SessionAvgWearFL = 0;
            SessionAvgWearFR = 0;
            SessionAvgWearRL = 0;
            SessionAvgWearRR = 0;

            SessionAvgEnergyDelta = "—";
            SessionAvgEnergyRemaining = "—";
            SessionAvgEnergyDeploy = "—";
            return;
        }

        // Averages use only representative laps: valid laps, not under a
        // safety car (Pista sessions), past the first lap, and with both fuel
        // use and a lap time recorded.
        var validLaps = detail.Laps.Where(l =>
            l.IsValid &&
            (!isPista || !l.IsUnderSafetyCar) &&
            (l.LapNumber > 1 || (l.LapNumber == 0 && l.SequenceIndex > 1)) &&
            l.FuelConsumed > 0 && l.LapTimeMs > 0).ToList();

        // Any lap slower than 1.35x the session's best lap is treated as a
        // partial/invalid lap; it would skew the lap pace and the fuel/wear
        // baselines derived from it.
        if (detail.BestLapTimeMs > 0 && validLaps.Count > 0)
        {
            // The cut-off is relative to the session's best lap. With a best lap of 90,000 ms the
            // guard is 121,500 ms, so a 125,000 ms lap is dropped. When BestLapTimeMs is 0 this
            // filter is skipped.
            double stintGuard = detail.BestLapTimeMs * 1.35;
            validLaps = validLaps.Where(l => l.LapTimeMs <= stintGuard).ToList();
        }

        // Reached with an empty list when every lap failed the filters. Averages then show as
        // unknown rather than zero, except tyre wear, which is reset to 0.
        if (validLaps.Count > 0)
        {
            SessionAvgFuelPerLap = Math.Round(validLaps.Average(l => l.FuelConsumed), 2);
            var timeSpan = TimeSpan.FromMilliseconds(validLaps.Average(l => l.LapTimeMs));
            SessionAvgLapTimeMinutes = timeSpan.Minutes;
            SessionAvgLapTimeSeconds = Math.Round(timeSpan.Seconds + (timeSpan.Milliseconds / 1000.0), 3);
            SessionAvgLapTimeString = $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}.{timeSpan.Milliseconds:D3}";
            
            SessionAvgWearFL = Math.Round(validLaps.Average(l => l.TyreWearDeltaFL), 4);
            SessionAvgWearFR = Math.Round(validLaps.Average(l => l.TyreWearDeltaFR), 4);
            SessionAvgWearRL = Math.Round(validLaps.Average(l => l.TyreWearDeltaRL), 4);
            SessionAvgWearRR = Math.Round(validLaps.Average(l => l.TyreWearDeltaRR), 4);

            // Only laps that carry some energy reading are averaged. A session whose laps all
            // report zero energy shows dashes instead of a misleading 0%.
            var energyLaps = validLaps.Where(l => l.EnergyAtStart > 0.01f || l.EnergyRemaining > 0.01f || Math.Abs(l.EnergyDelta) > 0.001f).ToList();
            if (energyLaps.Count > 0)
            {
                SessionAvgEnergyDelta = SeldeVel.Shared.Telemetry.ElectricEnergy.FormatDelta(energyLaps.Average(l => l.EnergyDelta));
                SessionAvgEnergyRemaining = SeldeVel.Shared.Telemetry.ElectricEnergy.FormatPct(energyLaps.Average(l => l.EnergyRemaining));
                SessionAvgEnergyDeploy = SeldeVel.Shared.Telemetry.ElectricEnergy.FormatPct(energyLaps.Average(l => l.AvgEnergyDeploy));
            }
            else
            {
                SessionAvgEnergyDelta = "—";
                SessionAvgEnergyRemaining = "—";
                SessionAvgEnergyDeploy = "—";
            }
        }
        else
        {
            SessionAvgFuelPerLap = null;
            SessionAvgLapTimeSeconds = null;
            SessionAvgLapTimeMinutes = null;
            SessionAvgLapTimeString = "--:--.---";

            SessionAvgWearFL = 0;
            SessionAvgWearFR = 0;
            SessionAvgWearRL = 0;
            SessionAvgWearRR = 0;

            SessionAvgEnergyDelta = "—";
            SessionAvgEnergyRemaining = "—";
            SessionAvgEnergyDeploy = "—";
        }

        if (isPista)
        {
            // Pista sessions use the native tank capacity supplied by the
            // caller instead of the largest observed fuel level.
            SessionEstTankCapacity = nativeTankLiters;
        }
        else
        {
            // Scans all laps, not only the valid ones, and takes the highest of FuelAtStart and
            // RemainingFuel. For example, a peak of 48.26 becomes 48.3; if no fuel was seen the
            // estimate is null.
            double maxObservedFuel = 0;
            foreach (var lap in detail.Laps)
            {
                if (lap.FuelAtStart > maxObservedFuel) maxObservedFuel = lap.FuelAtStart;
                if (lap.RemainingFuel > maxObservedFuel) maxObservedFuel = lap.RemainingFuel;
            }
            SessionEstTankCapacity = maxObservedFuel > 0 ? Math.Round(maxObservedFuel, 1) : null;
        }
    }

    /// <summary>
    /// Dependent filters stay disabled while options load or after a load error.
    /// </summary>
    public bool CanUseDependentFilters => !IsFilterOptionsLoading && FilterOptionsError.Length == 0;

    /// <summary>
    /// A game context overrides the user's simulator choice. When the simulator filter is "Any",
    /// this yields an empty string.
    /// </summary>
    private string EffectiveFilterSimulator => HasGameContext
        ? SimulatorIdMap.ToSessionSimulatorId(GameContextCatalogId)
        : (IsAny(SelectedFilterSimulator) ? "" : SimulatorIdMap.FromFilterLabel(SelectedFilterSimulator));

    /// <summary>
    /// Puts every dependent list back to just AnyLabel under _isUpdatingFilters; finally clears the
    /// flag even if a step throws. Nulling _dependentOptionsSimulator means the next
    /// EnsureDependentFilterOptionsAsync call cannot match it and will refetch.
    /// </summary>
    private void ResetDependentFilterChoices()
    {
        _isUpdatingFilters = true;
        try
        {
            SelectedFilterCar = SelectedFilterTrack = AnyLabel;
            SelectedFilterSessionType = AnyLabel;
            FilterSessionTypes.Clear(); FilterSessionTypes.Add(AnyLabel);
            FilterCars.Clear(); FilterCars.Add(AnyLabel);
            FilterTracks.Clear(); FilterTracks.Add(AnyLabel);
            _dependentOptionsSimulator = null;
        }
        finally { _isUpdatingFilters = false; }
    }

    /// <summary>
    /// Each list is rebuilt with AnyLabel first, then the server's items. A previous selection
    /// survives only if it is in the new list, or if keepMissingSelections appended it; otherwise
    /// it falls back to AnyLabel. EnsureDependentFilterOptionsAsync calls this with
    /// _isUpdatingFilters raised.
    /// </summary>
    private void SetDependentFilterChoices(SessionFiltersDto options, string previousCar, string previousTrack,
        string previousType, bool keepMissingSelections = false)
    {
        FilterSessionTypes.Clear(); FilterSessionTypes.Add(AnyLabel);
        foreach (var item in options.SessionTypes) FilterSessionTypes.Add(item);
        FilterCars.Clear(); FilterCars.Add(AnyLabel);
        foreach (var item in options.CarModels) FilterCars.Add(item);
        FilterTracks.Clear(); FilterTracks.Add(AnyLabel);
        foreach (var item in options.TrackNames) FilterTracks.Add(item);
        if (keepMissingSelections)
        {
            if (!IsAny(previousType) && !FilterSessionTypes.Contains(previousType)) FilterSessionTypes.Add(previousType);
            if (!IsAny(previousCar) && !FilterCars.Contains(previousCar)) FilterCars.Add(previousCar);
            if (!IsAny(previousTrack) && !FilterTracks.Contains(previousTrack)) FilterTracks.Add(previousTrack);
        }
        SelectedFilterCar = FilterCars.Contains(previousCar) ? previousCar : AnyLabel;
        SelectedFilterTrack = FilterTracks.Contains(previousTrack) ? previousTrack : AnyLabel;
        SelectedFilterSessionType = FilterSessionTypes.Contains(previousType) ? previousType : AnyLabel;
    }

    /// <summary>
    /// Session types/cars/tracks are scoped to the simulator already chosen in
    /// the filter. The requested sim is guarded by a version counter so a slow
    /// response for a previously chosen sim cannot overwrite the current one.
    /// </summary>
    private async Task<bool> EnsureDependentFilterOptionsAsync(CancellationToken ct)
    {
        var sim = EffectiveFilterSimulator;
        // The cached lists are reused only for the same simulator (case-insensitive) and the same
        // JWT, so a change of account forces a refetch.
        if (string.Equals(sim, _dependentOptionsSimulator, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_filterOptionsOwnerToken, _apiClient.JwtToken, StringComparison.Ordinal))
            return true;

        // Each request takes a new version number. The selections are captured before
        // ResetDependentFilterChoices overwrites them with AnyLabel, so they can be restored
        // afterwards.
        var version = ++_filterOptionsVersion;
        var previousCar = SelectedFilterCar;
        var previousTrack = SelectedFilterTrack;
        var previousType = SelectedFilterSessionType;

        IsFilterOptionsLoading = true;
        FilterOptionsError = "";
        ResetDependentFilterChoices();

        try
        {
            var options = await _sessionFilterOptions.GetAsync(sim, ct);
            ct.ThrowIfCancellationRequested();
            // A newer request has started since this one, so this response is discarded without
            // touching the lists or the error.
            if (version != _filterOptionsVersion) return false;
            if (options is null)
            {
                // A null result is shown as unavailable, and _dependentOptionsSimulator stays
                // null, so the next call retries.
                FilterOptionsError = Loc.T("analysis.browse.unavailable");
                return false;
            }

            _isUpdatingFilters = true;
            try
            {
                SetDependentFilterChoices(options, previousCar, previousTrack, previousType);
                _dependentOptionsSimulator = sim;
            }
            finally { _isUpdatingFilters = false; }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates. Any other exception, including a
            // cancellation not tied to ct, is handled by the general catch below.
            throw;
        }
        catch
        {
            // Only the current request may report an error, so a late failure cannot overwrite a
            // newer request's state.
            if (version == _filterOptionsVersion)
                FilterOptionsError = Loc.T("analysis.browse.unavailable");
            return false;
        }
        finally
        {
            // Only the newest request clears the loading flag, so an older request that finishes
            // later cannot hide a newer in-flight load.
            if (version == _filterOptionsVersion) IsFilterOptionsLoading = false;
        }
    }
    /// <summary>
    /// Compares the selected session's catalog id. It is false when no session is selected.
    /// </summary>
    public bool IsPistaSession =>
        SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId) == "pista_motorsport";

    public bool CanSuggestSessionSetups => !IsPistaSession;

    public bool ShowDetailSessionType => !IsPistaSession;

    /// <summary>
    /// An injected factory takes precedence. Otherwise the store folder is per signed-in user id in
    /// "N" format, or a fixed local folder name when no user is signed in. Each call builds a fresh
    /// store.
    /// </summary>
    private PistaSessionSetupStore PistaAttachments() =>
        _pistaAttachmentsFactory?.Invoke() ?? new PistaSessionSetupStore(
            Path.Combine(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath, "setups",
                "session-associations", "pista", _apiClient.CurrentUser?.Id.ToString("N") ?? "local-this-machine"));

    /// <summary>
    /// Reads the candidate from the setup library. If it cannot be read, an error is shown and the
    /// candidate list is rebuilt; otherwise the snapshot's three parts are attached and the list is
    /// rebuilt afterwards.
    /// </summary>
    private async Task LoadPistaSetupCandidateAsync(SessionSetupCandidate candidate)
    {
        if (_setupLibrary is null) return;
        var loaded = PistaSessionSetupSelection.Read(_setupLibrary.Library, candidate);
        if (loaded is null)
        {
            SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.refresh"));
            RebuildSetupCandidates();
            return;
        }
        await AttachSnapshotToSessionAsync(loaded.Value.Item1, loaded.Value.Item2, loaded.Value.Item3);
        RebuildSetupCandidates();
    }

    /// <summary>
    /// Attaches a setup snapshot to the selected Pista session. It tries the server first and falls
    /// back to the local per-user store only when the server returns null. The session is captured
    /// up front, so a selection change during the awaits does not redirect the attachment.
    /// </summary>
    private async System.Threading.Tasks.Task AttachPistaSnapshotAsync(SetupSnapshot snapshot, string source, string label)
    {
        var session = SelectedSession;
        if (session is null) return;
        // The clone must carry a NativeCarId; without one nothing is attached.
        var owner = PistaSessionSetupSelection.CloneNative(snapshot, null);
        if (owner is null || string.IsNullOrWhiteSpace(owner.NativeCarId))
        {
            SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.refresh")); return;
        }
        // Any source other than "Library" is recorded as "File".
        var entry = SessionSetupJson.Create(owner, source == "Library" ? "Library" : "File", label);
        // The session's read lease is held for the whole attach and is disposed in finally. A null
        // lease means the session cannot be used, and nothing is saved.
        var lease = await new SeldeVel.Shared.Telemetry.Storage.SessionLifecycleStore()
            .TryAcquireReadAsync(session.Id, System.Threading.CancellationToken.None);
        try
        {
            if (lease is null) { SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.notSaved")); return; }
            var store = PistaAttachments();
            var result = await _apiClient.AddSessionSetupAsync(session.Id, entry);
            if (result is not null)
            {
                // The server response must be for this same session and must contain the new
                // entry's id; otherwise it is reported as not saved.
                if (result.Id != session.Id || result.Setups?.Any(s => s.Id == entry.Id) != true)
                {
                    SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.notSaved")); return;
                }
                // The returned setups are applied only if the user still has this session
                // selected.
                if (SelectedSession?.Id == session.Id)
                    ApplySetupsFromDetail(result, entry.Id);
                SeldeVel.Client.Dialogs.ConfirmDialog.Success(Loc.T("diary.addedToStint", entry.Label)); return;
            }
            // Local fallback. Corrupt attachment data and file or access errors are reported
            // separately, and both stop before the view is rebuilt.
            try { store.Add(session.Id, entry); }
            catch (System.IO.InvalidDataException)
            { SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.attachmentsInvalid")); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("diary.pista.notSaved"), ex); return; }
            if (SelectedSession?.Id == session.Id) RebuildSessionSetup(entry.Id);
            // Tells the user the attachment exists only on this machine.
            SeldeVel.Client.Dialogs.ConfirmDialog.Info(Loc.T("diary.pista.localOnly"));
        }
        finally { lease?.Dispose(); }
    }

    /// <summary>
    /// A session counts as finalized when StartedAt was set and EndedAt is not before it. An unset
    /// EndedAt (DateTime.MinValue) therefore fails the test.
    /// </summary>
    private static bool IsFinalized(SessionSummaryDto s) =>
        s.StartedAt > DateTime.MinValue && s.EndedAt >= s.StartedAt;

    /// <summary>
    /// True when the phase editor / stored label may be SHOWN or READ for the
    /// selected session: a finalized Pista session, the same account that
    /// loaded its detail, while that same account is still authenticated.
    /// </summary>
    private bool ScopeMatches() =>
        _pistaPhaseArmed
        && IsPistaSession
        && SelectedSession is { } s && s.Id == _armedSession
        && IsFinalized(s)
        && _apiClient.CurrentUser?.Id is { } user && user != Guid.Empty
        && user == _armedUser;

    /// <summary>Editor visibility with the full scope re-check.</summary>
    public bool ShowPistaPhaseEditor => ScopeMatches();

    /// <summary>The fixed panel also shows a disclosed read-failure for a
    /// finalized Pista session even while the store scope is unavailable.</summary>
    public bool ShowPistaPhasePanel => ScopeMatches() || (PistaPhaseReadFailed && IsPistaSession);

    /// <summary>
    /// The account's phase store. Resolved on demand (not cached) so a change
    /// of account between calls can never reuse a stale namespace.
    /// </summary>
    private SeldeVel.Client.Services.Setups.PistaSessionPhaseStore? PistaPhaseStore()
    {
        // With no signed-in user or an empty id there is no store, so callers treat the phase as
        // absent.
        if (_apiClient.CurrentUser is not { Id: var owner } || owner == Guid.Empty) return null;
        return _pistaPhasesFactory is null
            ? new SeldeVel.Client.Services.Setups.PistaSessionPhaseStore(
                Path.Combine(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath,
                    "session-phase", "pista", owner.ToString("N")))
            : _pistaPhasesFactory.Invoke();
    }

    /// <summary>
    /// Reads the stored label. Returns null for a non-Pista session or an
    /// unresolved account.
    /// </summary>
    private SeldeVel.Shared.LocalApp.PistaManualPhase? ReadPistaPhase(Guid sessionId, string? simulatorId)
    {
        // Only Pista sessions have a stored phase. Non-Pista sessions never touch the store.
        if (SimulatorIdMap.ToCatalogId(simulatorId) != "pista_motorsport") return null;
        var store = PistaPhaseStore();
        return store is null ? null : store.Read(sessionId).Phase;
    }

    /// <summary>
    /// Each list row reads its phase from the current account's store when the row model is built.
    /// </summary>
    private SessionDisplayModel NewSessionModel(SessionSummaryDto dto)
        => new(dto) { PistaPhase = ReadPistaPhase(dto.Id, dto.SimulatorId) };

    /// <summary>
    /// Every detail assignment in Diary goes through here, recording which
    /// account loaded the detail.
    /// </summary>
    public void SetLoadedDetail(SessionDetailDto? detail, Guid? loadedByAccount)
    {
        // The account is recorded before assigning SelectedSession, because
        // LoadSelectedPistaPhase, reached through the setter or below, compares it against the
        // current user.
        _detailAccount = loadedByAccount;
        // The comparison must happen before the assignment, since afterwards the two would always
        // match.
        var assertionRan = ReferenceEquals(SelectedSession, detail);
        SelectedSession = detail!;
        // The setter no-ops an unchanged value, so the stored phase is
        // re-read explicitly for the same session.
        if (assertionRan) LoadSelectedPistaPhase();
    }

    /// <summary>
    /// Drops the open session's account identity and every stored phase
    /// shown for the account's sessions.
    /// </summary>
    public void InvalidatePistaPhases()
    {
        // Disarming together with clearing _detailAccount keeps ScopeMatches and
        // LoadSelectedPistaPhase false until a detail is loaded again. List rows are cleared so
        // labels from the old account disappear.
        _detailAccount = null;
        _pistaPhaseArmed = false;
        _selectedPistaPhase = null;
        PistaPhaseReadFailed = false;
        PistaPhaseStatus = string.Empty;
        PistaPhaseEdit = default;
        foreach (var s in Sessions) s.PistaPhase = null;
        OnPropertyChanged(nameof(ShowPistaPhaseEditor));
        OnPropertyChanged(nameof(ShowPistaPhasePanel));
        OnPropertyChanged(nameof(SelectedSessionTypeLabel));
    }

    /// <summary>
    /// Only relabels the existing option objects, so the current PistaPhaseEdit draft is left
    /// untouched.
    /// </summary>
    private void RebuildPistaPhaseOptionsKeepingDraft()
    {
        foreach (var o in PistaPhaseOptions)
            o.Label = Loc.T("pista.manual.phase." + o.Phase);
        if (PistaPhaseReadFailed)
            PistaPhaseStatus = Loc.T("pista.phase.editor.readFailed");
    }

    private void LoadSelectedPistaPhase()
    {
        // Starts disarmed and cleared, so any failed condition or failed read leaves the editor
        // hidden.
        _pistaPhaseArmed = false;
        _selectedPistaPhase = null;
        PistaPhaseReadFailed = false;
        PistaPhaseStatus = string.Empty;
        var s = SelectedSession;
        // Arming requires a finalized Pista session whose detail was loaded by the same non-empty
        // account that is signed in now.
        if (s is not null && IsPistaSession && IsFinalized(s)
            && _apiClient.CurrentUser?.Id is { } user && user != Guid.Empty
            && _detailAccount == user)
        {
            var store = PistaPhaseStore();
            if (store is not null)
            {
                var read = store.Read(s.Id);
                // A read failure is disclosed through ShowPistaPhasePanel but does not arm the
                // editor, so nothing can be saved over unreadable data.
                if (read.Failed)
                {
                    PistaPhaseReadFailed = true;
                    PistaPhaseStatus = Loc.T("pista.phase.editor.readFailed");
                }
                else
                {
                    _selectedPistaPhase = read.Phase;
                    // The user and session stored here are what ScopeMatches and SavePistaPhase
                    // check later.
                    _armedUser = user;
                    _armedSession = s.Id;
                    _pistaPhaseArmed = true;
                }
            }
        }

        // The options are rebuilt and the draft is reset to the stored phase, or to default when
        // none is stored.
        PistaPhaseOptions = BuildPistaPhaseOptions();
        OnPropertyChanged(nameof(PistaPhaseOptions));
        PistaPhaseEdit = _selectedPistaPhase ?? default;
        OnPropertyChanged(nameof(ShowPistaPhaseEditor));
        OnPropertyChanged(nameof(ShowPistaPhasePanel));
        OnPropertyChanged(nameof(SelectedSessionTypeLabel));
    }

    /// <summary>
    /// Saves the edited phase while holding the session's read lease, so
    /// deletion and shutdown serialize behind the write. The file name is the
    /// local session id; a re-check after writing ignores a selection or
    /// account scope that has changed in the meantime.
    /// </summary>
    [RelayCommand]
    private void SavePistaPhase()
    {
        // The store is resolved from the current account, which ScopeMatches has just tied to
        // _armedUser.
        if (!ScopeMatches()) return;
        var session = SelectedSession;
        if (session is null || !(_armedUser is { } user)) return;
        var store = PistaPhaseStore();
        if (store is null) return;
        var phase = PistaPhaseEdit;
        try
        {
            // The lease is waited on synchronously, and the file write happens inside the using
            // block so the lease is released right after it.
            using (var lease = new SeldeVel.Shared.Telemetry.Storage.SessionLifecycleStore()
                .TryAcquireReadAsync(session.Id).GetAwaiter().GetResult())
            {
                // With no lease nothing is written and a failure status is shown.
                if (lease is null)
                {
                    PistaPhaseStatus = Loc.T("pista.phase.editor.failed");
                    return;
                }
                store.Save(session.Id, phase);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            PistaPhaseStatus = Loc.T("pista.phase.editor.failed");
            return;
        }
        // The selection or account could have moved on while the write ran.
        if (!ScopeMatches() || SelectedSession?.Id != session.Id || _armedUser != user)
            return;

        // Only after the re-check are the cached phase and the matching list row updated, so a
        // stale write never changes what another session or account sees.
        _selectedPistaPhase = phase;
        PistaPhaseStatus = string.Empty;
        var listed = Sessions.FirstOrDefault(s => s.Id == session.Id);
        if (listed is not null) listed.PistaPhase = phase;
        OnPropertyChanged(nameof(SelectedSessionTypeLabel));
    }

    public bool SocialFeaturesEnabled => ReleaseFeatures.SocialPlatform;

    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    public DiarySocialLapsViewModel SocialLaps => _socialLaps ??= CreateSocialLaps();

    /// <summary>
    /// Any section value other than "sessions" counts as a social lap section, including values
    /// other than received, sent and saved.
    /// </summary>
    public bool IsSocialLapSection => DiarySection != "sessions";
    public bool IsSessionsSection => DiarySection == "sessions";
    public bool IsReceivedSection => DiarySection == "received";
    public bool IsSentSection => DiarySection == "sent";
    public bool IsSavedSection => DiarySection == "saved";

    /// <summary>
    /// Builds the social laps view model with a preview service and a saved-lap opener, then routes
    /// its success and error messages to the app toasts.
    /// </summary>
    private DiarySocialLapsViewModel CreateSocialLaps()
    {
        var previews = new ReceivedLapPreviewService(_apiClient);
        var references = new SavedLapReferenceOpener(_savedLapStore);
        var vm = CreateSocialLapsCore(previews, references);
        vm.NotifySuccess = AppToastService.Current.Success;
        vm.NotifyError = message => AppToastService.Current.Error(message);
        vm.OpenSessionRequested = sessionId =>
        {
            // Switch back to the sessions section and open the requested session.
            DiarySection = "sessions";
            // The session is opened without awaiting it, so the callback returns at once.
            _ = OpenSessionAsync(sessionId);
        };
        return vm;
    }
}
