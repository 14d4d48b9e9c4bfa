/*
 * Keeps the diary view model's dependent state in step with its observable properties. Each
 * partial method is a CommunityToolkit generated hook that runs after its property's new value is
 * stored. Most hooks re-raise PropertyChanged for computed properties that read the changed value.
 * Selecting a session also resets LMU rival state, rebuilds the setup and field-timing lists and
 * may start a rival load. Filter changes re-run RefreshFilteredSessions, and several loads are
 * started without being awaited, so a handler can return before its data arrives.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using ScottPlot.Plottables;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    /// <summary>
    /// Both loading flags feed the same detail chrome refresh, so a change to either one updates
    /// it.
    /// </summary>
    partial void OnIsDetailLoadingChanged(bool value) => NotifyDetailChrome();

    partial void OnIsDetailTabLoadingChanged(bool value) => NotifyDetailChrome();

    partial void OnSelectedSessionChanged(SessionDetailDto? value)
    {
        // Only a non-null session opens the detail panel; clearing the selection leaves
        // IsDetailVisible as it was.
        if (value is not null) IsDetailVisible = true;
        RefreshSocialShareAvailabilityAsync();
        OnPropertyChanged(nameof(BestLapTimeString));
        OnPropertyChanged(nameof(SelectedSessionDateString));
        OnPropertyChanged(nameof(SelectedSessionSimulatorName));
        OnPropertyChanged(nameof(SelectedSessionImagePath));
        OnPropertyChanged(nameof(ShowAcSessionAids));
        OnPropertyChanged(nameof(ShowAms2SessionAids));
        OnPropertyChanged(nameof(ShowAms2Snow));
        OnPropertyChanged(nameof(ShowAms2Wind));
        OnPropertyChanged(nameof(ShowAms2Cloud));
        OnPropertyChanged(nameof(ShowAms2Program));
        OnPropertyChanged(nameof(ShowTurboColumn));
        OnPropertyChanged(nameof(ShowEnergyTab));
        OnPropertyChanged(nameof(IsLmuSession));
        OnPropertyChanged(nameof(IsPistaSession));
        OnPropertyChanged(nameof(ShowDetailSessionType));
        LoadSelectedPistaPhase();
        OnPropertyChanged(nameof(CanSuggestSessionSetups));
        OnPropertyChanged(nameof(ShowLmuVirtualEnergyColumns));
        OnPropertyChanged(nameof(ShowLmuStateOfChargeColumns));
        OnPropertyChanged(nameof(ShowLmuBatteryColumns));
        OnPropertyChanged(nameof(LmuEnergyCapLabel));
        OnPropertyChanged(nameof(LmuPitLabel));
        OnPropertyChanged(nameof(LmuDamageLabel));
        OnPropertyChanged(nameof(LmuForecastLabel));
        OnPropertyChanged(nameof(ShowLmuClose));
        // Rival state is reset on every session change, so laps and the open rival screen from the
        // previous session do not carry over; clearing the flag also fires
        // OnLmuRivalScreenOpenChanged.
        LmuRivalScreenOpen = false;
        ShowLmuRivalVirtualEnergy = false;
        LmuRivalLaps.Clear();
        OnPropertyChanged(nameof(EnergyKindLabel));
        OnPropertyChanged(nameof(EnergyModeLabel));
        OnPropertyChanged(nameof(Ams2AirTempLabel));
        OnPropertyChanged(nameof(Ams2TrackTempLabel));
        OnPropertyChanged(nameof(Ams2IsWet));
        OnPropertyChanged(nameof(Ams2CompoundLabel));
        OnPropertyChanged(nameof(SessionTyreCompoundLabel));
        OnPropertyChanged(nameof(ShowSessionCompound));
        OnPropertyChanged(nameof(Ams2DurationLabel));
        OnPropertyChanged(nameof(Ams2WindLabel));
        OnPropertyChanged(nameof(Ams2CloudLabel));
        OnPropertyChanged(nameof(Ams2ProgramLabel));
        OnPropertyChanged(nameof(Ams2ErsLabel));
        OnPropertyChanged(nameof(Ams2P2pLabel));
        OnPropertyChanged(nameof(SelectedSessionTypeKey));
        OnPropertyChanged(nameof(SelectedSessionTypeLabel));
        OnPropertyChanged(nameof(SelectedSessionIsSeasonPack2026));
        OnPropertyChanged(nameof(QuickSetupHint));
        OnPropertyChanged(nameof(CanCaptureLiveSetup));
        OnPropertyChanged(nameof(HasSessionSetup));
        OnPropertyChanged(nameof(ShowFieldTab));
        // The picker is hidden only for an Assetto Corsa session that already has a setup. For
        // example, catalog "assetto_corsa" with one entry in Setups gives manySetups true, so the
        // picker is hidden; the same session with no Setups and a null Setup shows it; any other
        // catalog id shows it whatever its setups.
        var catalogId = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
        var manySetups = SelectedSession?.Setups is { Count: > 0 } || SelectedSession?.Setup is not null;
        ShowSetupMatchPicker = catalogId != "assetto_corsa" || !manySetups;
        // These rebuilds run after ShowSetupMatchPicker has been assigned for the new session.
        RebuildSessionSetup();
        RebuildSetupCandidates();
        RebuildFieldTiming();
        // Rivals are fetched only for an LMU session with a non-null value; the task is discarded,
        // so the handler returns before they are loaded.
        if (IsLmuSession && value is not null)
            _ = HydrateLmuRivalsAsync(value);
    }

    partial void OnSelectedLapChanged(LapDisplayModel? value)
    {
        OnPropertyChanged(nameof(CanShareSelectedLap));
    }

    partial void OnPrimaryChartLapChanged(LapDisplayModel? value)
    {
        // A lap that becomes the primary chart lap is taken out of the comparison entries, matched
        // by SequenceIndex against SequenceNumber. When value is null, the lifted comparison is
        // false for any entry with a non-null index. The list of laps that can be added is rebuilt
        // afterwards.
        var existing = ComparisonEntries.FirstOrDefault(c =>
            c.SequenceIndex == value?.SequenceNumber);
        if (existing is not null)
            ComparisonEntries.Remove(existing);
        RebuildAvailableLapsToAdd();
        // Telemetry for the new primary lap loads without being awaited.
        _ = RefreshSessionTelemetryAsync();
    }

    /// <summary>
    /// The sector column flags depend on the sector count, so each one is re-evaluated when the
    /// count changes.
    /// </summary>
    partial void OnSessionSectorCountChanged(int value)
    {
        OnPropertyChanged(nameof(ShowSector1));
        OnPropertyChanged(nameof(ShowSector2));
        OnPropertyChanged(nameof(ShowSector3));
        OnPropertyChanged(nameof(ShowVueltasSector1));
        OnPropertyChanged(nameof(ShowVueltasSector2));
        OnPropertyChanged(nameof(ShowVueltasSector3));
    }

    /// <summary>
    /// Each tab's visibility flags are computed from the selected index, so every one of them is
    /// re-raised on any tab change.
    /// </summary>
    partial void OnSelectedDetailTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ShowLapTable));
        OnPropertyChanged(nameof(ShowVueltasColumns));
        OnPropertyChanged(nameof(ShowFieldPanel));
        OnPropertyChanged(nameof(ShowFuelColumns));
        OnPropertyChanged(nameof(ShowEnergyColumns));
        OnPropertyChanged(nameof(ShowLmuVirtualEnergyColumns));
        OnPropertyChanged(nameof(ShowLmuStateOfChargeColumns));
        OnPropertyChanged(nameof(ShowLmuBatteryColumns));
        OnPropertyChanged(nameof(ShowTyreColumns));
        OnPropertyChanged(nameof(ShowBrakesColumns));
        OnPropertyChanged(nameof(ShowFuelBanner));
        OnPropertyChanged(nameof(ShowEnergyBanner));
        OnPropertyChanged(nameof(ShowTyrePanel));
        OnPropertyChanged(nameof(ShowTelemetry));
        OnPropertyChanged(nameof(ShowSetup));
        OnPropertyChanged(nameof(ShowVueltasSector1));
        OnPropertyChanged(nameof(ShowVueltasSector2));
        OnPropertyChanged(nameof(ShowVueltasSector3));
        OnPropertyChanged(nameof(ShowTurboColumn));
        OnPropertyChanged(nameof(IsVueltasTab));
        OnPropertyChanged(nameof(IsFieldTab));
        OnPropertyChanged(nameof(IsFuelTab));
        OnPropertyChanged(nameof(IsEnergyTab));
        OnPropertyChanged(nameof(IsTyreTab));
        OnPropertyChanged(nameof(IsBrakesTab));
        OnPropertyChanged(nameof(IsTelemetryTab));
        OnPropertyChanged(nameof(IsSetupTab));
        // While the whole detail is still loading, switching tabs only updates the flags and does
        // not call RevealDetailTabAsync here.
        if (!IsDetailLoading)
            _ = RevealDetailTabAsync(value);
    }

    partial void OnGameContextCatalogIdChanged(string? value)
    {
        OnPropertyChanged(nameof(HasGameContext));
    }

    /// <summary>
    /// Toggling favorites-only discards the current page. The three favorites flags are cleared,
    /// the list is emptied and paging is disabled before refiltering, so rows from one mode never
    /// mix with the other.
    /// </summary>
    partial void OnShowFavoritesOnlyChanged(bool value)
    {
        _favoritesPageLoaded = false;
        _favoritesPageFailed = false;
        _favoritesRefreshRequested = false;
        Sessions.Clear();
        CanGoNext = CanGoBack = false;
        NotifyBulkSelectionChanged();
        OnPropertyChanged(nameof(ShowFavoritesEmpty));
        OnPropertyChanged(nameof(ShowFavoritesLoadError));
        RefreshFilteredSessions();
    }

    partial void OnSelectedFilterSimulatorChanged(string? value)
    {
        // While _isUpdatingFilters is set, a simulator change made by code neither resets the
        // dependent choices nor refilters.
        if (_isUpdatingFilters) return;
        ResetDependentFilterChoices();
        RefreshFilteredSessions();
    }

    partial void OnSelectedFilterSessionTypeChanged(string? value) => RefreshFilteredSessions();

    partial void OnSelectedFilterCarChanged(string? value) => RefreshFilteredSessions();
    partial void OnSelectedFilterTrackChanged(string? value) => RefreshFilteredSessions();
    partial void OnSelectedFilterDurationChanged(string? value) => RefreshFilteredSessions();

    partial void OnSelectedFilterDateChanged(string? value)
    {
        // The custom date box appears only when the selected text equals the localized "specific
        // date" option. Picking that option does not refilter until a date is set. Picking any
        // other option clears the custom date first. If the date was non-null, clearing it fires
        // OnSelectedFilterCustomDateChanged, so RefreshFilteredSessions runs twice in that case.
        IsCustomDateVisible = value == Loc.T("diary.filterSpecificDate");
        if (!IsCustomDateVisible)
        {
            SelectedFilterCustomDate = null;
            RefreshFilteredSessions();
        }
    }

    partial void OnSelectedFilterCustomDateChanged(DateTime? value) => RefreshFilteredSessions();

    partial void OnSetupCandidateQueryChanged(string value) => ApplySetupCandidateFilter();

    partial void OnShowSuggestedSetupCandidatesOnlyChanged(bool value) => ApplySetupCandidateFilter();

    partial void OnShowSetupMatchPickerChanged(bool value)
    {
        OnPropertyChanged(nameof(ToggleSetupMatchPickerLabel));
    }

    partial void OnSelectedSetupCandidateChanged(SessionSetupCandidate? value)
    {
        // Single selection is kept by reference across the whole pool, not only the filtered view;
        // a null value clears every IsSelected flag.
        foreach (var candidate in _setupCandidatePool)
            candidate.IsSelected = ReferenceEquals(candidate, value);

        OnPropertyChanged(nameof(CanLoadSetupCandidate));
        OnPropertyChanged(nameof(LoadSetupCandidateLabel));
    }

    partial void OnSelectedAttachedSetupChanged(SessionAttachedSetup? value)
    {
        // Exactly the attached setup that is reference-equal to value is marked selected; null
        // clears them all.
        foreach (var attached in AttachedSetups)
            attached.IsSelected = ReferenceEquals(attached, value);

        // The chosen snapshot becomes the session setup. A null selection leaves no setup, and the
        // rows are refilled from that null snapshot whenever a session is selected.
        _sessionSetup = value?.Snapshot;
        if (SelectedSession is not null)
        {
            FillSetupRows(
                _sessionSetup,
                SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId),
                SelectedSession.CarModel);
        }
    }

    partial void OnLmuRivalScreenOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLmuTimingGrid));
        OnPropertyChanged(nameof(ShowLmuRivalPanel));
        OnPropertyChanged(nameof(LmuRivalEmpty));
    }

    /// <summary>
    /// The section flags are all derived from DiarySection; afterwards the favorites page may
    /// reload, depending on RefreshFavoritePageIfReady.
    /// </summary>
    partial void OnDiarySectionChanged(string value)
    {
        OnPropertyChanged(nameof(IsSocialLapSection));
        OnPropertyChanged(nameof(IsSessionsSection));
        OnPropertyChanged(nameof(IsReceivedSection));
        OnPropertyChanged(nameof(IsSentSection));
        OnPropertyChanged(nameof(IsSavedSection));
        RefreshFavoritePageIfReady();
    }
}
