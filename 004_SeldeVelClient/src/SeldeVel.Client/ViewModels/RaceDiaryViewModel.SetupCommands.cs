/*
 * Runs the race diary's setup commands and keeps the selected session's labels and filters current
 * when language or units change. Every setup command needs the library passed to
 * AttachSetupLibrary and shows an error until it is set. A capture or save imports a snapshot into
 * that library, refreshes its list, selects the new entry by id and rebuilds the setup candidates.
 * Session-list reloads triggered from outside are postponed by setting
 * _sessionsChangedWhileDetailOpen while the detail view is visible. Filter changes made in code
 * run between setting _isUpdatingFilters to true and resetting it in a finally block.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    private void RelocalizeFilters()
    {
        // Positions and "any" states are read before relabeling because relabeling replaces the
        // label strings, so the old selected values may no longer match any entry. Duration and
        // date are restored by index, while the other four filters are restored only when they
        // were on the "any" label.
        int durIndex = FilterDurations.IndexOf(SelectedFilterDuration);
        int dateIndex = FilterDates.IndexOf(SelectedFilterDate);
        bool wasAnySim = IsAny(SelectedFilterSimulator);
        bool wasAnyType = IsAny(SelectedFilterSessionType);
        bool wasAnyCar = IsAny(SelectedFilterCar);
        bool wasAnyTrack = IsAny(SelectedFilterTrack);

        // The flag stays raised for the whole batch of list rebuilds and reselections, and the
        // finally block clears it even if a rebuild throws.
        _isUpdatingFilters = true;
        try
        {
            RelabelAny(FilterSimulators);
            RelabelAny(FilterSessionTypes);
            RelabelAny(FilterCars);
            RelabelAny(FilterTracks);
            RebuildStaticFilterLists();

            if (wasAnySim) SelectedFilterSimulator = AnyLabel;
            if (wasAnyType) SelectedFilterSessionType = AnyLabel;
            if (wasAnyCar) SelectedFilterCar = AnyLabel;
            if (wasAnyTrack) SelectedFilterTrack = AnyLabel;

            // Example: if duration was at index 2 and the rebuilt list still has at least three
            // entries, its new index-2 label is selected; otherwise the filter falls back to
            // AnyLabel.
            SelectedFilterDuration = durIndex >= 0 && durIndex < FilterDurations.Count
                ? FilterDurations[durIndex]
                : AnyLabel;
            SelectedFilterDate = dateIndex >= 0 && dateIndex < FilterDates.Count
                ? FilterDates[dateIndex]
                : AnyLabel;
            // The custom date input is shown only when the restored date index is the last entry
            // of the rebuilt date list.
            IsCustomDateVisible = dateIndex == FilterDates.Count - 1;
        }
        finally
        {
            _isUpdatingFilters = false;
        }
    }

    /// <summary>Rebuilds unit-dependent projections after the display unit changes (live, no restart).</summary>
    private void OnDisplayUnitsChanged(object? sender, EventArgs e)
    {
        // Text work runs only when the event comes from Loc.Instance; the unit refresh below runs
        // for every sender.
        if (sender == Loc.Instance)
        {
            RelocalizeFilters();
            RebuildFieldTiming();
            RebuildSetupCandidates();
            OnPropertyChanged(nameof(QuickSetupHint));
            OnPropertyChanged(nameof(LoadSetupCandidateLabel));
            OnPropertyChanged(nameof(ToggleSetupMatchPickerLabel));
            OnPropertyChanged(nameof(SetupCandidateSummary));
            OnPropertyChanged(nameof(SetupCandidateEmptyHint));
            RebuildPistaPhaseOptionsKeepingDraft();
            OnPropertyChanged(nameof(SelectedSessionTypeLabel));
            foreach (var s in Sessions) s.RefreshLanguage();
            OnPropertyChanged(nameof(TheoreticalBestDisplay));
            OnPropertyChanged(nameof(PotentialGainDisplay));
            UpdateRivalCompareHint();
            // Setup rows are rebuilt only when a session setup and a selected session both exist,
            // keyed by the catalog id of the session's simulator.
            if (_sessionSetup != null && SelectedSession != null)
                FillSetupRows(_sessionSetup,
                    SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId), SelectedSession.CarModel);
        }
        // Each of the three lap collections is refreshed on its own before the fuel, temperature
        // and wind labels are re-raised.
        foreach (var lap in _allLaps) lap.RefreshUnits();
        foreach (var lap in Laps) lap.RefreshUnits();
        foreach (var lap in CompleteLaps) lap.RefreshUnits();
        OnPropertyChanged(nameof(Ams2AirTempLabel));
        OnPropertyChanged(nameof(Ams2TrackTempLabel));
        OnPropertyChanged(nameof(Ams2WindLabel));
        OnPropertyChanged(nameof(SessionAvgFuelPerLapShown));
        OnPropertyChanged(nameof(SessionEstTankCapacityShown));
        OnPropertyChanged(nameof(FuelPerLapUnitLabel));
        OnPropertyChanged(nameof(FuelTankUnitLabel));
    }

    /// <summary>
    /// Connects setup library (for AMS2 upload path) and navigation to its advanced editor.
    /// </summary>
    public void AttachSetupLibrary(SetupLibraryViewModel library, Action<Guid> openInLibrary)
    {
        _setupLibrary = library;
        _openSetupInLibrary = openInLibrary;
        // Candidates are rebuilt at once when a session is already selected, so the list takes the
        // newly attached library into account.
        if (SelectedSession != null)
            RebuildSetupCandidates();
    }

    /// <summary>Explicitly identifies any supported simulator file without changing the session simulator.</summary>
    [RelayCommand]
    private void BrowseQuickSetup()
    {
        if (_setupLibrary == null)
        {
            ConfirmDialog.Error(Loc.T("diary.libNotReady"));
            return;
        }
        // The simulator comes from the selected session, and the connector for it must report
        // Available before a file can be picked.
        string simId = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
        var connector = _setupLibrary.Library.Registry.Get(simId);
        if (connector.Status != SetupConnectorStatus.Available)
        {
            ConfirmDialog.Error(SetupSupportMessage.Unsupported(connector));
            return;
        }
        var catalog = SimulatorCatalog.Get(SimulatorIdMap.ToCatalogId(simId));
        // Each native extension gets a "*" prefix and they are joined with ";", so extensions ".x"
        // and ".y" give "*.x;*.y". The ini filter is used when the catalog is missing or lists no
        // extensions.
        string filter = catalog is { NativeExtensions.Length: > 0 }
            ? Loc.T("diary.setupFilter", connector.DisplayName, string.Join(";", catalog.NativeExtensions.Select(e => "*" + e)))
            : Loc.T("diary.setupFilterIni");
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("diary.chooseSetupTitle", connector.DisplayName),
            Filter = filter,
            CheckFileExists = true
        };
        string root = _setupLibrary.Library.Paths.GetRoot(simId);
        // The dialog starts in the library root only when that path is set and exists on disk.
        if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root)) dlg.InitialDirectory = root;
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

        var identified = _setupLibrary.Library.IdentifyNativeFile(simId, dlg.FileName);
        // A failed identification clears any earlier pick, so a stale file is not kept after the
        // error.
        if (!identified.Ok || identified.Value == null)
        {
            _quickPicked = null;
            HasPickedQuickSetup = false;
            QuickSetupStatus = string.Empty;
            ConfirmDialog.Error(identified.Message);
            return;
        }

        _quickPicked = identified.Value;
        // Session values take precedence; the file's car and track are used only when no session
        // is selected, because ?? replaces null and not empty text.
        string car = SelectedSession?.CarModel ?? identified.Value.CarDisplayName;
        string track = SelectedSession?.TrackName ?? identified.Value.TrackDisplayName;
        QuickDetectedCar = car;
        QuickDetectedTrack = track;
        // The setup name is the native name without its extension, or a localized fallback when
        // the file gives none.
        QuickSetupName = string.IsNullOrWhiteSpace(identified.Value.NativeName)
            ? Loc.T("diary.ams2SetupFallback")
            : Path.GetFileNameWithoutExtension(identified.Value.NativeName);
        HasPickedQuickSetup = true;
        // The pick is kept even when both car and track are blank; the user only gets an error and
        // an empty status. Otherwise the status reads "car · track".
        if (string.IsNullOrWhiteSpace(car) && string.IsNullOrWhiteSpace(track))
        {
            QuickSetupStatus = string.Empty;
            ConfirmDialog.Error(Loc.T("diary.needCarTrack"));
        }
        else
            QuickSetupStatus = car + " · " + track;
    }

    /// <summary>
    /// Routes by catalog id: "lmu" goes to the garage path, other simulators apart from "ams2" are
    /// refused, and AMS2 needs a live frame whose simulator is AMS2.
    /// </summary>
    [RelayCommand]
    private async Task CaptureLiveSetup()
    {
        if (_setupLibrary == null || SelectedSession == null)
        {
            ConfirmDialog.Error(Loc.T("diary.openAms2First"));
            return;
        }

        string simId = SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId);
        if (simId == "lmu")
        {
            await CaptureLmuGarageAsync(simId);
            return;
        }
        if (simId != "ams2")
        {
            ConfirmDialog.Error(Loc.T("diary.liveAms2Only"));
            return;
        }

        var frame = TryGetLiveFrame?.Invoke();
        if (frame == null || frame.SimulatorId != Shared.Simulators.SimulatorId.AMS2)
        {
            ConfirmDialog.Error(Loc.T("diary.noLiveAms2"));
            return;
        }

        // Car and track come from the session and fall back to the live frame only when the
        // session value is blank.
        string car = string.IsNullOrWhiteSpace(SelectedSession.CarModel) ? frame.CarModel : SelectedSession.CarModel;
        string track = string.IsNullOrWhiteSpace(SelectedSession.TrackName) ? frame.TrackName : SelectedSession.TrackName;
        string name = string.IsNullOrWhiteSpace(QuickSetupName) ? Loc.T("diary.liveCapture") : QuickSetupName.Trim();
        string note = string.IsNullOrWhiteSpace(QuickSetupNote) ? Loc.T("diary.liveCaptureNote") : QuickSetupNote.Trim();
        // The frame is turned into a snapshot, imported into the library, and then the same
        // snapshot is attached to the session with source "Live" under the library's name.
        SetupSnapshot captured = Ams2LiveSetupCapture.FromFrame(frame);
        var result = _setupLibrary.Library.ImportLiveCapture(simId, car, track, name, note, captured, _apiClient);
        if (!result.Ok)
        {
            ConfirmDialog.Error(result.Message);
            return;
        }

        _setupLibrary.RefreshListCommand.Execute(null);
        _setupLibrary.SelectedSetup = _setupLibrary.Setups.FirstOrDefault(s => s.Id == result.Value.Id);

        await AttachSnapshotToSessionAsync(captured, "Live", result.Value.Name);
        RebuildSetupCandidates();
    }

    [RelayCommand]
    private void SaveSessionSetup()
    {
        // A selected attached setup takes precedence over the session's own setup.
        var snapshot = SelectedAttachedSetup?.Snapshot ?? _sessionSetup;
        if (_setupLibrary == null || SelectedSession == null || snapshot == null)
        {
            ConfirmDialog.Error(Loc.T("diary.noCapturedSetup"));
            return;
        }

        string simId = SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId);
        string car = SelectedSession.CarModel;
        string track = SelectedSession.TrackName;
        // Name order: the trimmed quick name, then the attached setup's title, then a localized
        // name built from the local start time. For example, a session started at 14:05 on 3 March
        // gets "03-03 14-05".
        string name = !string.IsNullOrWhiteSpace(QuickSetupName)
            ? QuickSetupName.Trim()
            : FirstNonEmpty(SelectedAttachedSetup?.Title,
                Loc.T("diary.sessionName", SelectedSession.StartedAt.ToLocalTime().ToString("dd-MM HH-mm")));
        // Any name that fails the file-name check, including one the user typed, is replaced by
        // the timestamp name.
        if (!AssettoCorsaSetupIO.IsSafeFileName(name))
            name = Loc.T("diary.sessionName", SelectedSession.StartedAt.ToLocalTime().ToString("dd-MM HH-mm"));
        string note = string.IsNullOrWhiteSpace(QuickSetupNote) ? Loc.T("diary.stintCapture") : QuickSetupNote.Trim();
        // Pista sessions are imported from the snapshot alone; other sessions pass simulator, car
        // and track as well.
        var result = IsPistaSession
            ? _setupLibrary.Library.ImportPistaSnapshot(snapshot, name, note, _apiClient)
            : _setupLibrary.Library.ImportLiveCapture(simId, car, track, name, note, snapshot, _apiClient);
        if (!result.Ok)
        {
            ConfirmDialog.Error(result.Message);
            return;
        }

        _setupLibrary.RefreshListCommand.Execute(null);
        _setupLibrary.SelectedSetup = _setupLibrary.Setups.FirstOrDefault(s => s.Id == result.Value.Id);
        ConfirmDialog.Success(Loc.T("diary.setupInLibrary", result.Value.Name));
        RebuildSetupCandidates();
    }

    [RelayCommand]
    private void SelectSetupCandidate(SessionSetupCandidate? candidate) => SelectedSetupCandidate = candidate;

    [RelayCommand]
    private void SelectAttachedSetup(SessionAttachedSetup? item) => SelectedAttachedSetup = item;

    [RelayCommand]
    private void ToggleSetupMatchPicker()
    {
        // Candidates are rebuilt only when the picker is opening, not when it closes.
        ShowSetupMatchPicker = !ShowSetupMatchPicker;
        if (ShowSetupMatchPicker)
            RebuildSetupCandidates();
    }

    [RelayCommand]
    private void RefreshSetupCandidates() => RebuildSetupCandidates();

    [RelayCommand]
    private async Task ApplySetupCandidate(SessionSetupCandidate? candidate)
    {
        // With a null argument the current selection is loaded unchanged; ConfigureAwait(true)
        // resumes on the captured context after the load.
        if (candidate != null)
            SelectedSetupCandidate = candidate;
        await LoadSelectedSetupCandidate().ConfigureAwait(true);
    }

    private async Task CaptureLmuGarageAsync(string simId)
    {
        var snapshot = SelectedAttachedSetup?.Snapshot ?? _sessionSetup;
        // No live data is read here: the snapshot already attached to the session is imported, and
        // it must pass LmuGarageAdapter.IsCapture. Unlike the AMS2 path, nothing is attached to
        // the session again.
        if (_setupLibrary == null || SelectedSession == null || snapshot == null || !LmuGarageAdapter.IsCapture(snapshot))
        {
            ConfirmDialog.Error(Loc.T("diary.noCapturedSetup"));
            return;
        }

        string car = SelectedSession.CarModel;
        string track = SelectedSession.TrackName;
        string name = string.IsNullOrWhiteSpace(QuickSetupName) ? Loc.T("diary.liveCapture") : QuickSetupName.Trim();
        string note = string.IsNullOrWhiteSpace(QuickSetupNote) ? Loc.T("diary.liveCaptureNote") : QuickSetupNote.Trim();
        var result = _setupLibrary.Library.ImportLiveCapture(simId, car, track, name, note, snapshot, _apiClient);
        if (!result.Ok)
        {
            ConfirmDialog.Error(result.Message);
            return;
        }

        _setupLibrary.RefreshListCommand.Execute(null);
        _setupLibrary.SelectedSetup = _setupLibrary.Setups.FirstOrDefault(s => s.Id == result.Value.Id);

        ConfirmDialog.Success(Loc.T("diary.setupInLibrary", result.Value.Name));
        RebuildSetupCandidates();
        await Task.CompletedTask;
    }

    private static SetupSnapshot? ReadLmuFile(string path)
    {
        // The raw file text is read with the snapshot so it can be stored on it.
        var result = LmuSetupIO.ReadSetupFile(path, out string? rawText);
        StampSetupText(result, rawText);
        return result;
    }

    private static void StampSetupText(SetupSnapshot? snapshot, string? rawText)
    {
        // Raw text is filled in only when the snapshot has none and the file text is not empty, so
        // existing text is never overwritten.
        if (snapshot != null && string.IsNullOrEmpty(snapshot.RawText) && !string.IsNullOrEmpty(rawText))
            snapshot.RawText = rawText;
    }

    private async Task AttachSnapshotToSessionAsync(SetupSnapshot snapshot, string source, string label)
    {
        if (SelectedSession == null)
            return;

        // Attaching is refused once the session holds PageSize setups; for example, with PageSize
        // 10 an eleventh attach shows the "stint full" error.
        if (AttachedSetups.Count >= PageSize)
        {
            ConfirmDialog.Error(Loc.T("diary.stintFull", PageSize));
            return;
        }
        // Pista sessions use their own attach path and skip the server call below.
        if (IsPistaSession)
        {
            await AttachPistaSnapshotAsync(snapshot, source, label);
            return;
        }

        var entry = SessionSetupJson.Create(snapshot, source, label);
        // A non-null reply carries the server's full setup list, which replaces the local one and
        // selects the new entry by its id.
        var detail = await _apiClient.AddSessionSetupAsync(SelectedSession.Id, entry);
        if (detail != null)
        {
            ApplySetupsFromDetail(detail, entry.Id);
            ConfirmDialog.Success(Loc.T("diary.addedToStint", entry.Label));
            return;
        }

        // If the server gives no detail, the entry is kept only in memory: it is added, selected,
        // made the session setup and shown, and the user is told it is local only.
        AttachedSetups.Add(new SessionAttachedSetup(entry, true, false));
        SelectedAttachedSetup = AttachedSetups.LastOrDefault();
        _sessionSetup = snapshot;
        FillSetupRows(snapshot, SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId), SelectedSession.CarModel);
        ConfirmDialog.Info(Loc.T("diary.addedLocalOnly", entry.Label));
    }

    private void ApplySetupsFromDetail(SessionDetailDto detail, Guid? selectId)
    {
        if (SelectedSession == null)
            return;

        // A missing setup list from the server becomes an empty list before the session setup is
        // rebuilt.
        SelectedSession.Setups = detail.Setups ?? new List<SessionSetupEntry>();
        SelectedSession.Setup = detail.Setup;
        RebuildSessionSetup(selectId);
    }

    private static string FirstNonEmpty(string? preferred, string? fallback)
    {
        // For example, ("  ", " A ") gives "A", and a blank preferred value with a null fallback
        // gives an empty string.
        if (!string.IsNullOrWhiteSpace(preferred))
            return preferred.Trim();
        return fallback?.Trim() ?? string.Empty;
    }

    [RelayCommand]
    private void OpenAdvancedSetup()
    {
        // Requires a setup selected in the library; if no navigation callback was attached,
        // nothing happens.
        if (_setupLibrary?.SelectedSetup == null)
        {
            ConfirmDialog.Error(Loc.T("diary.uploadOrOpenLib"));
            return;
        }

        _openSetupInLibrary?.Invoke(_setupLibrary.SelectedSetup.Id);
    }

    /// <summary>Al abrir desde la línea de tiempo, garantiza la sesión en la lista.</summary>
    public async Task OpenSessionAsync(Guid sessionId)
    {
        // The list is reloaded first. A session that is not in the loaded list is fetched by id
        // and opened from its detail.
        await LoadSessionsAsync();
         var match = Sessions.FirstOrDefault(s => s.Id == sessionId);
        if (match != null)
        {
            await SelectSessionAsync(match);
            return;
        }

        var detail = await _apiClient.GetSessionDetailAsync(sessionId);
        if (detail != null)
            await SelectSessionAsync(NewSessionModel(detail));
    }

    /// <summary>Called when a telemetry session is saved; avoids reloading lists while the detail view is open.</summary>
    public async Task OnSessionAvailableAsync(Guid sessionId)
    {
        // An empty id is ignored.
        if (sessionId == Guid.Empty)
            return;

        // While the detail view is open, the reload is only marked as pending.
        if (IsDetailVisible)
        {
            _sessionsChangedWhileDetailOpen = true;
            return;
        }

        await LoadSessionsAsync(true);
    }

    /// <summary>After core rediscovery; reloads the session list only when no detail view is open.</summary>
    public async Task RefreshAfterReconnectAsync()
    {
        if (IsDetailVisible)
        {
            _sessionsChangedWhileDetailOpen = true;
            return;
        }

        await LoadSessionsAsync(true);
    }

    /// <summary>Filters the session list to the given game's sessions.</summary>
    public async Task FilterToCatalogAsync(string catalogId)
    {
        GameContextCatalogId = catalogId;
        string sessionLabel = SimulatorIdMap.ToFilterLabel(catalogId);
        await LoadFilterOptionsAsync();
        _isUpdatingFilters = true;
        try
        {
            // The label is matched case-insensitively and added if absent, so the First call below
            // always finds a match.
            if (!FilterSimulators.Any(s => string.Equals(s, sessionLabel, StringComparison.OrdinalIgnoreCase)))
                FilterSimulators.Add(sessionLabel);
            SelectedFilterSimulator = FilterSimulators.First(s => string.Equals(s, sessionLabel, StringComparison.OrdinalIgnoreCase));
            // Date and session type filters are left as they are.
            CurrentPage = 1;
        }
        finally
        {
            _isUpdatingFilters = false;
        }

        await LoadSessionsAsync(false);
    }

    /// <summary>True if the server has any session for that simulator family (lightweight check).</summary>
    public async Task<bool?> HasSessionsForCatalogAsync(string catalogId)
    {
        string sessionSim = SimulatorIdMap.ToSessionSimulatorId(catalogId);
        // Returns false when the catalog id has no session simulator id, null when the request
        // returns no list, and otherwise whether the returned list is non-empty.
        if (string.IsNullOrWhiteSpace(sessionSim))
            return false;

        var list = await _apiClient.GetSessionsAsync(1, 1, sessionSim);
        if (list == null)
            return null;

        return list.Count > 0;
    }

    private async Task HydrateLmuRivalsAsync(SessionDetailDto session)
    {
        // Nothing is loaded when the session has no participants.
        if (session.Participants == null || session.Participants.Count == 0)
            return;
        await LmuLapStore.HydrateParticipantsAsync(session.Id, session.Participants);
        // The check compares by reference, so if another session was selected during the await,
        // the timing is not rebuilt for the stale one.
        if (!ReferenceEquals(SelectedSession, session))
            return;
        RebuildFieldTiming();
    }


    public string BestLapTimeString
    {
        get
        {
            // A missing session or a best time of zero or less shows the placeholder.
            if (SelectedSession == null || SelectedSession.BestLapTimeMs <= 0)
                return "--:--.---";
            var ts = TimeSpan.FromMilliseconds(SelectedSession.BestLapTimeMs);
            // Example: 83456 ms gives "01:23.456".
            return $"{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
        }
    }

    
    /// <summary>
    /// Shown in local time as day/month/year hours:minutes.
    /// </summary>
    public string SelectedSessionDateString => SelectedSession != null 
        ? SelectedSession.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm") 
        : string.Empty;

    public string SelectedSessionSimulatorName => SelectedSession != null 
        ? SimulatorIdMap.ToDisplayName(SelectedSession.SimulatorId) 
        : string.Empty;

    public string SelectedSessionImagePath
    {
        get
        {
            if (SelectedSession == null) return string.Empty;
            // The track image is used when one resolves; otherwise the simulator's default image
            // is shown.
            string? trackPath = SeldeVel.Client.Services.TrackImageService.ResolveTrackImagePath(SelectedSession.SimulatorId, SelectedSession.TrackName);
            return trackPath ?? SeldeVel.Client.Services.TrackImageService.GetDefaultSimulatorImagePath(SelectedSession.SimulatorId);
        }
    }
    public bool ShowAcSessionAids =>
        SelectedSession != null
        && SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId) == "assetto_corsa";

    public bool ShowAms2SessionAids =>
        SelectedSession != null
        && SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId) == "ams2";

    /// <summary>
    /// Show the Energy tab whenever this session has any virtual-energy data:
    /// either the sampled series is there (header flags / energy per lap) or its computed summary survived.
    /// </summary>
    public bool ShowEnergyTab
    {
        get
        {
            if (SelectedSession == null)
                return false;
            var env = SelectedSession.Environment;
            // Any of the three environment flags is enough to show the tab. Without them, a lap
            // must have an energy value above 0.01, and values at or below that count as absent.
            if (env?.HasElectricEnergy == true || env?.HasErs == true || env?.HasBoost == true)
                return true;
            var laps = SelectedSession.Laps;
            return laps != null && laps.Any(l =>
                l.EnergyAtStart > 0.01f || l.EnergyRemaining > 0.01f || l.AvgEnergyDeploy > 0.01f);
        }
    }

    /// <summary>Session belongs to LMU regardless of whether a garage snapshot was captured.</summary>
    public bool IsLmuSession =>
        SelectedSession != null
        && SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId) == "lmu";

}
