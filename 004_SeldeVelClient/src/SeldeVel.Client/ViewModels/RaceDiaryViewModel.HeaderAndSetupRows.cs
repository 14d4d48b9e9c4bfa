/*
 * Builds the header chips, column-visibility flags and setup panels that the race diary shows for
 * the selected session. The chips cover LMU energy, AMS2 environment, fuel, tyre compound,
 * duration and session type. RebuildSessionSetup gathers the session's attached setups from the
 * session, Pista local attachments or an AMS2 estimate, and fills AttachedSetups. It selects one,
 * renders it through FillSetupRows, then calls MarkAlreadyOnStint to flag matching entries in
 * _setupCandidatePool. RebuildSetupCandidates refills that pool from the setup library and the
 * simulator's setup folder, then scores, labels and ranks each candidate before
 * ApplySetupCandidateFilter runs. The stint flags reflect whatever the pool holds when
 * MarkAlreadyOnStint runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Helpers;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, Components.ILapCursorHost
{
    /// <summary>
    /// Needs three things at once: an LMU session, LMU data that recorded virtual energy, and the
    /// first detail tab selected. The two properties below follow the same pattern for state of
    /// charge and battery.
    /// </summary>
    public bool ShowLmuVirtualEnergyColumns
        => IsLmuSession && (SelectedSession?.Lmu?.VirtualEnergySeen == true) && SelectedDetailTabIndex == 0;

    public bool ShowLmuStateOfChargeColumns
        => IsLmuSession && (SelectedSession?.Lmu?.StateOfChargeSeen == true) && SelectedDetailTabIndex == 0;

    public bool ShowLmuBatteryColumns
        => IsLmuSession && (SelectedSession?.Lmu?.BatteryFractionSeen == true) && SelectedDetailTabIndex == 0;

    public bool ShowLmuRivalVirtualEnergy
    {
        get => _showLmuRivalVirtualEnergy;
        // Only this class can set the value, and it raises a change notification only when the
        // value actually changes.
        private set
        {
            if (_showLmuRivalVirtualEnergy == value) return;
            _showLmuRivalVirtualEnergy = value;
            OnPropertyChanged(nameof(ShowLmuRivalVirtualEnergy));
        }
    }

    /// <summary>
    /// A rival lap counts as having virtual energy when any of the three values is more than 0.0001
    /// away from zero, so float noise near zero reads as none. For example, start 0.00005 with
    /// consumed and remaining 0 gives false.
    /// </summary>
    private static bool LmuRivalHasVirtualEnergy(LmuRivalLap lap)
        => Math.Abs(lap.VirtualEnergyAtStart) > 0.0001f
           || Math.Abs(lap.VirtualEnergyConsumed) > 0.0001f
           || Math.Abs(lap.VirtualEnergyRemaining) > 0.0001f;

    // LMU header chips
    public string LmuEnergyCapLabel => LmuOptionalNumber(SelectedSession?.Lmu?.Garage?.MaxVirtualEnergy, true);
    public string LmuPitLabel => LmuPitText();
    public string LmuDamageLabel => LmuDamageText();

    public string LmuForecastLabel => LmuForecastText();

    /// <summary>Race timing grid when rival comparison closed.</summary>
    public bool ShowLmuTimingGrid => !LmuRivalScreenOpen;

    /// <summary>Rival comparison sidebar replaces timing grid.</summary>
    public bool ShowLmuRivalPanel => LmuRivalScreenOpen;

    /// <summary>
    /// Is true only while the rival screen is open and has no laps, so a closed screen never shows
    /// the empty state.
    /// </summary>
    public bool LmuRivalEmpty => LmuRivalScreenOpen && LmuRivalLaps.Count == 0;

    // —— AMS2 telemetry chips ——

    public string EnergyKindLabel => ElectricEnergy.KindLabel(Ams2Env?.HasErs == true, Ams2Env?.HasBoost == true);

    /// <summary>
    /// ERS takes precedence over push-to-pass when both are reported, and neither gives the dash
    /// placeholder.
    /// </summary>
    public string EnergyModeLabel
        => Ams2Env?.HasErs == true ? Ams2ErsLabel
         : Ams2Env?.HasBoost == true ? Ams2P2pLabel
         : "—";

    /// <summary>
    /// Depends on the session's AidAutoBlip flag, and a missing session counts as false.
    /// </summary>
    public bool ShowAms2Snow => ShowAms2SessionAids && ((SelectedSession?.AidAutoBlip) ?? false);
    /// <summary>
    /// The wind and cloud chips appear only for positive values, and a missing environment is
    /// treated as 0.
    /// </summary>
    public bool ShowAms2Wind => ShowAms2SessionAids && ((Ams2Env?.WindSpeed) ?? 0f) > 0f;
    public bool ShowAms2Cloud => ShowAms2SessionAids && ((Ams2Env?.CloudBrightness) ?? 0f) > 0f;

    /// <summary>
    /// Hidden when the program label is the dash placeholder, which Ams2ProgramLabel returns when
    /// there is no environment or the formatted program is empty.
    /// </summary>
    public bool ShowAms2Program => ShowAms2SessionAids && !string.IsNullOrWhiteSpace(Ams2ProgramLabel) && Ams2ProgramLabel != "—";

    public bool ShowTurboColumn
    {
        get
        {
            // Without brake columns or a session, there is no turbo column.
            if (!ShowBrakesColumns || SelectedSession is null) return false;
            // Every simulator other than AMS2 shows the column unconditionally.
            if (SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId) != "ams2") return true;
            if (Ams2Env?.HasTurbo == true) return true;
            // For AMS2, the column appears when the environment reports a turbo or any lap ended
            // with boost above 0.01.
            return SelectedSession.Laps?.Any(l => l.TurboBoostAtEnd > 0.01f) == true;
        }
    }


    // Average fuel per lap and estimated tank capacity, converted from litres
    // to the active fuel unit.
    public double? SessionAvgFuelPerLapShown
        => SessionAvgFuelPerLap is { } v ? Math.Round(UnitDisplay.Instance.FromLiters(v), 2) : null;
    /// <summary>
    /// Tank capacity is rounded to one decimal and fuel per lap to two, and a missing source value
    /// stays null.
    /// </summary>
    public double? SessionEstTankCapacityShown
        => SessionEstTankCapacity is { } v ? Math.Round(UnitDisplay.Instance.FromLiters(v), 1) : null;
    public string FuelPerLapUnitLabel => UnitDisplay.Instance.FuelPerLapUnit;
    public string FuelTankUnitLabel => UnitDisplay.Instance.FuelUnitWord;

    // Captured environment. AidFuelRate/AidTyreRate carry air/track temperature.
    public string Ams2AirTempLabel => FormatAidTemp(SelectedSession?.AidFuelRate);
    public string Ams2TrackTempLabel => FormatAidTemp(SelectedSession?.AidTyreRate);

    /// <summary>
    /// Counts as wet when the tyre-blankets aid flag is set or the header compound looks like a wet
    /// compound, and a null session is never wet.
    /// </summary>
    public bool Ams2IsWet => SelectedSession is { } s && (s.AidTyreBlankets || LooksWetCompound(s.TyreCompound));

    /// <summary>Compound stored on the session header.</summary>
    public string Ams2CompoundLabel => string.IsNullOrWhiteSpace(SelectedSession?.TyreCompound) ? "—" : SelectedSession!.TyreCompound!;

    /// <summary>
    /// Distinct compounds observed across laps; falls back to the header compound.
    /// </summary>
    public string SessionTyreCompoundLabel
    {
        get
        {
            // The chain yields null when there is no session or no laps. Case-insensitive distinct
            // keeps the first spelling seen, so laps of Soft, soft and Wet give "Soft · Wet".
            var compounds = SelectedSession?.Laps?
                .Select(l => l.TyreCompound)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (compounds is { Count: > 0 })
                return string.Join(" · ", compounds);
            return Ams2CompoundLabel;
        }
    }

    /// <summary>
    /// Hidden when the label resolves to the dash placeholder.
    /// </summary>
    public bool ShowSessionCompound
        => !string.IsNullOrWhiteSpace(SessionTyreCompoundLabel) && SessionTyreCompoundLabel != "—";

    public string Ams2DurationLabel
    {
        get
        {
            if (SelectedSession is null) return "—";
            // For example, 1h 5m 30s gives "1h 5m" and 45m 10s gives "45m 10s". Under a minute, or
            // negative when the end precedes the start, falls to seconds clamped at 0.
            var d = SelectedSession.EndedAt - SelectedSession.StartedAt;
            if (d.TotalHours >= 1) return $"{(int)d.TotalHours}h {d.Minutes}m";
            if (d.TotalMinutes >= 1) return $"{d.Minutes}m {d.Seconds}s";
            return $"{Math.Max(0, d.Seconds)}s";
        }
    }

    public string Ams2WindLabel => FormatAidWind(Ams2Env?.WindSpeed);

    public string Ams2CloudLabel
    {
        get
        {
            // Values up to 1.5 are read as a fraction and shown as a percent, so 0.4 gives "40%".
            // Larger values show raw with one decimal, so 3.2 gives "3.2", and zero, negative or
            // missing values give the dash.
            var raw = Ams2Env?.CloudBrightness ?? 0f;
            if (raw <= 0f) return "—";
            return raw <= 1.5f ? $"{raw * 100f:0}%" : $"{raw:0.0}";
        }
    }

    /// <summary>Session program (minutes and/or laps); "—" when unavailable.</summary>
    public string Ams2ProgramLabel
    {
        get
        {
            var e = Ams2Env;
            if (e is null) return "—";
            // An empty or whitespace result from SessionProgram.Format becomes the dash.
            var p = SessionProgram.Format(e.ScheduledMinutes, e.ScheduledLaps, e.AdditionalLaps);
            return string.IsNullOrWhiteSpace(p) ? "—" : p;
        }
    }

    private SessionEnvironmentDto? Ams2Env => SelectedSession?.Environment;

    /// <summary>ERS mode name, followed by AUTO and the boost percent when present.</summary>
    public string Ams2ErsLabel
    {
        get
        {
            var e = Ams2Env;
            if (e is null || !e.HasErs) return "—";
            // Codes 1 to 5 map to names, and any other code shows as its number, so 7 gives "7".
            var modeName = e.ErsMode switch { 1 => "Off", 2 => "Build", 3 => "Balanced", 4 => "Attack", 5 => "Qual", _ => e.ErsMode.ToString() };
            var auto = e.ErsAuto ? " · AUTO" : "";
            // Boost is appended only above 0.01, clamped to 0–1 and shown as a percent. For
            // example, mode 3 with auto on and boost 0.35 gives "Balanced · AUTO · 35%".
            var boost = e.BoostAmount > 0.01f ? $" · {Math.Clamp(e.BoostAmount, 0f, 1f) * 100f:0}%" : "";
            return $"{modeName}{auto}{boost}";
        }
    }

    /// <summary>AMS2 push-to-pass amount as a percent.</summary>
    public string Ams2P2pLabel
    {
        get
        {
            // A missing environment gives "0%", and values are clamped to 0–1, so 1.4 shows
            // "100%".
            var v = Ams2Env?.BoostAmount ?? 0f;
            if (v < 0f) v = 0f;
            if (v > 1f) v = 1f;
            return $"{v * 100f:0}%";
        }
    }

    // —— Session type chip ——

    public string SelectedSessionTypeKey => SelectedSession?.SessionType?.ToLowerInvariant() ?? string.Empty;
    public string SelectedSessionTypeLabel
    {
        get
        {
            // A non-null Pista presentation label wins, otherwise the raw session type is
            // translated.
            var pista = PistaSessionPresentation.DisplayLabel(SelectedSession, _selectedPistaPhase);
            return pista ?? SessionTypeLabels.Translate(SelectedSession?.SessionType);
        }
    }

    /// <summary>AMS2 2026 season-pack session → show the “2026 season pack” chip.</summary>
    public bool SelectedSessionIsSeasonPack2026 => SelectedSession?.Environment?.IsSeasonPack2026 == true;
    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    /// <param name="selectId">Setup id to display after rebuild; null → first attached.</param>
    private void RebuildSessionSetup(Guid? selectId = null)
    {
        // Clears all state first, so an early return leaves an empty panel rather than the
        // previous session's setup.
        SessionSetupFieldGroups.Clear();
        SessionSetupFallbackName = string.Empty;
        AttachedSetups.Clear();
        _sessionSetup = null;

        // Without a session, the notifications below hide the setup panel.
        if (SelectedSession is null)
        {
            SelectedAttachedSetup = null;
            OnPropertyChanged(nameof(HasSessionSetup));
            OnPropertyChanged(nameof(HasSessionSetupFields));
            OnPropertyChanged(nameof(HasSessionSetupFallback));
            OnPropertyChanged(nameof(SessionSetupFallbackName));
            return;
        }

        var simId = SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId);
        // Uses the session's Setups list when it has entries, otherwise the single legacy Setup
        // wrapped as an automatic entry, otherwise nothing.
        var entries = SelectedSession.Setups is { Count: > 0 }
            ? SelectedSession.Setups
            : (SelectedSession.Setup is not null
                ? [SessionSetupJson.WrapAuto(SelectedSession.Setup)]
                : []);
        // Holds ids that came only from the local Pista attachment store, and drives the entry
        // flags below.
        var pistaOwned = new HashSet<Guid>();

        if (IsPistaSession)
        {
            // Copies into a new list so Pista extras are never appended to the session's own setup
            // collection.
            entries = entries.ToList();
            try
            {
                foreach (var extra in PistaAttachments().Read(SelectedSession.Id))
                {
                    // Entries whose id already came from the session are skipped, so they are not
                    // marked as Pista-owned.
                    if (entries.Any(e => e.Id == extra.Id))
                        continue;
                    entries.Add(extra);
                    pistaOwned.Add(extra.Id);
                }
            }
            catch (InvalidDataException)
            {
                ConfirmDialog.Error(Loc.T("diary.pista.attachmentsInvalid"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ConfirmDialog.Error(Loc.T("diary.pista.localReadFailed"), ex);
            }
        }

        // Only an AMS2 session with nothing attached gets an estimate rebuilt from stored header
        // fields, and a null estimate adds nothing.
        if (entries.Count == 0 && simId == "ams2")
        {
            var estimated = Ams2LiveSetupCapture.FromStoredSession(
                SelectedSession.TyreCompound,
                SelectedSession.AidMechanicalDamage,
                SelectedSession.AidStabilityControl,
                SelectedSession.Environment);
            if (estimated is not null)
                entries.Add(new SessionSetupEntry
                {
                    Source = "Estimated",
                    Label = Loc.T("diary.sessionTelemetry"),
                    Snapshot = estimated,
                });
        }

        // The second constructor flag is true for estimated and Pista-owned entries, and the third
        // only for Pista-owned ones.
        foreach (var entry in entries)
            AttachedSetups.Add(new SessionAttachedSetup(entry,
                entry.Source == "Estimated" || pistaOwned.Contains(entry.Id),
                pistaOwned.Contains(entry.Id)));

        // When selectId is given but not found, pick is null and no setup is shown; there is no
        // fallback to the first entry.
        var pick = selectId is { } s
            ? AttachedSetups.FirstOrDefault(a => a.Id == s)
            : AttachedSetups.FirstOrDefault();
        SelectedAttachedSetup = pick;
        _sessionSetup = pick?.Snapshot;
        FillSetupRows(_sessionSetup, simId, SelectedSession.CarModel);
        OnPropertyChanged(nameof(HasSessionSetup));
        // Runs after AttachedSetups is complete, because it compares the candidates against every
        // attached setup.
        MarkAlreadyOnStint();
    }

    private void MarkAlreadyOnStint()
    {
        var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in AttachedSetups)
        {
            // Titles compare case-insensitively, and hashes come from SetupContentHasher over the
            // snapshot and its raw text.
            if (!string.IsNullOrWhiteSpace(a.Title)) titles.Add(a.Title);
            if (a.Snapshot is not null)
                hashes.Add(SetupContentHasher.Compute(a.Snapshot, a.Snapshot.RawText));
        }

        foreach (var c in _setupCandidatePool)
        {
            // A candidate is flagged on a title match, which is skipped for Pista sessions, or on
            // a content-hash match. Empty titles and hashes never match.
            c.AlreadyOnStint = (!IsPistaSession && !string.IsNullOrWhiteSpace(c.Title) && titles.Contains(c.Title))
                  || (!string.IsNullOrEmpty(c.ContentHash) && hashes.Contains(c.ContentHash));
        }

        // These two properties depend on the AlreadyOnStint flags just set.
        OnPropertyChanged(nameof(CanLoadSetupCandidate));
        OnPropertyChanged(nameof(LoadSetupCandidateLabel));
    }

    private void FillSetupRows(SeldeVel.Shared.DTOs.SetupSnapshot? snapshot, string simId, string? carModel)
    {
        // Resets the rows, so a null snapshot leaves the panel empty after the notifications
        // below.
        SessionSetupFieldGroups.Clear();
        SessionSetupFallbackName = string.Empty;
        if (snapshot is null)
        {
            OnPropertyChanged(nameof(HasSessionSetup));
            OnPropertyChanged(nameof(HasSessionSetupFields));
            OnPropertyChanged(nameof(HasSessionSetupFallback));
            OnPropertyChanged(nameof(SessionSetupFallbackName));
            OnPropertyChanged(nameof(CanCaptureLiveSetup));
            return;
        }

        // Prefer the library's garage adapter; otherwise fall back to a
        // built-in adapter for the simulator.
        var adapter = _setupLibrary?.Library.Garage.Get(simId);
        // Falls back to a built-in adapter only when the library has none, and only for the four
        // listed simulators. Any other simulator without a library adapter renders no groups.
        if (adapter is null && simId == "ams2")
            adapter = new Ams2GarageAdapter();
        if (adapter is null && simId == "assetto_corsa")
            adapter = new AssettoCorsaGarageAdapter();
        if (adapter is null && simId == "pista_motorsport")
            adapter = new PistaGarageAdapter();
        if (adapter is null && simId == "lmu")
            adapter = new LmuGarageAdapter(cls => LmuSetupRangeStore.ForClass(cls));

        if (adapter is not null)
        {
            // Pista documents are keyed by the snapshot's native car id, and other simulators by
            // the session car model. A null value becomes an empty string.
            var document = adapter.ToDocument(snapshot, simId == "pista_motorsport"
                ? snapshot.NativeCarId ?? string.Empty
                : carModel ?? string.Empty);
            foreach (var group in SetupGarageUi.FromDocument(document))
                SessionSetupFieldGroups.Add(group);
        }
        // The setup name is shown as fallback text only when no groups were produced.
        if (SessionSetupFieldGroups.Count == 0 && !string.IsNullOrWhiteSpace(snapshot.SetupName))
            SessionSetupFallbackName = snapshot.SetupName;

        OnPropertyChanged(nameof(HasSessionSetup));
        OnPropertyChanged(nameof(HasSessionSetupFields));
        OnPropertyChanged(nameof(HasSessionSetupFallback));
        OnPropertyChanged(nameof(SessionSetupFallbackName));
        OnPropertyChanged(nameof(CanCaptureLiveSetup));
    }

    private void RebuildSetupCandidates()
    {
        // The folder flag starts true, so when there is no session or library no missing-folder
        // state is reported.
        _setupCandidatePool.Clear();
        SelectedSetupCandidate = null;
        _setupFolderExists = true;

        if (SelectedSession is not null && _setupLibrary is not null)
        {
            try
            {
                var simId = SimulatorIdMap.ToCatalogId(SelectedSession.SimulatorId);
                var car = SelectedSession.CarModel ?? string.Empty;
                var track = SelectedSession.TrackName ?? string.Empty;
                // The match window runs from start minus 10 minutes to the end plus 120 minutes,
                // using now when the end is unset or before the start. For example, a session from
                // 14:00 to 15:00 gives 13:50–17:00 UTC.
                var windowStart = SelectedSession.StartedAt.ToUniversalTime().AddMinutes(-10);
                var windowEnd = SelectedSession.EndedAt == default || SelectedSession.EndedAt < SelectedSession.StartedAt
                    ? DateTime.UtcNow
                    : SelectedSession.EndedAt.ToUniversalTime();
                windowEnd = windowEnd.AddMinutes(120);
                var root = _setupLibrary.Library.Paths.GetRoot(simId);
                _setupFolderExists = !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);

                // Pista candidates come only from the library selection with no disk scan. The
                // filter is applied here because the return skips the final call.
                if (IsPistaSession)
                {
                    _setupCandidatePool.AddRange(PistaSessionSetupSelection.List(_setupLibrary.Library));
                    ApplySetupCandidateFilter();
                    return;
                }

                // Normalised source paths of library entries, so that disk files already in the
                // library are not listed twice.
                var linkedFullPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var summary in _setupLibrary.Library.ListActive(simId))
                {
                    // Each score takes the better of id and label, for the car here and for the
                    // track below.
                    var cs = Math.Max(
                        SetupNameMatch.Score(summary.CarId, car),
                        SetupNameMatch.Score(summary.CarLabel, car));
                    var ts = Math.Max(
                        SetupNameMatch.Score(summary.TrackId, track),
                        SetupNameMatch.Score(summary.TrackLabel, track));
                    // Car-and-track implies car-only. Ranks are 400+cs+ts, then 200+cs, then
                    // 20+cs+ts, so strong scores of 90 and 80 give 570.
                    var carTrack = SetupNameMatch.IsStrong(cs) && SetupNameMatch.IsStrong(ts);
                    var carOnly = SetupNameMatch.IsStrong(cs);
                    var suggested = carTrack || carOnly;

                    if (!string.IsNullOrWhiteSpace(summary.SourcePathHint))
                    {
                        // A source path that cannot be normalised is ignored instead of aborting
                        // the scan.
                        try { linkedFullPaths.Add(Path.GetFullPath(summary.SourcePathHint)); }
                        catch { /* invalid path */ }
                    }

                    var reason = carTrack ? Loc.T("diary.libCarTrack")
                        : carOnly ? Loc.T("diary.libCar")
                        : Loc.T("diary.library");

                    // An empty active version id leaves ContentHash null, so only title matching
                    // can flag that candidate.
                    var ver = summary.ActiveVersionId == Guid.Empty
                        ? null
                        : _setupLibrary.Library.GetVersion(summary.ActiveVersionId);
                    _setupCandidatePool.Add(new SessionSetupCandidate
                    {
                        Title = summary.Name,
                        ContentHash = ver?.ContentHash,
                        Subtitle = SetupDisplay.CarTrack(summary),
                        Reason = reason,
                        WhenLabel = summary.UpdatedAtLocal,
                        SourceLabel = Loc.T("diary.library"),
                        Badge = carTrack ? Loc.T("diary.badgeCarTrack") : carOnly ? Loc.T("diary.badgeThisCar") : Loc.T("diary.library"),
                        ToolTip = string.IsNullOrWhiteSpace(summary.SourcePathHint)
                            ? SetupDisplay.CarTrack(summary)
                            : summary.SourcePathHint,
                        IsSuggested = suggested,
                        IsExactMatch = carTrack,
                        Rank = carTrack ? 400 + cs + ts : carOnly ? 200 + cs : 20 + cs + ts,
                        LibraryId = summary.Id,
                    });
                }

                IReadOnlyList<NativeSetupFileInfo> files = Array.Empty<NativeSetupFileInfo>();
                if (_setupFolderExists)
                {
                    // AMS2 and LMU each have a lister, and every other simulator uses the Assetto
                    // Corsa lister.
                    files = simId == "ams2"
                        ? Ams2SetupIO.ListDiskFiles(root)
                        : simId == "lmu"
                            ? LmuSetupIO.ListDiskFiles(root)
                            : AssettoCorsaSetupIO.ListAllDiskFiles(root);
                }

                // The install path is resolved only for Assetto Corsa, where it supplies car and
                // track display names.
                var contentRoot = simId == "assetto_corsa"
                    ? TrackImageService.GetAssettoCorsaInstallPath()
                    : null;

                foreach (var f in files)
                {
                    string full;
                    // Files whose path cannot be normalised are skipped.
                    try { full = Path.GetFullPath(f.FullPath); }
                    catch { continue; }

                    if (linkedFullPaths.Contains(full))
                        continue;

                    var cs = SetupNameMatch.Score(f.CarId, car);
                    var ts = SetupNameMatch.Score(f.TrackId, track);
                    // For Assetto Corsa, the scores are also taken against resolved display names,
                    // keeping the higher value.
                    if (simId == "assetto_corsa")
                    {
                        cs = Math.Max(cs, SetupNameMatch.Score(AssettoCorsaContentNames.ResolveCarDisplayName(contentRoot, f.CarId), car));
                        ts = Math.Max(ts, SetupNameMatch.Score(AssettoCorsaContentNames.ResolveTrackDisplayName(contentRoot, f.TrackId), track));
                    }
                    // A MinValue write time means unknown, and it never counts as touched.
                    var touched = f.LastWriteUtc >= windowStart && f.LastWriteUtc <= windowEnd && f.LastWriteUtc > DateTime.MinValue;
                    // AMS2 disk files never get car or track match flags, so only a write inside
                    // the window suggests them.
                    var carTrack = simId != "ams2" && SetupNameMatch.IsStrong(cs) && SetupNameMatch.IsStrong(ts);
                    var carOnly = simId != "ams2" && SetupNameMatch.IsStrong(cs);
                    // A car-only match is suggested just when the track score reaches at least 55.
                    var suggested = carTrack || touched || (carOnly && ts >= 55);
                    string meta;
                    if (simId == "ams2")
                        meta = touched ? Loc.T("diary.touchedDuring") : Loc.T("diary.noCarTrackInFile");
                    else if (simId == "lmu")
                        meta = string.IsNullOrWhiteSpace(f.TrackId) ? f.CarId : $"{f.CarId} · {f.TrackId}";
                    else
                    {
                        var carForMeta = FirstNonEmpty(AssettoCorsaContentNames.ResolveCarDisplayName(contentRoot, f.CarId), f.CarId);
                        var trackForMeta = FirstNonEmpty(AssettoCorsaContentNames.ResolveTrackDisplayName(contentRoot, f.TrackId), f.TrackId);
                        meta = string.IsNullOrWhiteSpace(trackForMeta) ? carForMeta : $"{carForMeta} · {trackForMeta}";
                    }

                    // Precedence is car and track first, then modified during the session, then
                    // car only, then the generic folder text.
                    var reason = carTrack ? Loc.T("diary.folderCarTrack")
                        : touched ? Loc.T("diary.modifiedDuring")
                        : carOnly ? Loc.T("diary.folderCar")
                        : Loc.T("diary.inSetupFolder");

                    var badge = carTrack ? Loc.T("diary.badgeCarTrack")
                        : touched ? Loc.T("diary.thisStint")
                        : carOnly ? Loc.T("diary.badgeThisCar")
                        : Loc.T("diary.disk");

                    // The rank adds 350 for car and track, 250 for touched, 80 for car, plus both
                    // scores, plus a recency bonus of 40 minus days since the write, clamped to
                    // 0–40. For example, car and track with scores 90 and 85, touched and written
                    // 2 days ago gives 350+250+80+175+38=893.
                    var rank = 0;
                    if (carTrack) rank += 350;
                    if (touched) rank += 250;
                    if (carOnly) rank += 80;
                    rank += cs + ts;
                    if (f.LastWriteUtc > DateTime.MinValue)
                        rank += (int)Math.Clamp(40 - (DateTime.UtcNow - f.LastWriteUtc).TotalDays, 0, 40);

                    // The title is the native name without extension when present, otherwise the
                    // file name.
                    _setupCandidatePool.Add(new SessionSetupCandidate
                    {
                        Title = string.IsNullOrWhiteSpace(f.NativeName)
                            ? Path.GetFileName(f.FullPath)
                            : Path.GetFileNameWithoutExtension(f.NativeName),
                        Subtitle = meta,
                        Reason = reason,
                        WhenLabel = f.LastWriteUtc > DateTime.MinValue
                            ? f.LastWriteUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                            : string.Empty,
                        SourceLabel = Loc.T("diary.disk"),
                        Badge = badge,
                        ToolTip = f.FullPath,
                        IsSuggested = suggested,
                        IsExactMatch = carTrack,
                        TouchedDuringSession = touched,
                        Rank = rank,
                        File = f,
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure shows an error dialog, and candidates gathered before it stay in the
                // pool.
                ConfirmDialog.Error(Loc.T("diary.folderReadFailed"), ex);
            }
        }

        // The filter always runs, even with no session or library.
        ApplySetupCandidateFilter();
    }
}
