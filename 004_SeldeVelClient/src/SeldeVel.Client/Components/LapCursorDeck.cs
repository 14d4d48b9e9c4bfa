using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Components;

/// <summary>A single tab in the lap-cursor deck — a source with its own tyre pill.</summary>
public partial class LapCursorTab : ObservableObject
{
    [ObservableProperty] private bool isSelected;

    /// <summary>Creates a pill tab for one lap and its channel coverage.</summary>
    public LapCursorTab(
        string title,
        string? compound,
        string colorHex,
        IReadOnlyList<TelemetryFrameSlim> frames,
        long? mask,
        bool legacyPlayer,
        int officialLapMs,
        bool pressureKpa,
        bool requireObservations = false)
    {
        Title = title;
        // A blank compound becomes null so the readout hides it.
        Compound = string.IsNullOrWhiteSpace(compound) ? null : compound.Trim();
        Frames = frames;
        Mask = mask;
        LegacyPlayer = legacyPlayer;
        Pill = CreateBrush(colorHex);
        OfficialLapMs = officialLapMs;
        PressureKpa = pressureKpa;
        ExplicitSamples = TelemetryObservations.IsExplicit(frames, requireObservations);
        RequiresObservedSpline = requireObservations;
        // The crossing index exists only when observations are required and it can be built.
        // Without it, a spline cursor shows no data for this tab.
        if (RequiresObservedSpline
            && SplineCrossingIndex.TryCreate(frames, out var spline))
            Crossing = spline;
        // Only sources without explicit samples can use the sample clock; explicit sources read
        // lap time from their observed channel.
        TimeFromSampleClock = !ExplicitSamples
                              && SampleClockMatchesLap(frames, officialLapMs);
    }

    /// <summary>
    /// The compare tab has no frames and a transparent pill; the readout never shows for it.
    /// </summary>
    private LapCursorTab(string title)
    {
        Title = title;
        IsCompare = true;
        Frames = Array.Empty<TelemetryFrameSlim>();
        Pill = Brushes.Transparent;
    }

    /// <summary>Creates the compare arrow tab.</summary>
    public static LapCursorTab Compare(string title) => new(title);

    /// <summary>Label rendered inside the pill.</summary>
    public string Title { get; }

    /// <summary>Tyre compound rendered beside the title when known.</summary>
    public string? Compound { get; }

    /// <summary>True for the leading compare arrow.</summary>
    public bool IsCompare { get; }

    /// <summary>Ordered samples for inspection.</summary>
    public IReadOnlyList<TelemetryFrameSlim> Frames { get; }

    /// <summary>Recorded channel support.</summary>
    public long? Mask { get; }

    /// <summary>Whether telemetry lacks a publication mask.</summary>
    public bool LegacyPlayer { get; }

    /// <summary>Whether legacy sample timestamps describe the same lap window.</summary>
    public bool TimeFromSampleClock { get; }

    /// <summary>Official lap time in milliseconds; caps the time shown at the cursor.</summary>
    public int OfficialLapMs { get; }

    /// <summary>Whether stored pressure values use kilopascals instead of PSI.</summary>
    public bool PressureKpa { get; }

    /// <summary>Whether the samples carry explicit per-channel observations.</summary>
    public bool ExplicitSamples { get; }

    internal bool RequiresObservedSpline { get; }

    internal SplineCrossingIndex? Crossing { get; }

    /// <summary>Tyre colour pill drawn under the title.</summary>
    public Brush Pill { get; }

    /// <summary>
    /// Decides whether wall-clock timestamps describe the lap better than the lap-time counter. For
    /// example, official 83456 ms, timestamps spanning 83400 ms (off by 56) and a counter spanning
    /// 80000 ms (off by 3456): 56 + 1500 &lt; 3456, so the timestamps win. The wall clock must be
    /// more than 1.5 s closer to be chosen.
    /// </summary>
    private static bool SampleClockMatchesLap(IReadOnlyList<TelemetryFrameSlim> frames, int officialMs)
    {
        if (officialMs <= 0 || frames.Count < 2)
            return false;

        var first = frames[0].Timestamp;
        var last = frames[^1].Timestamp;
        // Years before 2000 treat the timestamps as unset. A span that does not increase is
        // rejected.
        if (first.Year < 2000 || last <= first)
            return false;

        var sample = (last - first).TotalMilliseconds;
        // Spans under one second are too short to judge.
        if (sample < 1000)
            return false;

        var frame = frames[^1].CurrentLapTimeMs - frames[0].CurrentLapTimeMs;
        return Math.Abs(sample - officialMs) + 1500 < Math.Abs(frame - officialMs);
    }

    private static Brush CreateBrush(string hex)
    {
        var brush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable and can be used from other threads. An unparseable colour
        // string throws before this line.
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Replaces the legend and every overview-cursor tooltip with one global
/// position box. Selecting a lap among its comparison tabs keeps the lap with
/// the cursor, so a pinned run shows its own value, distance and time
/// without back-calculation: the samples that drew the line are the samples
/// that answer.
/// </summary>
public partial class LapCursorDeck : ObservableObject
{
    /// <summary>
    /// _sources and Tabs hold the same tabs at the same indexes, and index 0 is always the compare
    /// tab.
    /// </summary>
    private readonly List<LapCursorTab> _sources = new();
    /// <summary>
    /// At most one cursor position is set at a time. Both null means there is no cursor yet.
    /// </summary>
    private double? _distanceNorm;
    private double? _splineMeters;

    /// <summary>Pill tabs, compare arrow first.</summary>
    public ObservableCollection<LapCursorTab> Tabs { get; } = new();

    /// <summary>Readout groups for the resolved lap, channel order preserved.</summary>
    public ObservableCollection<LapCursorGroup> Groups { get; } = new();

    /// <summary>Index of the selected pill; 0 is the compare arrow.</summary>
    [ObservableProperty] private int selectedIndex;

    /// <summary>Title of the selected lap, empty for compare.</summary>
    [ObservableProperty] private string header = string.Empty;

    /// <summary>Compound beside the selected lap's pill, empty for compare.</summary>
    [ObservableProperty] private string compound = string.Empty;

    /// <summary>Pill colour of the selected lap.</summary>
    [ObservableProperty] private Brush pill = Brushes.Transparent;

    /// <summary>Whether the readout card shows for the selected lap.</summary>
    [ObservableProperty] private bool showReadout;

    /// <summary>Distance and time at the cursor, e.g. "1234 m · 1:23.456".</summary>
    [ObservableProperty] private string position = string.Empty;

    /// <summary>Whether the in-chart mode hint shows — no cursor position yet.</summary>
    [ObservableProperty] private bool showHint = true;

    /// <summary>Whether the cursor sample carries no published value.</summary>
    [ObservableProperty] private bool showEmpty;

    /// <summary>Overview-local explanation for missing current evidence.</summary>
    [ObservableProperty] private string emptyText = string.Empty;

    /// <summary>True when the readout also carries a compound.</summary>
    [ObservableProperty] private bool hasCompound;

    /// <summary>Creates the single cursor deck.</summary>
    public LapCursorDeck()
    {
        // Readout text is localised and unit-formatted, so either change rebuilds it.
        Loc.Instance.LanguageChanged += (_, _) => RefreshReadout();
        UnitDisplay.Instance.UnitsChanged += (_, _) => RefreshReadout();
    }

    /// <summary>
    /// Rebuilds the pill tabs from the shared selection. Keeps the chosen lap
    /// when it still exists so the method may run on every refresh.
    /// </summary>
    public void Sync(
        string? primaryTitle,
        string? primaryCompound,
        string primaryColorHex,
        long? primaryMask,
        IReadOnlyList<TelemetryFrameSlim>? primaryFrames,
        IReadOnlyList<ComparisonLapEntry> comparisons,
        int primaryLapMs = 0,
        bool pressureKpa = false,
        bool requireObservations = false)
    {
        // The old index is reapplied to the rebuilt list. This keeps the same position, not
        // necessarily the same lap.
        var index = SelectedIndex;
        _sources.Clear();
        Tabs.Clear();
        _sources.Add(LapCursorTab.Compare(Loc.T("telemetry.cursor.compare")));
        // Without a title or frames, the primary tab is skipped and the comparisons move up one
        // index.
        if (!string.IsNullOrWhiteSpace(primaryTitle)
            && primaryFrames != null
            && primaryFrames.Count > 0)
        {
            _sources.Add(new LapCursorTab(
                primaryTitle,
                primaryCompound,
                primaryColorHex,
                primaryFrames,
                primaryMask,
                legacyPlayer: primaryMask == null,
                primaryLapMs,
                pressureKpa,
                requireObservations));
        }

        foreach (var comparison in comparisons)
        {
            _sources.Add(new LapCursorTab(
                comparison.Label,
                comparison.Lap.TyreCompound,
                comparison.ColorHex,
                comparison.Frames,
                comparison.ChannelMask,
                legacyPlayer: false,
                comparison.Lap.LapTimeMs,
                pressureKpa,
                requireObservations));
        }

        foreach (var source in _sources)
            Tabs.Add(source);

        // An out-of-range index falls back to the first lap, or to compare when there are no laps.
        if (index < 0 || index >= Tabs.Count)
            index = Tabs.Count > 1 ? 1 : 0;

        // The generated setter raises nothing when the index is unchanged, so marks and readout
        // are refreshed explicitly.
        SelectedIndex = index;
        MarkSelection();
        RefreshReadout();
    }

    /// <summary>
    /// Repositions the readout from a normalised cursor distance, clamped to
    /// the lap. Sources with explicit samples clear the cursor position instead.
    /// </summary>
    public void ApplyDistance(double norm)
    {
        // One source with explicit samples disables normalised positioning for every tab; those
        // tabs must be driven through ApplySplineDistance.
        if (_sources.Any(source => source.ExplicitSamples))
        {
            _distanceNorm = null;
            _splineMeters = null;
            RefreshReadout();
            return;
        }

        _distanceNorm = Math.Clamp(norm, 0, 1);
        _splineMeters = null;
        RefreshReadout();
    }

    /// <summary>Positions the current lap from its apportioned spline axis.</summary>
    public void ApplySplineDistance(double meters)
    {
        // A non-finite distance clears the cursor, which brings the hint back.
        _splineMeters = double.IsFinite(meters) ? meters : null;
        _distanceNorm = null;
        RefreshReadout();
    }

    /// <summary>Moves the selection by one pill, wrapping over the compare arrow.</summary>
    public void Step(int direction)
    {
        if (Tabs.Count == 0)
            return;

        // The remainder keeps the dividend's sign. With 4 tabs, 0 + (-1) gives -1, which is
        // corrected to 3.
        var next = (SelectedIndex + direction) % Tabs.Count;
        if (next < 0)
            next += Tabs.Count;

        SelectedIndex = next;
    }

    [RelayCommand]
    private void SelectTab(LapCursorTab? tab)
    {
        if (tab == null)
            return;

        var index = Tabs.IndexOf(tab);
        if (index >= 0)
            SelectedIndex = index;
    }

    private void MarkSelection()
    {
        for (var i = 0; i < Tabs.Count; i++)
            Tabs[i].IsSelected = i == SelectedIndex;
    }

    partial void OnSelectedIndexChanged(int value)
    {
        MarkSelection();
        ShowReadout = value > 0 && value < _sources.Count && !_sources[value].IsCompare;
        RefreshReadout();
    }

    private void RefreshReadout()
    {
        Groups.Clear();
        ShowEmpty = false;
        EmptyText = string.Empty;

        Header = string.Empty;
        Compound = string.Empty;
        HasCompound = false;
        Position = string.Empty;
        ShowHint = true;

        ShowReadout = SelectedIndex > 0
                      && SelectedIndex < _sources.Count
                      && !_sources[SelectedIndex].IsCompare;

        if (!ShowReadout)
            return;

        var source = _sources[SelectedIndex];
        Header = source.Title;
        Pill = source.Pill;
        HasCompound = !string.IsNullOrWhiteSpace(source.Compound);
        Compound = source.Compound ?? string.Empty;
        // Without a cursor position, the header shows and the hint stays.
        if ((_distanceNorm == null && _splineMeters == null) || source.Frames.Count == 0)
            return;

        ShowHint = false;
        int nearest;
        // Tabs that need observed splines locate through the crossing index. A distance it cannot
        // bracket shows no data rather than a nearest guess.
        if (source.RequiresObservedSpline && _splineMeters is { } observedMeters)
        {
            var crossing = source.Crossing;
            if (crossing == null
                || !crossing.TryLocate(observedMeters, out var observedLeft, out var observedRight))
            {
                ShowEmpty = true;
                EmptyText = Loc.T("analysis.noChartData");
                return;
            }

            nearest = crossing.Nearest(observedMeters, observedLeft, observedRight);
        }
        else if (!TelemetryObservations.TryAxis(
                     source.Frames,
                     out _,
                     source.ExplicitSamples)
                 || (_splineMeters is { } cursorMeters
                     && (cursorMeters < source.Frames[0].DistanceMeters
                         || cursorMeters > source.Frames[^1].DistanceMeters)))
        {
            // This path covers frames without a usable axis and a metre cursor outside the
            // recorded distance range.
            ShowEmpty = true;
            EmptyText = Loc.T("analysis.noChartData");
            return;
        }
        else
        {
            nearest = _splineMeters is { } meters
                ? NearestMeters(source.Frames, meters)
                : Nearest(source.Frames, _distanceNorm!.Value);
        }

        var frame = source.Frames[nearest];

        Position = FormatPosition(source.Frames, frame, source.TimeFromSampleClock,
            source.OfficialLapMs, source.ExplicitSamples);
        // Explicit sources use each frame's published channels, or none if absent, instead of the
        // tab mask. The legacy flag applies only to sources without explicit samples.
        LapCursorFormatter.Fill(
            Groups,
            frame,
            source.ExplicitSamples ? frame.PublishedChannels ?? 0L : source.Mask,
            !source.ExplicitSamples && source.LegacyPlayer,
            source.PressureKpa);
        if (Groups.Count == 0)
        {
            ShowEmpty = true;
            EmptyText = Loc.T("telemetry.cursor.noExtra");
        }
    }

    /// <summary>
    /// Metres are shown when samples are explicit or any distance is positive; otherwise it shows a
    /// lap percentage, e.g. DistanceNorm 0.456 gives "46%".
    /// </summary>
    private static string FormatPosition(
        IReadOnlyList<TelemetryFrameSlim> frames,
        TelemetryFrameSlim frame,
        bool timeFromSampleClock,
        int officialLapMs,
        bool explicitSamples)
    {
        var metres = explicitSamples;
        for (var i = 0; i < frames.Count; i++)
            if (frames[i].DistanceMeters > 0)
            {
                metres = true;
                break;
            }

        var distance = metres
            ? $"{frame.DistanceMeters:0} m"
            : $"{frame.DistanceNorm * 100:0}%";

        var time = frame.CurrentLapTimeMs;
        // An explicit frame without an observed lap time, or with a negative one, shows n/a
        // instead of a derived time.
        if (explicitSamples
            && (!TelemetryObservations.Has(
                    frame,
                    LapChannelMask.LapTime,
                    true)
                || time < 0))
            return distance + "  ·  " + Loc.T("analysis.na");

        // Elapsed wall time since the first frame replaces the counter only when it is positive.
        if (timeFromSampleClock && frames.Count > 0)
        {
            var fromStreamWall = (frame.Timestamp - frames[0].Timestamp).TotalMilliseconds;
            if (fromStreamWall > 0)
                time = (int)fromStreamWall;
        }

        // Time is capped at the official lap and floored at zero, e.g. 83456 ms shows as
        // "1:23.456".
        if (officialLapMs > 0 && time > officialLapMs)
            time = officialLapMs;

        return $"{distance}  ·  {TimeSpan.FromMilliseconds(Math.Max(0, time)):m\\:ss\\.fff}";
    }

    /// <summary>
    /// Maps the fraction onto the observed range, e.g. 0 to 5000 m with norm 0.25 gives a target of
    /// 1250 m. If all values are equal, the target is that value. Ties keep the earlier frame.
    /// </summary>
    private static int Nearest(IReadOnlyList<TelemetryFrameSlim> frames, double norm)
    {
        var metres = TelemetryObservations.IsExplicit(frames, requireObservations: false);
        for (var i = 0; i < frames.Count; i++)
            if (frames[i].DistanceMeters > 0)
            {
                metres = true;
                break;
            }

        var min = double.MaxValue;
        var max = double.MinValue;
        for (var i = 0; i < frames.Count; i++)
        {
            var axis = metres ? frames[i].DistanceMeters : frames[i].DistanceNorm;
            if (axis < min)
                min = axis;
            if (axis > max)
                max = axis;
        }

        var target = max > min ? min + norm * (max - min) : min;
        var nearest = 0;
        var best = double.MaxValue;
        for (var i = 0; i < frames.Count; i++)
        {
            var axis = metres ? frames[i].DistanceMeters : frames[i].DistanceNorm;
            var distance = Math.Abs(axis - target);
            if (distance >= best)
                continue;
            best = distance;
            nearest = i;
        }

        return nearest;
    }

    /// <summary>
    /// A linear scan, so the frames need not be sorted; ties keep the earlier frame.
    /// </summary>
    private static int NearestMeters(IReadOnlyList<TelemetryFrameSlim> frames, double meters)
    {
        var nearest = 0;
        var best = double.PositiveInfinity;
        for (var i = 0; i < frames.Count; i++)
        {
            var distance = Math.Abs(frames[i].DistanceMeters - meters);
            if (distance >= best)
                continue;
            best = distance;
            nearest = i;
        }

        return nearest;
    }

}

/// <summary>One labelled heading in the readout card.</summary>
public sealed class LapCursorGroup
{
    /// <summary>Creates an empty telemetry group.</summary>
    public LapCursorGroup(string title) => Title = title;

    /// <summary>Heading such as Pedals.</summary>
    public string Title { get; }

    /// <summary>Label and value lines in channel order.</summary>
    public ObservableCollection<LapCursorRow> Rows { get; } = new();
}

/// <summary>One readout line, label then value.</summary>
public sealed class LapCursorRow
{
    /// <summary>Creates one label/value line.</summary>
    public LapCursorRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    /// <summary>Telemetry channel name.</summary>
    public string Label { get; }

    /// <summary>Sample value or truthful unknown state.</summary>
    public string Value { get; }
}
