/*
 * Manages what the diary's telemetry charts compare against the primary lap: own timed laps and
 * rival traces held in ComparisonEntries, up to MaxComparisonLaps. Add and remove commands each
 * rebuild the pick lists, raise the computed Can-add flags and start RefreshSessionTelemetryAsync.
 * That refresh loads the primary trace, loads frames for own-lap entries that have none yet,
 * builds the overlays, the sector rows, the LMU close lines and a corner debrief, and then syncs
 * the cursor deck. For LMU sessions, stored rival laps can also be listed on a rival screen and
 * pushed into the comparison.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Localization;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.ViewModels;

/// <summary>ViewModel del Diario de Carreras.</summary>
public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    /// <summary>
    /// Computed, so the methods that change the entries or the rival list raise its change
    /// notification themselves.
    /// </summary>
    public bool CanAddRivalComparison => ComparisonEntries.Count < MaxComparisonLaps && AvailableRivalsToAdd.Count > 0;

    /// <summary>
    /// These properties are computed, so bindings only re-read them when they are notified here
    /// after the state they depend on has changed.
    /// </summary>
    private void NotifyDetailChrome()
    {
        OnPropertyChanged(nameof(IsDetailBusy));
        OnPropertyChanged(nameof(DetailLoadingText));
        OnPropertyChanged(nameof(ShowLapTable));
        OnPropertyChanged(nameof(ShowFieldPanel));
        OnPropertyChanged(nameof(ShowFuelBanner));
        OnPropertyChanged(nameof(ShowEnergyBanner));
        OnPropertyChanged(nameof(ShowTyrePanel));
        OnPropertyChanged(nameof(ShowTelemetry));
        OnPropertyChanged(nameof(ShowSetup));
    }

    private async Task RevealDetailTabAsync(int tab)
    {
        // Each call takes a new generation number. A later call bumps _tabReveal, so an earlier
        // call resuming from its await sees a mismatch and leaves the newer reveal alone.
        var generation = ++_tabReveal;
        IsDetailTabLoading = true;
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // Yields to the dispatcher at Render priority, so the loading state set above can
                // be drawn before the work below runs.
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }

            if (generation != _tabReveal) return; // el usuario pasó a otro tab — no pisar su vista

            // Only tab index 7 rebuilds the setup candidates here; for other tabs the reveal just
            // clears the loading flag.
            if (tab == 7)
            {
                RebuildSetupCandidates();
            }
        }
        finally
        {
            // Only the newest reveal clears the flag; an outdated call that returned early must
            // not hide the loader of a reveal still running.
            if (generation == _tabReveal)
            {
                IsDetailTabLoading = false;
            }
        }
    }

    [RelayCommand]
    private void AddComparison()
    {
        // Refused when the list is full, when the lap is untimed, when it is the primary lap
        // itself, or when its sequence number is already compared.
        if (LapToAdd is null || ComparisonEntries.Count >= MaxComparisonLaps) return;
        if (!IsTimedLap(LapToAdd)) return;
        if (PrimaryChartLap is not null && LapToAdd.SequenceNumber == PrimaryChartLap.SequenceNumber) return;
        if (ComparisonEntries.Any(c => c.SequenceIndex == LapToAdd.SequenceNumber)) return;

        // The entry at position Count takes palette[Count % length], so colours wrap around once
        // the entries outnumber the palette.
        var color = TelemetryInputsChart.OverlayColorPalette[
            ComparisonEntries.Count % TelemetryInputsChart.OverlayColorPalette.Length];
        ComparisonEntries.Add(new ComparisonLapEntry(LapToAdd.Lap, color, LapToAdd.CompareLabel, LapToAdd.SequenceNumber));
        RebuildAvailableLapsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddRivalComparison));
        // Started without awaiting, so the command returns at once and the overlays update when
        // the load finishes.
        _ = RefreshSessionTelemetryAsync();
    }

    [RelayCommand]
    private async Task AddRivalComparison()
    {
        if (RivalToAdd is null || ComparisonEntries.Count >= MaxComparisonLaps) return;
        // Rival entries are matched by car index rather than by sequence number, so each car can
        // be added only once.
        if (!RivalToAdd.HasTrace) return; // no ofrecer en Añadir lo que no existe
        if (ComparisonEntries.Any(c => c.IsRival && c.RivalCarIndex == RivalToAdd.CarIndex)) return;

        var color = TelemetryInputsChart.OverlayColorPalette[
            ComparisonEntries.Count % TelemetryInputsChart.OverlayColorPalette.Length];
        var entry = ComparisonLapEntry.FromRival(RivalToAdd.Participant, color);

        // Stored LMU data is attached before the entry joins the list, so the refresh below
        // already sees its frames.
        if (IsLmuSession && SelectedSession is not null)
        {
            await AttachLmuBestLapInputsAsync(entry, RivalToAdd.Participant);
        }

        ComparisonEntries.Add(entry);
        RebuildAvailableRivalsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddRivalComparison));
        await RefreshSessionTelemetryAsync();
    }

    /// <summary>Adjunta a la entrada la mejor vuelta guardada del rival (traza e inputs).</summary>
    private async Task AttachLmuBestLapInputsAsync(ComparisonLapEntry entry, SessionParticipantDto participant)
    {
        var best = MatchBestStoredLap(participant);
        // With no matching stored lap, the entry keeps only what FromRival built.
        if (best is null || SelectedSession is null) return;

        // Prefers a folder already found for this session, rival name and vehicle file, and
        // otherwise uses the folder path derived from the name and vehicle file.
        var folder = LmuLapStore.FindRivalFolder(SelectedSession.Id, participant.Name, participant.VehFilename)
                     ?? LmuLapStore.RivalFolder(participant.Name, participant.VehFilename);
        var points = await LmuLapStore.ReadRivalLapAsync(SelectedSession.Id, folder, best.LapNumber);

        // Frames are replaced only when the entry has none and at least 8 points were read; driver
        // inputs are attached below either way.
        if (entry.Frames.Count == 0 && points.Count >= 8)
        {
            var mapped = LmuRivalTrace.Map(points, best.IsValid);
            var maxD = 0f;
            foreach (var f in mapped.Frames) if (f.DistanceMeters > maxD) maxD = f.DistanceMeters;
            // Normalises each frame by the furthest distance, e.g. maxD 4000 m and a frame at 1000
            // m gives 0.25. At 1 m or less, the norms stay as Map produced them.
            if (maxD > 1f)
            {
                foreach (var f in mapped.Frames) f.DistanceNorm = f.DistanceMeters / maxD;
            }
            entry.Frames = mapped.Frames;
            entry.HasGear = mapped.HasGear;
            // A zero mask from the mapping keeps the entry's existing mask.
            if (mapped.ChannelMask != 0) entry.ChannelMask = mapped.ChannelMask;
        }

        entry.AttachDriverInputs(points, best);
    }

    /// <summary>Mejor vuelta de la tabla del rival matcheando por tiempo de vuelta (fallback: más rápida).</summary>
    private static LmuRivalLap? MatchBestStoredLap(SessionParticipantDto participant)
    {
        var laps = participant.LmuLaps;
        if (laps is null || laps.Count == 0) return null;
        // With a known best time, the stored lap closest to it wins, e.g. best 92400 ms against
        // laps of 92450 and 93100 picks the first (difference 50). Ties keep the earlier lap. Laps
        // of 0 ms or less are skipped, and if every lap is skipped the result is null with no
        // fallback.
        if (participant.BestLapTimeMs > 0)
        {
            LmuRivalLap? match = null;
            var best = int.MaxValue;
            foreach (var l in laps)
            {
                if (l.LapTimeMs <= 0) continue;
                var d = Math.Abs(l.LapTimeMs - participant.BestLapTimeMs);
                if (d < best)
                {
                    best = d;
                    match = l;
                }
            }
            return match;
        }

        // Without a best time, the fastest positive lap is used instead, or null when there is
        // none.
        LmuRivalLap? fastest = null;
        foreach (var l in laps)
        {
            if (l.LapTimeMs <= 0) continue;
            if (fastest is null || l.LapTimeMs < fastest.LapTimeMs) fastest = l;
        }
        return fastest;
    }

    [RelayCommand]
    private void RemoveComparison(ComparisonLapEntry entry)
    {
        if (entry is null) return;
        ComparisonEntries.Remove(entry);
        // Remaining entries are recoloured by their new positions with the same rule used when
        // adding, so the colours follow list order.
        for (var i = 0; i < ComparisonEntries.Count; i++)
        {
            ComparisonEntries[i].SetColor(
                TelemetryInputsChart.OverlayColorPalette[i % TelemetryInputsChart.OverlayColorPalette.Length]);
        }
        RebuildAvailableLapsToAdd();
        RebuildAvailableRivalsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddRivalComparison));
        _ = RefreshSessionTelemetryAsync();
    }

    [RelayCommand]
    private void ClearComparison()
    {
        // An empty list is a no-op and skips the rebuilds and the refresh.
        if (ComparisonEntries.Count == 0) return;
        ComparisonEntries.Clear();
        RebuildAvailableLapsToAdd();
        RebuildAvailableRivalsToAdd();
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddRivalComparison));
        _ = RefreshSessionTelemetryAsync();
    }

    private void RebuildCompleteLaps()
    {
        CompleteLaps.Clear();
        // Only timed laps from _allLaps are kept, in their original order.
        foreach (var lap in _allLaps.Where(IsTimedLap))
        {
            CompleteLaps.Add(lap);
        }
        // When the primary lap is gone or unset, the fastest complete racing lap is chosen,
        // falling back to the fastest timed lap; it stays null when no timed lap exists.
        if (PrimaryChartLap is not null && !CompleteLaps.Contains(PrimaryChartLap))
        {
            var best = CompleteLaps.Where(IsCompleteRacingLap).OrderBy(l => l.Lap.LapTimeMs).FirstOrDefault()
                       ?? CompleteLaps.OrderBy(l => l.Lap.LapTimeMs).FirstOrDefault();
            PrimaryChartLap = best;
        }
        else if (PrimaryChartLap is null)
        {
            var best = CompleteLaps.Where(IsCompleteRacingLap).OrderBy(l => l.Lap.LapTimeMs).FirstOrDefault()
                       ?? CompleteLaps.OrderBy(l => l.Lap.LapTimeMs).FirstOrDefault();
            PrimaryChartLap = best;
        }
    }

    private void RebuildAvailableLapsToAdd()
    {
        AvailableLapsToAdd.Clear();
        foreach (var lap in CompleteLaps)
        {
            // The primary lap and laps already compared, matched by sequence number, are not
            // offered.
            if (PrimaryChartLap is not null && lap.SequenceNumber == PrimaryChartLap.SequenceNumber)
            {
                continue;
            }
            if (ComparisonEntries.Any(c => c.SequenceIndex == lap.SequenceNumber))
            {
                continue;
            }
            AvailableLapsToAdd.Add(lap);
        }
        // The current pick is kept while it is still offered; otherwise the first remaining lap,
        // or null, is chosen.
        if (LapToAdd is not null && !AvailableLapsToAdd.Contains(LapToAdd))
        {
            LapToAdd = AvailableLapsToAdd.FirstOrDefault();
        }
        else if (LapToAdd is null)
        {
            LapToAdd = AvailableLapsToAdd.FirstOrDefault();
        }
        OnPropertyChanged(nameof(CanAddComparison));
        OnPropertyChanged(nameof(CanAddRivalComparison));
    }

    private void RebuildAvailableRivalsToAdd()
    {
        AvailableRivalsToAdd.Clear();
        foreach (var row in FieldTimingRows)
        {
            // The player's row and rows without a trace are never offered, and neither are cars
            // already compared, matched by car index.
            if (row.IsPlayer || !row.HasTrace) continue;
            if (ComparisonEntries.Any(c => c.IsRival && c.RivalCarIndex == row.CarIndex)) continue;
            AvailableRivalsToAdd.Add(row);
        }
        if (RivalToAdd is not null && !AvailableRivalsToAdd.Contains(RivalToAdd))
        {
            RivalToAdd = AvailableRivalsToAdd.FirstOrDefault();
        }
        else if (RivalToAdd is null)
        {
            RivalToAdd = AvailableRivalsToAdd.FirstOrDefault();
        }
        OnPropertyChanged(nameof(CanAddRivalComparison));
        OnPropertyChanged(nameof(ShowRivalCompare));
        UpdateRivalCompareHint();
    }

    private static bool HasUsefulRivalTiming(SessionDetailDto? session)
    {
        // Rival timing counts as useful only when some non-player has a positive best or last lap
        // time.
        if (session?.Participants is null) return false;
        foreach (var p in session.Participants)
        {
            if (p.IsPlayer) continue;
            if (p.BestLapTimeMs > 0 || p.LastLapTimeMs > 0) return true;
        }
        return false;
    }

    private void RebuildFieldTiming()
    {
        FieldTimingRows.Clear();
        FieldTimingHint = string.Empty;
        // Without rival timing the rows stay empty, the rival list is rebuilt empty, and a detail
        // view left on tab index 1 falls back to 0.
        if (SelectedSession is null || !HasUsefulRivalTiming(SelectedSession))
        {
            RebuildAvailableRivalsToAdd();
            OnPropertyChanged(nameof(ShowFieldTab));
            if (SelectedDetailTabIndex == 1)
            {
                SelectedDetailTabIndex = 0;
            }
            return;
        }

        var participants = SelectedSession.Participants ?? new List<SessionParticipantDto>();
        // The minimum positive best lap across every participant, the player included, or 0 when
        // nobody has one; each row is built against it.
        var ownBest = participants
            .Where(p => p.BestLapTimeMs > 0)
            .Select(p => p.BestLapTimeMs)
            .DefaultIfEmpty(0)
            .Min();
        // Placed cars come first by position, and cars with no position (0 or less) sort after
        // them. Next comes positive best time, then car index, so ties still get a fixed order.
        foreach (var p in participants
                     .OrderBy(p => p.LeaderboardPosition > 0 ? p.LeaderboardPosition : int.MaxValue)
                     .ThenBy(p => p.BestLapTimeMs > 0 ? p.BestLapTimeMs : int.MaxValue)
                     .ThenBy(p => p.CarIndex))
        {
            FieldTimingRows.Add(new FieldTimingRow(p, ownBest));
        }
        OnPropertyChanged(nameof(ShowFieldTab));
        if (!ShowFieldTab && SelectedDetailTabIndex == 1)
        {
            SelectedDetailTabIndex = 0;
        }
        RebuildAvailableRivalsToAdd();
    }

    private void UpdateRivalCompareHint()
    {
        RivalCompareHint = ShowRivalCompare ? Loc.T("diary.rivalTraceHint") : string.Empty;
    }

    private async Task RefreshSessionTelemetryAsync()
    {
        // With no session, every chart collection is reset and the cursor deck is synced with
        // empty data.
        if (SelectedSession is null)
        {
            LoadedLapFrames = new List<TelemetryFrameSlim>();
            ChartOverlays = new List<LapTraceSeries>();
            DebriefItems.Clear();
            SectorBreakdownRows.Clear();
            _primaryChannelMask = null;
            CursorDeck.Sync(null, null, TelemetryInputsChart.PrimaryColorHex, null,
                LoadedLapFrames, ComparisonEntries, 0, IsLmuSession, IsPistaSession);
            return;
        }

        var frames = new List<TelemetryFrameSlim>();
        _primaryChannelMask = null;
        if (PrimaryChartLap is not null)
        {
            // The primary lap's channel mask is kept for the cursor deck.
            var primaryTrace = await _localTelemetryService.GetLapTraceAsync(
                SelectedSession.Id,
                PrimaryChartLap.SequenceNumber,
                PrimaryChartLap.SimLapNumber,
                PrimaryChartLap.Lap.LapTimeMs);
            frames = primaryTrace.Frames;
            _primaryChannelMask = primaryTrace.ChannelMask;
            // LMU: re-project the own trace onto the scoring lap distance.
            if (IsLmuSession)
            {
                await LmuLapStore.UseScoringLapDistanceAsync(SelectedSession.Id, SelectedSession.PlayerName, frames);
            }
        }

        LoadedLapFrames = frames;
        var overlays = new List<LapTraceSeries>();
        foreach (var entry in ComparisonEntries)
        {
            // Own-lap frames are loaded on the first refresh and kept on the entry, so later
            // refreshes skip the load. Rival frames only come from their mapping. A lap number of
            // 0 or less falls back to the sequence index.
            if (entry.Frames.Count == 0 && !entry.IsRival)
            {
                var trace = await _localTelemetryService.GetLapTraceAsync(
                    SelectedSession.Id,
                    entry.SequenceIndex,
                    entry.Lap.LapNumber > 0 ? entry.Lap.LapNumber : entry.SequenceIndex,
                    entry.Lap.LapTimeMs);
                entry.Frames = trace.Frames;
                entry.ChannelMask = trace.ChannelMask;
            }
            // An entry still without frames gets no overlay, yet it still appears in the sector
            // rows and the cursor deck, which read ComparisonEntries directly.
            if (entry.Frames.Count == 0)
            {
                continue;
            }

            // Own laps are always flagged as having driver inputs and gear; rivals only when
            // PublishDriverInputs and HasGear say so.
            overlays.Add(new LapTraceSeries(
                entry.Frames,
                entry.Label,
                entry.ColorHex,
                !entry.IsRival || entry.PublishDriverInputs,
                !entry.IsRival || entry.HasGear));
        }

        ChartOverlays = overlays;
        RebuildSectorBreakdown();
        DebriefItems.Clear();
        // The debrief compares only against the first overlay, which can be a later entry when
        // earlier ones had no frames. It also needs primary frames, and in PISTA sessions corner
        // detection requires observed channels.
        if (LoadedLapFrames.Count > 0 && overlays.Count > 0 && overlays[0].HasDriverInputs)
        {
            var corners = TelemetryAnalysisEngine.DetectCorners(LoadedLapFrames, requireObservations: IsPistaSession);
            var comparison = TelemetryAnalysisEngine.BuildCornerDebrief(
                LoadedLapFrames,
                overlays[0].Frames.ToList(),
                corners,
                IsPistaSession);
            foreach (var item in comparison)
            {
                DebriefItems.Add(item);
            }
        }
        // The primary label is passed only when the primary frames actually loaded.
        CursorDeck.Sync(
            LoadedLapFrames.Count > 0 ? PrimaryChartLap?.CompareLabel : null,
            PrimaryChartLap?.Lap.TyreCompound,
            TelemetryInputsChart.PrimaryColorHex,
            _primaryChannelMask,
            LoadedLapFrames,
            ComparisonEntries,
            PrimaryChartLap?.Lap.LapTimeMs ?? 0,
            IsLmuSession,
            IsPistaSession);
    }

    /// <summary>Avanza el cursor de pestañas en la dirección indicada.</summary>
    public void StepCursorTab(int direction) => CursorDeck.Step(direction);

    private void RebuildSectorBreakdown()
    {
        SectorBreakdownRows.Clear();
        // Clamped to 1..3, e.g. 0 becomes 1 and 5 becomes 3.
        var sectorCount = Math.Clamp(SessionSectorCount, 1, 3);
        if (PrimaryChartLap is not null)
        {
            SectorBreakdownRows.Add(
                SectorBreakdownRow.FromLap(PrimaryChartLap.CompareLabel, TelemetryInputsChart.PrimaryColorHex, PrimaryChartLap.Lap, sectorCount));
        }
        foreach (var entry in ComparisonEntries)
        {
            SectorBreakdownRows.Add(SectorBreakdownRow.FromLap(entry.Label, entry.ColorHex, entry.Lap, sectorCount));
        }
        RebuildLmuClose();
    }

    private void RebuildLmuClose()
    {
        LmuCloseLines.Clear();
        // In non-LMU sessions the list stays empty and only the visibility flag is notified.
        if (!IsLmuSession)
        {
            OnPropertyChanged(nameof(ShowLmuClose));
            return;
        }
        if (PrimaryChartLap is not null)
        {
            LmuCloseLines.Add(FormatOwnClose(PrimaryChartLap.CompareLabel, PrimaryChartLap.Lap));
        }
        foreach (var entry in ComparisonEntries)
        {
            // A rival's close data yields a line only when it carries virtual energy. Own laps are
            // formatted from their LapDto, and rivals without close data are skipped.
            if (entry.LmuClose is not null)
            {
                var line = FormatRivalClose(entry.Label, entry.LmuClose);
                if (line is not null) LmuCloseLines.Add(line);
            }
            else if (!entry.IsRival)
            {
                LmuCloseLines.Add(FormatOwnClose(entry.Label, entry.Lap));
            }
        }
        OnPropertyChanged(nameof(ShowLmuClose));
    }

    /// <summary>
    /// Fuel is shown with two decimals, and missing energy and charge values appear as "—".
    /// </summary>
    private static string FormatOwnClose(string label, LapDto lap) => Loc.T("diary.lmuOwnClose",
        label, UnitDisplay.Instance.FormatFuel(lap.FuelConsumed, "F2"),
        FormatNullable(lap.VirtualEnergyConsumed),
        FormatNullable(lap.StateOfChargeDelta), FormatNullable(lap.BatteryFractionConsumed),
        FormatTemp(lap.MaxTyreTempFL), FormatTemp(lap.MaxTyreTempFR),
        FormatTemp(lap.MaxTyreTempRL), FormatTemp(lap.MaxTyreTempRR),
        UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaFL), UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaFR),
        UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaRL), UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaRR));

    /// <summary>Rival close line — null when the lap carries no virtual-energy data.</summary>
    private static string? FormatRivalClose(string label, LmuRivalLap lap) =>
        !LmuRivalHasVirtualEnergy(lap)
            ? null
            : Loc.T("diary.lmuRivalClose", label, lap.VirtualEnergyConsumed.ToString("0.###"));

    /// <summary>
    /// For example, 1.23456 gives "1.235" and null gives "—".
    /// </summary>
    private static string FormatNullable(float? value) => value is { } v ? v.ToString("0.###") : "—";

    private static string FormatTemp(float value) => UnitDisplay.Instance.FormatTemp(value);

    [RelayCommand]
    private void OpenLmuDriver(FieldTimingRow? row)
    {
        if (row is null || !IsLmuSession) return;
        // The player's own row jumps back to tab index 0 instead of opening the rival screen.
        if (row.IsPlayer) { SelectedDetailTabIndex = 0; return; }

        _lmuOpenRival = row.Participant;
        LmuRivalTitle = $"{row.Name} · {row.Car}";
        LmuRivalLaps.Clear();
        // The virtual-energy column is shown only when at least one of the rival's laps has that
        // data; laps are listed by lap number.
        var anyVe = false;
        if (row.Participant.LmuLaps is not null)
        {
            foreach (var l in row.Participant.LmuLaps.OrderBy(l => l.LapNumber))
            {
                if (LmuRivalHasVirtualEnergy(l)) anyVe = true;
                LmuRivalLaps.Add(new LmuRivalLapRow(l));
            }
        }
        ShowLmuRivalVirtualEnergy = anyVe;
        LmuRivalScreenOpen = true;
        OnPropertyChanged(nameof(LmuRivalEmpty));
    }

    [RelayCommand]
    private void CloseLmuRival()
    {
        // Clears the rival screen's state so the next OpenLmuDriver starts fresh.
        LmuRivalScreenOpen = false;
        ShowLmuRivalVirtualEnergy = false;
        _lmuOpenRival = null;
        LmuRivalLaps.Clear();
    }

    [RelayCommand]
    private async Task CompareLmuRival(LmuRivalLapRow? row)
    {
        if (row is null || SelectedSession is null || _lmuOpenRival is null) return;

        // Pairs the rival lap with the own lap whose sim lap number is the same.
        var own = Laps.FirstOrDefault(l => l.SimLapNumber == row.Lap.LapNumber);

        var points = await LmuLapStore.ReadRivalLapAsync(SelectedSession.Id,
            LmuLapStore.RivalFolder(_lmuOpenRival.Name, _lmuOpenRival.VehFilename), row.Lap.LapNumber);
        var rivalMapped = LmuRivalTrace.Map(points, row.Lap.IsValid);

        var label = ComparisonLapEntry.FormatRivalLabel(
            _lmuOpenRival.Name, _lmuOpenRival.CarModel, row.Lap.LapNumber, row.Lap.LapTimeMs);
        var close = row.Lap;
        // The sequence index -1 - LapNumber is negative for any lap number of 0 or more and
        // differs per lap, e.g. lap 5 gives -6.
        var rivalLap = new LapDto
        {
            LapNumber = row.Lap.LapNumber,
            LapTimeMs = row.Lap.LapTimeMs,
            S1Ms = row.Lap.S1Ms,
            S2Ms = row.Lap.S2Ms,
            S3Ms = row.Lap.S3Ms,
            IsValid = row.Lap.IsValid,
            SequenceIndex = -1 - row.Lap.LapNumber,
        };
        // The colour is fixed rather than taken from the palette, and driver inputs are published
        // only when the mapping produced frames.
        var chartEntry = new ComparisonLapEntry(
            rivalLap,
            "#E8B931",
            label,
            rivalLap.SequenceIndex,
            isRival: true,
            rivalCarIndex: _lmuOpenRival.CarIndex)
        {
            Frames = rivalMapped.Frames,
            PublishDriverInputs = rivalMapped.Frames.Count > 0,
            HasGear = rivalMapped.HasGear,
            LmuClose = close,
            ChannelMask = rivalMapped.ChannelMask,
            CarModel = _lmuOpenRival.CarModel?.Trim() ?? string.Empty,
        };

        // When full, the oldest entry is dropped to make room; the add commands refuse instead.
        if (ComparisonEntries.Count >= MaxComparisonLaps)
        {
            ComparisonEntries.RemoveAt(0);
        }
        ComparisonEntries.Add(chartEntry);

        SelectedDetailTabIndex = 6;
        // Either the matching own lap becomes the primary chart lap or, when none matches, the
        // telemetry is refreshed here.
        if (own is not null)
        {
            PrimaryChartLap = own;
        }
        else
        {
            await RefreshSessionTelemetryAsync();
        }
    }
}
