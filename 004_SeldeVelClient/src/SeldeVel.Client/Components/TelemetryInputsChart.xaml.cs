using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;
using ScottPlot;
using ScottPlot.AxisRules;
using ScottPlot.Interactivity.UserActionResponses;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Loc = SeldeVel.Client.Localization.Loc;

namespace SeldeVel.Client.Components;

/// <summary>Speed, gear, throttle, brake, steering and optional delta — one synced distance axis, cursor only.</summary>
public partial class TelemetryInputsChart : UserControl
{
    /// <summary>
    /// Colour of the reference lap in the legend and the speed panel, and of all its input channels
    /// too whenever more than one trace is drawn, so the overlays' own colours tell the laps apart.
    /// </summary>
    public static readonly string PrimaryColorHex = "#FAFAFA";

    /// <summary>Overlay colours in order: light blue, amber, magenta.</summary>
    public static readonly string[] OverlayColorPalette = ["#75AADB", "#FFB81C", "#E040FB"];

    /// <summary>
    /// Full x range over every drawn trace, rebuilt by each PlotLapFrames call. Panning, zooming,
    /// the axis rules and the hover fraction are all bounded by it, and _xMax &lt;= _xMin means
    /// there is no range, so hovering and panning do nothing.
    /// </summary>
    private double _xMin;
    private double _xMax = 1;
    /// <summary>
    /// Set while x limits are being pushed to the other plots, so the AxisLimitsChanged events
    /// those pushes raise do not start another round of syncing.
    /// </summary>
    private bool _isSyncingAxes;
    /// <summary>
    /// True only inside ReplayLastPlot; it stops PlotLapFrames from overwriting the cached
    /// arguments and stops a replay from starting inside another one.
    /// </summary>
    private bool _replotting;
    /// <summary>
    /// Arguments of the last PlotLapFrames call, kept so units or language can change without the
    /// caller plotting again.
    /// </summary>
    private string _lastPrimaryLabel = "";
    private List<TelemetryFrameSlim>? _lastPrimaryFrames;
    private IReadOnlyList<LapTraceSeries>? _lastOverlays;
    private int _lastS1Ms;
    private int _lastS2Ms;
    private int _lastS3Ms;
    private int _lastOfficialLapMs;
    private string? _lastSimulatorId;
    private int _lastSectorCount = 3;
    /// <summary>
    /// Sources for the hover card in the order they were drawn. Index 0 is the reference lap: the
    /// primary when it plotted, otherwise the first accepted overlay.
    /// </summary>
    private readonly List<InputSeries> _inputSeries = [];
    /// <summary>
    /// Plots in row order; crosshair lines are listed in the same order in the constructor.
    /// </summary>
    private readonly List<WpfPlot> _allPlots = [];

    /// <summary>
    /// Size the content was last really arranged at. During a live resize the content keeps this
    /// size and only a scale transform follows the new bounds.
    /// </summary>
    private Size _renderedSize;
    /// <summary>
    /// True while MeasureOverride has chosen to stretch the old layout instead of laying out at the
    /// new size; ArrangeOverride and UpdateContentHeight both read it.
    /// </summary>
    private bool _liveScale;
    private bool _splineCursor;
    /// <summary>
    /// Set by CommitRenderedSize so the next measure pass lays out at the real size and drops the
    /// stretch.
    /// </summary>
    private bool _commitPending;
    private readonly System.Windows.Threading.DispatcherTimer _resizeSettleTimer;
    /// <summary>
    /// One vertical line per plot, all moved together by ShowCrosshairs.
    /// </summary>
    private System.Windows.Shapes.Line[] _crosshairLines = [];
    /// <summary>
    /// Window whose PreviewKeyDown currently feeds OnTabWhileHover; kept so the handler can be
    /// removed from that same window later.
    /// </summary>
    private Window? _tabWindow;
    private bool _pointerInside;
    /// <summary>
    /// True when the current lap is read on the exact spline distance axis; AddSeries and
    /// AddGearSeries then draw backward-stepping x values as they come instead of forcing them to
    /// increase.
    /// </summary>
    private bool _exactX;

    private const string GearColorHex = "#75AADB";

    /// <summary>
    /// One entry of the hover card: a lap's frames, colour, which channel groups it has, its delta
    /// array (indexed by the primary lap's frames) and, on the exact axis, its spline index.
    /// </summary>
    private sealed class InputSeries(
        string label,
        string colorHex,
        IReadOnlyList<TelemetryFrameSlim> frames,
        bool hasInputs,
        bool hasGear,
        double[]? delta,
        IReadOnlySet<string>? channels = null,
        bool requireObservations = false,
        SplineCrossingIndex? index = null)
    {
        public string Label { get; } = label;
        public string ColorHex { get; } = colorHex;
        public IReadOnlyList<TelemetryFrameSlim> Frames { get; } = frames;
        public bool HasInputs { get; } = hasInputs;
        public bool HasGear { get; } = hasGear;
        public double[]? Delta { get; } = delta;
        /// <summary>Spline crossings on the exact-distance axis; null on other axes.</summary>
        public SplineCrossingIndex? Index { get; } = index;
        private IReadOnlySet<string>? Channels { get; } = channels;
        /// <summary>
        /// Worked out once from the whole frame list, so every Shows call judges each frame against
        /// the same rule.
        /// </summary>
        private bool ExplicitSamples { get; } = TelemetryObservations.IsExplicit(frames, requireObservations);

        /// <summary>
        /// A channel shows when the channel filter is absent or names it, and the frame actually
        /// has that channel under the series' sampling rule.
        /// </summary>
        public bool Shows(string id, LapChannelMask bit, TelemetryFrameSlim frame)
        {
            return (Channels == null || Channels.Contains(id))
                && TelemetryObservations.Has(frame, bit, ExplicitSamples);
        }
    }

    /// <summary>
    /// The named plots, crosshair lines and panels come from the XAML; plot setup has to run after
    /// InitializeComponent creates them.
    /// </summary>
    public TelemetryInputsChart()
    {
        InitializeComponent();

        _allPlots.Add(PlotSpeed);
        _allPlots.Add(PlotThrottle);
        _allPlots.Add(PlotBrake);
        _allPlots.Add(PlotSteering);
        _allPlots.Add(PlotGear);
        _allPlots.Add(PlotDelta);

        // Let each plot stretch to its grid cell with no fixed or minimum size, so the rows share
        // space set by the grid's row definitions.
        foreach (var plot in _allPlots)
        {
            plot.MinHeight = 0;
            plot.MinWidth = 0;
            plot.Height = double.NaN;
            plot.Width = double.NaN;
            plot.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            plot.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        }

        _crosshairLines = [CrosshairSpeed, CrosshairThrottle, CrosshairBrake, CrosshairSteering, CrosshairGear, CrosshairDelta];

        // Restarted on every size change during a resize, so CommitRenderedSize only runs once the
        // size has been still for 100 ms.
        _resizeSettleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _resizeSettleTimer.Tick += (_, _) => CommitRenderedSize();

        ConfigureThemes();
        ConfigureInteraction();
        HookSyncEvents();

        // The Tab hook lives only while the pointer is over the chart; leaving also clears the
        // crosshairs and hover card.
        MouseEnter += (_, _) => AttachTabHook();
        MouseLeave += (_, _) =>
        {
            HideCrosshairs();
            DetachTabHook();
        };
        ChartScroll.SizeChanged += (_, _) => UpdateContentHeight();
        ScaleHost.PreviewMouseWheel += OnChartPreviewMouseWheel;
        // Stopping the timer keeps a pending commit from running on an unloaded control.
        Unloaded += (_, _) =>
        {
            _resizeSettleTimer.Stop();
            DetachTabHook();
        };

        // Speed units and axis or tick labels are baked into the plotted data, so both changes
        // replot from the cached arguments.
        UnitDisplay.Instance.UnitsChanged += (_, _) => ReplayLastPlot();
        Loc.Instance.LanguageChanged += (_, _) => ReplayLastPlot();
    }

    /// <summary>
    /// Infinite constraints are measured as zero, so a parent that offers unlimited space gets the
    /// same reset as a collapsed control.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var width = double.IsInfinity(constraint.Width) ? 0 : Math.Max(0, constraint.Width);
        var height = double.IsInfinity(constraint.Height) ? 0 : Math.Max(0, constraint.Height);
        var target = new Size(width, height);

        // Zero or sub-pixel space: drop any stretch and forget the rendered size, so the next real
        // size is laid out directly.
        if (target.Width < 1 || target.Height < 1)
        {
            _liveScale = false;
            _commitPending = false;
            _resizeSettleTimer.Stop();
            _renderedSize = default;
            if (ScaleHost.RenderTransform != null)
            {
                ScaleHost.RenderTransform = null;
            }
            base.MeasureOverride(target);
            return target;
        }

        // A committed resize: lay out at the new size and clear the stretch; ArrangeOverride then
        // records the new size.
        if (_commitPending)
        {
            _commitPending = false;
            _liveScale = false;
            _renderedSize = target;
            if (ScaleHost.RenderTransform != null)
            {
                ScaleHost.RenderTransform = null;
            }
            base.MeasureOverride(target);
            return target;
        }

        // With a rendered size already known, a new size that differs by half a pixel or more is
        // handled by measuring at the old size and stretching; the timer restart delays the real
        // layout until the resize stops.
        var haveRendered = _renderedSize.Width > 1 && _renderedSize.Height > 1;
        if (haveRendered && !SizesMatch(target, _renderedSize))
        {
            _liveScale = true;
            base.MeasureOverride(_renderedSize);
            _resizeSettleTimer.Stop();
            _resizeSettleTimer.Start();
            return target;
        }

        // First layout or an unchanged size is measured normally.
        _liveScale = false;
        base.MeasureOverride(target);
        return target;
    }

    /// <summary>
    /// While stretching, content is arranged at the old size and scaled to the new bounds from the
    /// top-left corner. For example, rendered 800x600 and new bounds 1000x600 give ScaleX 1.25 and
    /// ScaleY 1.
    /// </summary>
    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        if (_liveScale && _renderedSize.Width > 1 && _renderedSize.Height > 1 && arrangeBounds.Width > 1 && arrangeBounds.Height > 1)
        {
            base.ArrangeOverride(_renderedSize);
            var sx = arrangeBounds.Width / _renderedSize.Width;
            var sy = arrangeBounds.Height / _renderedSize.Height;
            // An existing ScaleTransform is updated in place rather than replaced on every arrange
            // pass.
            if (ScaleHost.RenderTransform is ScaleTransform st)
            {
                st.ScaleX = sx;
                st.ScaleY = sy;
            }
            else
            {
                ScaleHost.RenderTransformOrigin = new Point(0, 0);
                ScaleHost.RenderTransform = new ScaleTransform(sx, sy);
            }
            return arrangeBounds;
        }

        // Normal arrange: no transform, and any real result of at least one pixel each way becomes
        // the rendered size the next resize will stretch from.
        if (ScaleHost.RenderTransform != null)
        {
            ScaleHost.RenderTransform = null;
        }
        var result = base.ArrangeOverride(arrangeBounds);
        if (result.Width > 1 && result.Height > 1)
        {
            _renderedSize = result;
        }
        return result;
    }

    /// <summary>
    /// Timer callback. It only flags the commit and invalidates measure; the actual layout at the
    /// new size happens in MeasureOverride.
    /// </summary>
    private void CommitRenderedSize()
    {
        _resizeSettleTimer.Stop();
        // Nothing to commit before a first real layout or while the control has no size.
        if (_renderedSize.Width < 1 || ActualWidth < 1 || ActualHeight < 1)
        {
            return;
        }

        _commitPending = true;
        _liveScale = false;
        InvalidateMeasure();
        UpdateContentHeight();
    }

    /// <summary>Stacked minimum height of the chart rows; the delta row adds 128 when visible.</summary>
    private void UpdateContentHeight()
    {
        // While stretching, the layout is frozen at the old size, so the grid height is left alone
        // until the commit.
        if (_liveScale)
        {
            return;
        }

        // The scroll viewer's viewport height is preferred; before it is known the control's own
        // height stands in, and with neither there is nothing to size against.
        var viewport = ChartScroll.ViewportHeight;
        if (viewport < 1)
        {
            viewport = ActualHeight;
        }
        if (viewport < 1)
        {
            return;
        }

        // Base minimum content height in pixels; the delta row's minimum of 128 is added when that
        // row is shown.
        var contentMin = 662d;
        if (DeltaPanel.Visibility == Visibility.Visible)
        {
            contentMin += 128;
        }

        // The grid fills the viewport but never drops below the minimum, so a short viewport
        // scrolls instead of squashing rows. Example: viewport 500 with delta shown gives 790.
        var target = Math.Max(viewport, contentMin);
        // A 0.5 pixel tolerance stops tiny differences from setting Height and starting another
        // layout pass.
        if (double.IsNaN(RootGrid.Height) || Math.Abs(RootGrid.Height - target) > 0.5)
        {
            RootGrid.Height = target;
        }
    }

    private static bool SizesMatch(Size a, Size b) =>
        Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    /// <summary>
    /// Runs at startup and again on every PlotLapFrames call, because Plot.Clear does not reset
    /// these styles and the left gutter must start again from zero for each lap.
    /// </summary>
    private void ConfigureThemes()
    {
        foreach (var w in _allPlots)
        {
            var p = w.Plot;
            p.FigureBackground.Color = ScottPlot.Color.FromHex("#1A1A1E");
            p.DataBackground.Color = ScottPlot.Color.FromHex("#121214");
            p.Axes.Color(ScottPlot.Color.FromHex("#A1A1AA"));
            p.Grid.MajorLineColor = ScottPlot.Color.FromHex("#27272A");
            p.Legend.IsVisible = false;
            p.Axes.Left.Label.Text = string.Empty;
            p.Axes.Bottom.Label.Text = string.Empty;

            // Only the delta plot keeps its x tick labels; every other plot hides them.
            if (w != PlotDelta)
            {
                p.Axes.Bottom.TickLabelStyle.IsVisible = false;
            }

            // Reset the shared left gutter; LabelSteeringSides may widen it per lap.
            p.Axes.Left.MinimumSize = 0;
        }
    }

    /// <summary>
    /// Strips the default ScottPlot mouse and keyboard actions, so only drag-pan and right-drag
    /// zoom remain; the axis rules added in ApplyAxisRules then decide which of those moves are
    /// allowed.
    /// </summary>
    private void ConfigureInteraction()
    {
        foreach (var w in _allPlots)
        {
            w.Menu = null;
            w.UserInputProcessor.DoubleLeftClickBenchmark(false);
            w.UserInputProcessor.RemoveAll<MouseDragZoomRectangle>();
            w.UserInputProcessor.RemoveAll<SingleClickAutoscale>();
            w.UserInputProcessor.RemoveAll<SingleClickContextMenu>();
            // Keyboard autoscale responses are matched by type name and removed, so a key press
            // cannot rescale one plot out of step with the others.
            w.UserInputProcessor.UserActionResponses.RemoveAll(r =>
                r.GetType().Name.Contains("KeyboardAutoscale", StringComparison.Ordinal));

            // Vertical pan and zoom are enabled here, but the LockedVertical rule set in
            // ApplyAxisRules holds every plot's y limits, so in practice only x moves.
            w.UserInputProcessor.LeftClickDragPan(enable: true, horizontal: true, vertical: true);
            w.UserInputProcessor.RightClickDragZoom(enable: true, horizontal: true, vertical: true);
        }
    }

    private void HookSyncEvents()
    {
        // Sync X across every band (owned vertical axes are aligned by a shared left gutter).
        foreach (var w in _allPlots)
        {
            var rm = w.Plot.RenderManager;
            // Each lambda captures its own w, so the handler knows which plot changed.
            rm.AxisLimitsChanged += (s, e) => OnSubplotAxisLimitsChanged(w);
        }

        // Crosshair + the track cursor, anywhere over the synced columns.
        MouseMove += OnChartMouseMove;
    }

    /// <summary>
    /// Copies the source plot's x limits to every other plot and refreshes them; y limits stay per
    /// plot.
    /// </summary>
    private void OnSubplotAxisLimitsChanged(WpfPlot source)
    {
        // The SetLimitsX calls below raise AxisLimitsChanged on the targets; this guard turns
        // those nested calls into no-ops so the sync cannot loop.
        if (_isSyncingAxes)
        {
            return;
        }
        _isSyncingAxes = true;

        try
        {
            var sourceLimits = source.Plot.Axes.GetLimits();
            foreach (var target in _allPlots)
            {
                if (target == source)
                {
                    continue;
                }

                var targetLimits = target.Plot.Axes.GetLimits();
                // Plots already within 1e-6 of the source are skipped to avoid needless refreshes.
                if (Math.Abs(targetLimits.Left - sourceLimits.Left) < 1e-6 &&
                    Math.Abs(targetLimits.Right - sourceLimits.Right) < 1e-6)
                {
                    continue;
                }

                target.Plot.Axes.SetLimitsX(sourceLimits.Left, sourceLimits.Right);
                target.Refresh();
            }
        }
        finally
        {
            _isSyncingAxes = false;
        }
    }

    /// <summary>
    /// Maps the pointer to a data x value through the hovered plot, then drives the crosshairs, the
    /// shared hover position and the hover card from that one value.
    /// </summary>
    private void OnChartMouseMove(object sender, MouseEventArgs e)
    {
        // No plotted range yet, so there is nothing to map the pointer onto.
        if (_xMax <= _xMin)
        {
            return;
        }

        var chartPos = e.GetPosition(this);
        var plot = PlotAt(chartPos);
        if (plot is null)
        {
            return;
        }

        var plotPos = e.GetPosition(plot);
        ShowCrosshairs(plotPos.X);

        // Y is clamped into the plot so GetCoordinates is given a pixel inside the data area; only
        // the x it returns is used.
        var ph = plot.ActualHeight > 1 ? Math.Clamp(plotPos.Y, 0, plot.ActualHeight - 1) : 0;
        var coords = plot.Plot.GetCoordinates((float)plotPos.X, (float)ph);
        // Position as a fraction of the full range, clamped to 0..1. Example: range 0 to 5000 and
        // x 1250 give 0.25.
        var replayFraction = (coords.X - _xMin) / (_xMax - _xMin);
        replayFraction = Math.Clamp(replayFraction, 0, 1);
        // Laps with explicit samples on a metre axis report the spline distance in metres; all
        // others report the lap fraction.
        if (_splineCursor)
        {
            TelemetryChartSyncService.NotifyHoveredSplineMeters(coords.X);
        }
        else
        {
            TelemetryChartSyncService.NotifyHoveredDistance(replayFraction);
        }
        UpdateInputCard(e.GetPosition(HoverLayer), coords.X);
    }

    /// <summary>The synced column hovered at <paramref name="relativeToThis"/>, if any.</summary>
    private WpfPlot? PlotAt(Point relativeToThis)
    {
        // Bands are checked in _allPlots order and the first whose rectangle holds the point wins.
        // Bands under one pixel, such as a collapsed delta panel, are skipped.
        foreach (var plot in _allPlots)
        {
            var band = BandOf(plot);
            if (band.ActualWidth < 1 || band.ActualHeight < 1)
            {
                continue;
            }
            var topLeft = band.TranslatePoint(new Point(0, 0), this);
            var bounds = new Rect(topLeft, new Size(band.ActualWidth, band.ActualHeight));
            if (bounds.Contains(relativeToThis))
            {
                return plot;
            }
        }
        return null;
    }

    /// <summary>The chart grid cell (Speed/…/Delta panel) a plot lives in.</summary>
    private FrameworkElement BandOf(WpfPlot plot)
    {
        // Walks up the visual tree to the element that is a direct child of RootGrid, so hit tests
        // cover the whole row and not just the plot's own area.
        var current = (DependencyObject?)plot;
        while (current != null)
        {
            if (current is FrameworkElement fe && fe.Parent == RootGrid)
            {
                return fe;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        // A plot not found under RootGrid is its own band.
        return plot;
    }

    private void ShowCrosshairs(double x)
    {
        foreach (var line in _crosshairLines)
        {
            var panel = line.Parent as FrameworkElement;
            var height = panel?.ActualHeight ?? 0;
            // A line whose panel has no height, such as the hidden delta row, is collapsed instead
            // of being drawn with zero length.
            if (height <= 0)
            {
                line.Visibility = System.Windows.Visibility.Collapsed;
                continue;
            }
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = height;
            line.Visibility = System.Windows.Visibility.Visible;
        }
    }

    private void HideCrosshairs()
    {
        foreach (var line in _crosshairLines)
        {
            line.Visibility = System.Windows.Visibility.Collapsed;
        }
        HideInputCard();
    }

    /// <summary>
    /// Replots from the cached arguments. It does nothing before the first plot, and the
    /// _replotting flag keeps the cache unchanged while the replay runs.
    /// </summary>
    private void ReplayLastPlot()
    {
        if (_replotting || _lastPrimaryFrames == null)
        {
            return;
        }
        _replotting = true;
        try
        {
            PlotLapFrames(_lastPrimaryFrames, _lastPrimaryLabel, _lastOverlays ?? [], _lastSectorCount, _lastS1Ms, _lastS2Ms, _lastS3Ms, _lastSimulatorId, _lastOfficialLapMs);
        }
        finally
        {
            _replotting = false;
        }
    }

    /// <summary>
    /// Two-lap form: a non-empty secondary lap becomes one overlay in the first palette colour with
    /// inputs and gear on, and missing labels fall back to localized defaults.
    /// </summary>
    public void PlotLapFrames(
        List<TelemetryFrameSlim> primaryLapFrames,
        List<TelemetryFrameSlim>? secondaryLapFrames = null,
        string? primaryLabel = null,
        string? secondaryLabel = null)
    {
        var overlays = new List<LapTraceSeries>();
        if (secondaryLapFrames != null && secondaryLapFrames.Count > 0)
        {
            overlays.Add(new LapTraceSeries(
                secondaryLapFrames,
                secondaryLabel ?? Loc.T("chart.comparison"),
                OverlayColorPalette[0],
                hasDriverInputs: true,
                hasGear: true));
        }
        PlotLapFrames(primaryLapFrames, primaryLabel ?? Loc.T("diary.primaryLap"), overlays);
    }

    /// <summary>
    /// Full replot. Each call clears every plot and rebuilds all series, the delta band, sector
    /// lines, axis rules and hover sources from the given frames; a null overlay list is treated as
    /// empty.
    /// </summary>
    public void PlotLapFrames(
        List<TelemetryFrameSlim> primaryLapFrames,
        string primaryLabel,
        IReadOnlyList<LapTraceSeries> overlays,
        int sectorCount = 3,
        int s1Ms = 0, int s2Ms = 0, int s3Ms = 0,
        string? simulatorId = null,
        int officialLapMs = 0)
    {
        overlays ??= [];
        // Sector counts outside 1..3 are clamped: 5 becomes 3 and 0 becomes 1.
        sectorCount = Math.Clamp(sectorCount, 1, 3);
        if (!_replotting)
        {
            _lastPrimaryFrames = primaryLapFrames;
            _lastPrimaryLabel = primaryLabel;
            _lastOverlays = overlays;
            _lastSectorCount = sectorCount;
            _lastS1Ms = s1Ms;
            _lastS2Ms = s2Ms;
            _lastS3Ms = s3Ms;
            _lastOfficialLapMs = officialLapMs;
            _lastSimulatorId = simulatorId;
        }

        // Axis rules are cleared with the data so last lap's locked limits cannot clamp the new
        // autoscale.
        foreach (var plot in _allPlots)
        {
            plot.Plot.Clear();
            plot.Plot.Axes.Rules.Clear();
        }
        HideCrosshairs();
        _inputSeries.Clear();
        _splineCursor = false;
        // Restores styles and resets the shared left gutter that LabelSteeringSides may have
        // widened for the previous lap.
        ConfigureThemes();

        // PISTA frames carry an exact track-spline distance, so laps are indexed by spline
        // crossings; every other simulator is read on its own observed axis.
        bool exactX = string.Equals(simulatorId, "PISTAMotorsport", StringComparison.OrdinalIgnoreCase)
            || string.Equals(simulatorId, "pista_motorsport", StringComparison.OrdinalIgnoreCase);
        // Stored for AddSeries and AddGearSeries, which choose how to draw backward-stepping x
        // values from it.
        _exactX = exactX;

        // Overlays that cannot give an axis are dropped. On the exact axis each kept overlay must
        // also build a spline crossing index, which is kept for the delta band and the hover card.
        var splines = new Dictionary<LapTraceSeries, SplineCrossingIndex>();
        var accepted = new List<LapTraceSeries>();
        foreach (var overlay in overlays)
        {
            if (exactX)
            {
                if (!SplineCrossingIndex.TryCreate(overlay.Frames, out var crossings))
                {
                    continue;
                }
                splines[overlay] = crossings;
            }
            else if (!TelemetryObservations.TryAxis(overlay.Frames, out _))
            {
                continue;
            }
            accepted.Add(overlay);
        }

        // A null primary list is treated as empty, which then fails the axis check below like any
        // empty lap.
        var primaryFrames = primaryLapFrames ?? [];
        SplineCrossingIndex? primarySplines = null;
        // The primary lap passes the same test as the overlays: a spline index on the exact axis,
        // otherwise a usable observed axis.
        bool primaryOk = exactX
            ? SplineCrossingIndex.TryCreate(primaryFrames, out primarySplines)
            : TelemetryObservations.TryAxis(primaryFrames, out _);

        // Legend and delta band are set before the early return so an empty chart shows no stale
        // entries; the delta visibility is set again once a delta series is known.
        UpdateColorLegend(primaryOk ? primaryLabel : null, accepted);
        SetDeltaVisible(primaryOk && accepted.Count > 0);

        // With no usable trace at all, only a title message is shown.
        if (!primaryOk && accepted.Count == 0)
        {
            PlotSpeed.Plot.Title(Loc.T("analysis.noChartData"), 14);
            RefreshAll();
            return;
        }

        PlotSpeed.Plot.Title(string.Empty);
        PlotDelta.Plot.Title(string.Empty);

        // The x unit comes from the primary lap when it plotted, otherwise from the first accepted
        // overlay; on the exact axis it is always metres.
        var axisFrames = primaryOk ? primaryFrames : accepted[0].Frames;
        var hasMeters = true;
        if (!exactX)
        {
            TelemetryObservations.TryAxis(axisFrames, out hasMeters);
        }
        // The hover reports spline metres only when the axis is metric and the axis lap is
        // explicitly sampled.
        _splineCursor = hasMeters && TelemetryObservations.IsExplicit(axisFrames, exactX);

        // Counts every drawn trace; with two or more, the primary's inputs switch to
        // PrimaryColorHex.
        bool multi = (primaryOk ? 1 : 0) + accepted.Count > 1;
        // Starts from an inverted range so AbsorbX can widen it from the first real trace.
        _xMin = double.PositiveInfinity;
        _xMax = double.NegativeInfinity;

        var primaryXs = primaryOk ? ToXs(primaryFrames, hasMeters) : [];
        if (primaryOk)
        {
            AbsorbX(primaryXs);
        }
        foreach (var overlay in accepted)
        {
            AbsorbX(ToXs(overlay.Frames, hasMeters));
        }

        // A degenerate range gets a width of 1: if every x is 100, the range becomes 100 to 101.
        if (double.IsInfinity(_xMin) || _xMax <= _xMin)
        {
            _xMax = _xMin + 1;
        }

        // Single-trace colours per channel; with several traces every primary channel uses the
        // primary colour.
        var thThrottle = multi ? PrimaryColorHex : "#00E676";
        var thBrake = multi ? PrimaryColorHex : "#FF1744";
        var thSteering = multi ? PrimaryColorHex : "#FFB81C";
        var thGear = multi ? PrimaryColorHex : GearColorHex;
        // Sign convention for steering on this simulator, used both to flip values for the chart
        // and to label the axis ends.
        var steerSide = SteeringConvention.ForSession(simulatorId);

        int minGear = 0, maxGear = 0;
        bool gearSeen = false;
        LapTraceSeries? deltaSeries = null;
        double[]? deltaValues = null;
        SplineCrossingIndex? deltaIndex = null;

        _inputSeries.Clear();
        if (primaryOk)
        {
            // Throttle and brake are scaled from 0..1 to percent; channels missing from a frame
            // become NaN so the line breaks there.
            AddSeries(PlotSpeed, primaryXs, ObservedValues(primaryFrames, LapChannelMask.Speed, f => UnitDisplay.Instance.FromKmh(f.SpeedKmh), exactX), PrimaryColorHex, 2.0f);
            AddSeries(PlotThrottle, primaryXs, ObservedValues(primaryFrames, LapChannelMask.Throttle, f => f.Throttle * 100.0, exactX), thThrottle, 1.8f);
            AddSeries(PlotBrake, primaryXs, ObservedValues(primaryFrames, LapChannelMask.Brake, f => f.Brake * 100.0, exactX), thBrake, 1.8f);
            AddSeries(PlotSteering, primaryXs, ObservedValues(primaryFrames, LapChannelMask.Steering, f => SteeringConvention.ToChart(f.SteeringAngle, steerSide), exactX), thSteering, 1.5f);
            AddGearSeries(PlotGear, primaryXs, primaryFrames, thGear, 1.8f, exactX);

            // Gear range comes only from frames that really report a gear, so unobserved frames do
            // not widen the axis with their placeholder values.
            bool explicitPrimary = TelemetryObservations.IsExplicit(primaryFrames, exactX);
            int[] observedGears = primaryFrames
                .Where(frame => TelemetryObservations.Has(frame, LapChannelMask.Gear, explicitPrimary))
                .Select(f => f.Gear)
                .ToArray();
            if (observedGears.Length > 0)
            {
                minGear = observedGears.Min();
                maxGear = observedGears.Max();
                gearSeen = true;
            }

            // The primary has no delta of its own; it is the reference the other laps are measured
            // against.
            _inputSeries.Add(new InputSeries(primaryLabel, PrimaryColorHex, primaryFrames, hasInputs: true, hasGear: true, delta: null, channels: null, requireObservations: exactX, index: primarySplines));
        }

        foreach (var overlay in accepted)
        {
            var oxs = ToXs(overlay.Frames, hasMeters);
            // Overlays draw thinner when a primary lap is on top, and at full width when an
            // overlay is the reference.
            var lw = primaryOk ? 1.5f : 2.0f;

            if (overlay.HasSpeed)
            {
                AddSeries(PlotSpeed, oxs, ObservedValues(overlay.Frames, LapChannelMask.Speed, f => UnitDisplay.Instance.FromKmh(f.SpeedKmh), exactX), overlay.ColorHex, lw);
            }

            // A delta needs a primary lap to subtract from, so without one every overlay gets
            // none.
            var delta = primaryOk
                ? CalculateDeltaTime(primaryFrames, [.. overlay.Frames], hasMeters, exactX)
                : null;
            SplineCrossingIndex? overlayDeltaIndex;
            splines.TryGetValue(overlay, out overlayDeltaIndex);
            // Only the first overlay with at least one finite delta drives the delta band; later
            // overlays keep their deltas for the hover card only. A delta with no finite values is
            // dropped.
            if (delta is not null && delta.Any(double.IsFinite))
            {
                if (deltaSeries is null)
                {
                    deltaSeries = overlay;
                    deltaValues = delta;
                    deltaIndex = overlayDeltaIndex;
                }
            }
            else
            {
                delta = null;
            }
            // Overlay hover data keeps its own channel filter and its spline index, which stays
            // null off the exact axis.
            _inputSeries.Add(new InputSeries(overlay.Label, overlay.ColorHex, overlay.Frames, overlay.HasDriverInputs, overlay.HasGear, delta, overlay.Channels, exactX, overlayDeltaIndex));

            // Gear range is widened across all laps, so one shared gear axis fits every trace.
            if (overlay.HasGear)
            {
                AddGearSeries(PlotGear, oxs, overlay.Frames, overlay.ColorHex, primaryOk ? 1.2f : 1.8f, exactX);
                bool explicitOverlay = TelemetryObservations.IsExplicit(overlay.Frames, exactX);
                int[] oGears = overlay.Frames
                    .Where(frame => TelemetryObservations.Has(frame, LapChannelMask.Gear, explicitOverlay))
                    .Select(f => f.Gear)
                    .ToArray();
                if (oGears.Length > 0)
                {
                    int oMin = oGears.Min(), oMax = oGears.Max();
                    if (!gearSeen)
                    {
                        minGear = oMin;
                        maxGear = oMax;
                        gearSeen = true;
                    }
                    else
                    {
                        minGear = Math.Min(minGear, oMin);
                        maxGear = Math.Max(maxGear, oMax);
                    }
                }
            }

            // Overlays without driver inputs stop after speed and gear.
            if (!overlay.HasDriverInputs)
            {
                continue;
            }
            var lwi = primaryOk ? 1.2f : 1.8f;
            if (overlay.HasThrottle)
            {
                AddSeries(PlotThrottle, oxs, ObservedValues(overlay.Frames, LapChannelMask.Throttle, f => f.Throttle * 100.0, exactX), overlay.ColorHex, lwi);
            }
            if (overlay.HasBrake)
            {
                AddSeries(PlotBrake, oxs, ObservedValues(overlay.Frames, LapChannelMask.Brake, f => f.Brake * 100.0, exactX), overlay.ColorHex, lwi);
            }
            if (overlay.HasSteering)
            {
                AddSeries(PlotSteering, oxs, ObservedValues(overlay.Frames, LapChannelMask.Steering, f => SteeringConvention.ToChart(f.SteeringAngle, steerSide), exactX), overlay.ColorHex, lwi);
            }
        }

        if (gearSeen)
        {
            ApplyGearAxis(minGear, maxGear);
        }

        // Fixed limits with 5 units of padding around 0..100 percent; RefreshAll leaves these two
        // plots out of autoscaling so the limits stay.
        PlotThrottle.Plot.Axes.SetLimitsY(-5, 105);
        PlotBrake.Plot.Axes.SetLimitsY(-5, 105);

        // Dashed zero line on the steering panel.
        var steerLine = PlotSteering.Plot.Add.HorizontalLine(0);
        steerLine.Color = ScottPlot.Color.FromHex("#3F3F46");
        steerLine.LinePattern = ScottPlot.LinePattern.Dashed;

        // Recomputed from the actual result, since the early estimate only knew an overlay
        // existed, not that it gave a usable delta.
        SetDeltaVisible(primaryOk && deltaSeries is not null);
        if (primaryOk && deltaSeries is not null && deltaValues is not null)
        {
            TxtDeltaTitle.Text = Loc.T("analysis.deltaVs", deltaSeries.Label);
            TxtDeltaHint.Text = Loc.T("analysis.deltaHintLap");
            if (deltaIndex is not null)
            {
                // Break the delta line wherever it has a gap or crosses the spline's start/finish seam.
                int start = 0;
                // Cuts the delta line into runs and draws each one. Example: five points with a
                // spline seam between index 2 and 3 draw [0..2] and [3..4]. The short-circuit on
                // the last index keeps idx + 1 in bounds.
                for (int idx = 0; idx < primaryXs.Length; idx++)
                {
                    if (idx == primaryXs.Length - 1
                        || !double.IsFinite(deltaValues[idx])
                        || !double.IsFinite(deltaValues[idx + 1])
                        || deltaIndex.CrossesDiscontinuity(primaryXs[idx], primaryXs[idx + 1]))
                    {
                        AddSeries(PlotDelta, primaryXs[start..(idx + 1)], deltaValues[start..(idx + 1)], deltaSeries.ColorHex, 2f);
                        start = idx + 1;
                    }
                }
            }
            else
            {
                // Off the exact axis there is no seam, so one AddSeries call draws the whole delta
                // and NaN gaps are split there.
                AddSeries(PlotDelta, primaryXs, deltaValues, deltaSeries.ColorHex, 2f);
            }

            var zeroLine = PlotDelta.Plot.Add.HorizontalLine(0);
            zeroLine.Color = ScottPlot.Color.FromHex("#52525B");
            zeroLine.LinePattern = ScottPlot.LinePattern.Dashed;
        }

        const float cursorLineWidth = 2f;
        var cursorColor = ScottPlot.Color.FromHex("#FFB81C");
        // Sector boundaries come only from the primary lap's clock and sector times.
        var sectorEnds = primaryOk
            ? ResolveSectorEndXs(primaryFrames, hasMeters, sectorCount, s1Ms, s2Ms, s3Ms, exactX, officialLapMs)
            : new List<(double X, string Label)>();
        foreach (var w in _allPlots)
        {
            // Every plot starts showing the full range; the dotted sector lines are added to every
            // plot so they line up across rows.
            w.Plot.Axes.SetLimitsX(_xMin, _xMax);
            foreach (var (dist, label) in sectorEnds)
            {
                var sv = w.Plot.Add.VerticalLine(dist, cursorLineWidth);
                sv.Color = cursorColor;
                sv.LineWidth = 1f;
                sv.LinePattern = ScottPlot.LinePattern.Dotted;
            }
        }

        RefreshAll();
        // Runs after RefreshAll because it reads the steering plot's autoscaled limits.
        LabelSteeringSides(steerSide);
    }

    /// <summary>Labels the steering axis ends as right/left around a zero tick and widens every plot's left gutter to fit.</summary>
    private void LabelSteeringSides(SteeringPositiveSide side)
    {
        var plot = PlotSteering.Plot;
        // When the chart's positive direction is left, the default numeric ticks are used and the
        // gutter stays at the zero set by ConfigureThemes.
        if (side == SteeringPositiveSide.Left)
        {
            plot.Axes.Left.TickGenerator = new NumericAutomatic();
            return;
        }

        // The 0.001 floor keeps the padding above zero when the autoscaled range is flat.
        var limits = plot.Axes.GetLimits();
        var range = Math.Max(limits.Top - limits.Bottom, 0.001);
        // Pad a side the series never reached so both labels have room.
        var pad = range * 0.18;
        // A side the trace never reaches is padded by 18 percent of the range. Example: limits
        // -10..0 give range 10, pad 1.8, so top becomes 1.8.
        var top = limits.Top > 0 ? limits.Top : pad;
        var bottom = limits.Bottom < 0 ? limits.Bottom : -pad;
        if (top != limits.Top || bottom != limits.Bottom)
        {
            // Changed limits are locked again, since ApplyAxisRules captured the old ones in
            // RefreshAll.
            plot.Axes.SetLimitsY(bottom, top);
            ApplyAxisRules(PlotSteering);
        }

        // Side labels sit 12 percent inside each end so they are not clipped. Continuing the
        // example, -10..1.8 gives inset 1.416 and ticks at -8.584, 0 and 0.384.
        var inset = (top - bottom) * 0.12;
        plot.Axes.Left.SetTicks(
            [bottom + inset, 0, top - inset],
            [Loc.T("telemetry.steerRight"), "0", Loc.T("telemetry.steerLeft")]);

        // Every panel for this lap shares the width, so the vertical cursor lines line up.
        var label = plot.Axes.Left.TickLabelStyle;
        using var paint = Paint.NewDisposablePaint();
        // Gutter width is the wider of the two localized side labels plus 18 pixels of room.
        var width = MathF.Max(label.Measure(Loc.T("telemetry.steerLeft"), paint).Size.Width, label.Measure(Loc.T("telemetry.steerRight"), paint).Size.Width) + 18;
        foreach (var other in _allPlots)
        {
            other.Plot.Axes.Left.MinimumSize = width;
        }
        // Steering refreshes first with its new ticks, then the rest with their widened gutters.
        PlotSteering.Refresh();
        foreach (var other in _allPlots)
        {
            if (other != PlotSteering)
            {
                other.Refresh();
            }
        }
    }

    /// <summary>
    /// Distances of the sector boundaries on the chart's x axis.
    /// </summary>
    private static List<(double X, string Label)> ResolveSectorEndXs(
        List<TelemetryFrameSlim> frames, bool hasMeters, int sectorCount,
        int s1Ms, int s2Ms, int s3Ms, bool requireObservations, int officialLapMs)
    {
        // Picks one of three ways to place sector lines: interpolated official splits on the exact
        // axis, nearest clock sample when all sector times are known, or an even split of the
        // lap's distance span.
        var xs = new List<(double, string)>();
        // One sector has no inner boundary, so there is nothing to draw.
        if (frames.Count == 0 || sectorCount < 2)
        {
            return xs;
        }

        var sectorMs = new[] { s1Ms, s2Ms, s3Ms };
        // True only when every sector in use has a positive time; with two sectors s3Ms is
        // ignored.
        bool cumulativeComplete = Enumerable.Range(0, sectorCount).All(i => sectorMs[i] > 0);
        if (requireObservations)
        {
            // The exact path demands complete splits whose sum matches the official lap within 1
            // ms and an observed clock that passes its check; otherwise no lines are drawn rather
            // than misplaced ones.
            long total = sectorMs.Take(sectorCount).Sum(time => (long)time);
            if (!cumulativeComplete
                || officialLapMs <= 0
                || Math.Abs(total - officialLapMs) > 1
                || !TelemetryObservations.ValidObservedClock(frames))
            {
                return xs;
            }

            // Official PISTA split boundaries are cumulative lap clock readings. Interpolate
            // between the two samples that straddle each boundary rather than snapping to a nearby x.
            long elapsed = 0;
            for (int boundary = 0; boundary < sectorCount - 1; boundary++)
            {
                elapsed += sectorMs[boundary];
                // Takes the first pair of frames that both report lap time and spline distance and
                // whose clocks straddle the boundary; a boundary with no such pair is left out.
                for (int i = 0; i + 1 < frames.Count; i++)
                {
                    var a = frames[i];
                    var b = frames[i + 1];
                    if (!TelemetryObservations.Has(a, LapChannelMask.LapTime, true)
                        || !TelemetryObservations.Has(b, LapChannelMask.LapTime, true)
                        || !TelemetryObservations.Has(a, LapChannelMask.LapSplineDistance, true)
                        || !TelemetryObservations.Has(b, LapChannelMask.LapSplineDistance, true)
                        || a.CurrentLapTimeMs < 0
                        || a.CurrentLapTimeMs > elapsed
                        || b.CurrentLapTimeMs < elapsed
                        || b.CurrentLapTimeMs <= a.CurrentLapTimeMs)
                    {
                        continue;
                    }

                    // Linear interpolation of distance by time. Example: boundary 30000 ms, frames
                    // at 29950 ms/1200 m and 30050 ms/1210 m give fraction 0.5 and x 1205 m.
                    double fraction = (double)(elapsed - a.CurrentLapTimeMs) / (b.CurrentLapTimeMs - a.CurrentLapTimeMs);
                    xs.Add((a.DistanceMeters + fraction * (b.DistanceMeters - a.DistanceMeters), $"S{boundary + 1}"));
                    break;
                }
            }
            return xs;
        }

        if (cumulativeComplete)
        {
            // Cumulative sector times, in the same units the clock uses.
            int elapsed = 0;
            for (int s = 0; s < sectorCount - 1; s++)
            {
                elapsed += sectorMs[s];
                long target = elapsed;
                // Snap to the sample whose lap clock is nearest the boundary.
                var frame = frames.OrderBy(f => Math.Abs(f.CurrentLapTimeMs - target)).First();
                // x uses the same unit as ToXs: metres, or percent of lap from DistanceNorm.
                double xv = hasMeters ? frame.DistanceMeters : frame.DistanceNorm * 100.0;
                xs.Add((xv, $"S{s + 1}"));
            }
            return xs;
        }

        // Sectors split the lap's distance span evenly. Example: 0 to 3000 m in three sectors
        // gives lines at 1000 and 2000.
        double lapDist = (hasMeters ? frames.Max(f => f.DistanceMeters) : frames.Max(f => f.DistanceNorm * 100.0))
                       - (hasMeters ? frames.Min(f => f.DistanceMeters) : frames.Min(f => f.DistanceNorm * 100.0));
        double startDist = hasMeters ? frames.Min(f => f.DistanceMeters) : frames.Min(f => f.DistanceNorm * 100.0);
        for (int s = 1; s < sectorCount; s++)
        {
            xs.Add((startDist + lapDist * ((double)s / sectorCount), $"S{s}"));
        }
        return xs;
    }

    /// <summary>
    /// Widens the shared range to cover xs; an empty array leaves it unchanged.
    /// </summary>
    private void AbsorbX(double[] xs)
    {
        if (xs.Length == 0)
        {
            return;
        }
        var lo = xs.Min();
        var hi = xs.Max();
        if (lo < _xMin)
        {
            _xMin = lo;
        }
        if (hi > _xMax)
        {
            _xMax = hi;
        }
    }

    /// <summary>
    /// The legend lists the primary first, then overlays in their given order, and hides when
    /// empty; a null or blank label leaves the primary out.
    /// </summary>
    private void UpdateColorLegend(string? primaryLabel, IReadOnlyList<LapTraceSeries> overlays)
    {
        var items = new List<LapTraceSeries>();
        if (!string.IsNullOrWhiteSpace(primaryLabel))
        {
            // A frameless placeholder series exists only to carry the primary's label and colour
            // to the legend template.
            items.Add(new LapTraceSeries([], primaryLabel!, PrimaryColorHex, hasDriverInputs: true, hasGear: true));
        }
        items.AddRange(overlays);
        ColorLegend.ItemsSource = items;
        ColorLegend.Visibility = items.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>The delta band only exists while there's a second trace to subtract.</summary>
    private void SetDeltaVisible(bool visible)
    {
        DeltaPanel.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // A collapsed panel alone would still hold space, so the row height and minimum go to zero
        // too, and the content height is recomputed with or without the extra 128.
        DeltaRowDef.Height = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        DeltaRowDef.MinHeight = visible ? 128 : 0;
        UpdateContentHeight();
    }

    /// <summary>
    /// Metres, or the normalized lap position times 100, so a non-metric axis runs 0 to 100.
    /// </summary>
    private static double[] ToXs(IReadOnlyList<TelemetryFrameSlim> frames, bool hasMeters) =>
        hasMeters
            ? frames.Select(f => (double)f.DistanceMeters).ToArray()
            : frames.Select(f => f.DistanceNorm * 100.0).ToArray();

    /// <summary>NaN where the channel wasn't observed, so the line breaks instead of
    /// bridging the gap.</summary>
    private static IEnumerable<double> ObservedValues(IReadOnlyList<TelemetryFrameSlim> frames, LapChannelMask channel, Func<TelemetryFrameSlim, double> read, bool requireObservations)
    {
        // Lazily yields one value per frame; whether the frames are explicitly sampled is decided
        // once before the loop.
        bool observed = TelemetryObservations.IsExplicit(frames, requireObservations);
        foreach (var frame in frames)
        {
            yield return TelemetryObservations.Has(frame, channel, observed) ? read(frame) : double.NaN;
        }
    }

    private void AddSeries(WpfPlot plot, double[] xs, IEnumerable<double> ys, string colorHex, float lineWidth)
    {
        // A double[] is used as is; any other sequence is materialized once.
        var yArray = ys as double[] ?? ys.ToArray();
        // Skip empty or mismatched inputs.
        if (xs.Length == 0 || yArray.Length == 0 || xs.Length != yArray.Length)
        {
            return;
        }

        // Non-finite values split the trace into separate runs.
        if (yArray.Any(value => !double.IsFinite(value)))
        {
            // With many runs, one scatter with NaN breaks is cheaper than a series per run.
            if (FiniteRunCount(yArray) > 64)
            {
                var whole = plot.Plot.Add.Scatter(xs, yArray);
                whole.Color = ScottPlot.Color.FromHex(colorHex);
                whole.LineWidth = lineWidth;
                whole.MarkerSize = 2;
                return;
            }

            // Walks past non-finite values, collects each finite run and draws it through a
            // recursive call, which sees only finite values and so takes one of the plain paths
            // below.
            for (int i = 0; i < yArray.Length;)
            {
                while (i < yArray.Length && !double.IsFinite(yArray[i])) { i++; }
                int end = i;
                while (end < yArray.Length && double.IsFinite(yArray[end])) { end++; }
                if (end > i)
                {
                    AddSeries(plot, xs[i..end], yArray[i..end], colorHex, lineWidth);
                }
                i = end;
            }
            return;
        }

        // A single point cannot form a line, so it is drawn as a marker.
        if (yArray.Length == 1)
        {
            var lone = plot.Plot.Add.Scatter(xs, yArray);
            lone.Color = ScottPlot.Color.FromHex(colorHex);
            lone.MarkerSize = 3;
            return;
        }

        // An exact-distance axis that steps backwards can't feed SignalXY, so it is
        // drawn as a plain scatter through its frames.
        if (_exactX && !IsStrictlyIncreasing(xs))
        {
            var direct = plot.Plot.Add.Scatter(xs, yArray);
            direct.Color = ScottPlot.Color.FromHex(colorHex);
            direct.LineWidth = lineWidth;
            direct.MarkerSize = 0;
            return;
        }

        // SignalXY needs strictly increasing x.
        var signalXs = EnsureStrictlyIncreasing(xs);
        // The x array may be a nudged copy, so the plotted positions can differ by up to fractions
        // of a thousandth from the frames.
        var line = plot.Plot.Add.SignalXY(signalXs, yArray);
        line.Color = ScottPlot.Color.FromHex(colorHex);
        line.LineWidth = lineWidth;
        line.MarkerSize = 0;
    }

    /// <summary>True when every x is greater than the one before it.</summary>
    private static bool IsStrictlyIncreasing(double[] xs)
    {
        for (int i = 1; i < xs.Length; i++)
        {
            if (xs[i] <= xs[i - 1])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Returns <paramref name="xs"/> when already strictly increasing, otherwise a nudged copy.</summary>
    private static double[] EnsureStrictlyIncreasing(double[] xs)
    {
        for (int i = 1; i < xs.Length; i++)
        {
            if (xs[i] <= xs[i - 1])
            {
                return CopyStrictlyIncreasing(xs);
            }
        }
        return xs;
    }

    /// <summary>Non-finite positions split a path, so one series per run draws the same shape.</summary>
    private static int FiniteRunCount(IReadOnlyList<double> values)
    {
        // Counts the starts of finite runs. Example: [1, NaN, 2, 3, NaN] has 2 runs.
        int runs = 0;
        bool inside = false;
        foreach (double value in values)
        {
            bool finite = double.IsFinite(value);
            if (finite && !inside)
            {
                runs++;
            }
            inside = finite;
        }
        return runs;
    }

    /// <summary>Copy where each x that doesn't increase is nudged just past its predecessor.</summary>
    private static double[] CopyStrictlyIncreasing(double[] xs)
    {
        // Each value that does not pass its already nudged predecessor becomes that predecessor
        // plus 1e-4. Example: [0, 5, 5, 4] becomes [0, 5, 5.0001, 5.0002].
        var nudged = new double[xs.Length];
        nudged[0] = xs[0];
        for (int j = 1; j < xs.Length; j++)
        {
            nudged[j] = xs[j] > nudged[j - 1] ? xs[j] : nudged[j - 1] + 1e-4;
        }
        return nudged;
    }

    /// <summary>
    /// Autoscales y, locks the limits with ApplyAxisRules and redraws each plot; rules must follow
    /// autoscale because they capture the current y limits.
    /// </summary>
    private void RefreshAll()
    {
        foreach (var w in _allPlots)
        {
            // Throttle, brake and gear keep the fixed y limits set for them in PlotLapFrames and
            // ApplyGearAxis.
            if (w != PlotThrottle && w != PlotBrake && w != PlotGear)
            {
                w.Plot.Axes.AutoScaleY();
            }
            ApplyAxisRules(w);
            w.Refresh();
        }
    }

    /// <summary>
    /// Builds the per-plot navigation rules: y is held at its current limits, and x can span at
    /// most the full range and never leave _xMin.._xMax.
    /// </summary>
    private void ApplyAxisRules(WpfPlot wpfPlot)
    {
        var limits = wpfPlot.Plot.Axes.GetLimits();
        var xRange = _xMax - _xMin;
        if (xRange <= 0)
        {
            xRange = 1;
        }

        // Cleared first so repeated calls do not stack rules that hold old limits.
        wpfPlot.Plot.Axes.Rules.Clear();
        wpfPlot.Plot.Axes.Rules.Add(new LockedVertical(wpfPlot.Plot.Axes.Left, limits.Bottom, limits.Top));
        // The 1e-6 added to the y span keeps the maximum span above the current span, so the rule
        // never shrinks the locked y range.
        wpfPlot.Plot.Axes.Rules.Add(new MaximumSpan(wpfPlot.Plot.Axes.Bottom, wpfPlot.Plot.Axes.Left, xRange, Math.Abs(limits.Top - limits.Bottom) + 1e-6));
        wpfPlot.Plot.Axes.Rules.Add(new MaximumBoundary(wpfPlot.Plot.Axes.Bottom, wpfPlot.Plot.Axes.Left, new AxisLimits(_xMin, _xMax, limits.Bottom, limits.Top)));
    }

    // --- Zoom & Pan UI Controls ---
    private void PanLeft_Click(object sender, RoutedEventArgs e) => PanX(-1, 0.18);

    private void PanRight_Click(object sender, RoutedEventArgs e) => PanX(1, 0.18);

    /// <summary>
    /// Each click scales the visible width by 1.35 out or 1/1.35 in about its centre; pan buttons
    /// move 18 percent of the visible width.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomX(1.35);

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomX(1 / 1.35);

    /// <summary>
    /// Fit resets every plot to the full range.
    /// </summary>
    private void FitLap_Click(object sender, RoutedEventArgs e) => SetSharedX(_xMin, _xMax);

    /// <summary>Plain wheel scrolls the page; Shift+wheel pans along the track.</summary>
    private void OnChartPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Shift the event passes on so the scroll viewer scrolls the page.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || _xMax <= _xMin)
        {
            return;
        }

        e.Handled = true;
        // Wheel up pans toward lower x and wheel down toward higher x, 7 percent of the visible
        // width per notch.
        PanX(e.Delta > 0 ? -1 : 1, 0.07);
    }

    /// <summary>
    /// Zooms about the current centre. Example: a 1000 m window zoomed in becomes about 740.7 m
    /// wide.
    /// </summary>
    private void ZoomX(double factor)
    {
        if (!TryCurrentX(out var left, out var right))
        {
            return;
        }
        var full = _xMax - _xMin;
        var width = (right - left) * factor;
        // Zooming in stops at 4 percent of the full range, and never below 0.001.
        var minWidth = Math.Max(full * 0.04, 0.001);
        if (width < minWidth)
        {
            width = minWidth;
        }
        // A window as wide as the range or wider snaps back to the full range.
        if (width >= full)
        {
            SetSharedX(_xMin, _xMax);
            return;
        }
        var center = (left + right) / 2;
        SetSharedX(center - width / 2, center + width / 2);
    }

    /// <summary>
    /// Shifts the window by a fraction of its own width; SetSharedX keeps it inside the range.
    /// </summary>
    private void PanX(int direction, double fraction)
    {
        if (!TryCurrentX(out var left, out var right))
        {
            return;
        }
        var step = (right - left) * fraction * direction;
        SetSharedX(left + step, right + step);
    }

    /// <summary>
    /// Reads the current window from the speed plot, which stands for all plots because x limits
    /// are kept in sync.
    /// </summary>
    private bool TryCurrentX(out double left, out double right)
    {
        left = _xMin;
        right = _xMax;
        if (_xMax <= _xMin)
        {
            return false;
        }
        // The out values default to the full range, so a false return still leaves them defined.
        var l = PlotSpeed.Plot.Axes.GetLimits();
        left = l.Left;
        right = l.Right;
        return right - left > 1e-6;
    }

    /// <summary>
    /// Applies one x window to every plot, moved back inside _xMin.._xMax with its width kept when
    /// possible.
    /// </summary>
    private void SetSharedX(double left, double right)
    {
        var full = _xMax - _xMin;
        if (full <= 0)
        {
            return;
        }
        // A window within 1e-6 of the full width is taken as the full range.
        if (right - left >= full - 1e-6)
        {
            left = _xMin;
            right = _xMax;
        }
        else
        {
            // Out-of-range windows are shifted back whole. Example: lap 0 to 5000 and window -200
            // to 800 become 0 to 1000.
            if (left < _xMin)
            {
                right += _xMin - left;
                left = _xMin;
            }
            if (right > _xMax)
            {
                left -= right - _xMax;
                right = _xMax;
            }
            left = Math.Max(left, _xMin);
            right = Math.Min(right, _xMax);
        }
        // Every plot is set here directly, so the per-plot sync handler is suppressed.
        _isSyncingAxes = true;
        try
        {
            foreach (var w in _allPlots)
            {
                w.Plot.Axes.SetLimitsX(left, right);
                w.Refresh();
            }
        }
        finally
        {
            _isSyncingAxes = false;
        }
    }

    /// <summary>
    /// Returns, for each primary frame, the primary lap clock minus the secondary lap's clock at
    /// the same distance, in seconds; positive means the primary was slower to reach that point.
    /// </summary>
    private static double[] CalculateDeltaTime(List<TelemetryFrameSlim> primary, List<TelemetryFrameSlim> secondary, bool useMeters, bool requireObservations = false)
    {
        // Explicitly sampled laps go through the shared analysis engine; other laps use
        // the inline distance merge below.
        if (TelemetryObservations.IsExplicit(primary, requireObservations)
            || TelemetryObservations.IsExplicit(secondary, requireObservations))
        {
            // The engine's values are converted to double so both paths give the same array type.
            return [.. TelemetryAnalysisEngine.CalculateDeltaTime(primary, secondary, requireObservations, requireObservations).Select(v => (double)v)];
        }

        // With either lap empty the result is all zeros, one per primary frame.
        if (primary.Count == 0 || secondary.Count == 0)
        {
            return new double[primary.Count];
        }

        var deltas = new double[primary.Count];
        // Index of the secondary segment in use. It only moves forward, so the merge relies on
        // primary distances coming in increasing order.
        int segment = 0;

        for (int i = 0; i < primary.Count; i++)
        {
            var p = primary[i];
            var pDistance = useMeters ? p.DistanceMeters : p.DistanceNorm;
            var pClockSec = p.CurrentLapTimeMs / 1000.0;

            // Moves forward while the next secondary distance is not past the primary's, stopping
            // at the last pair so segment + 1 stays in bounds. The negated comparison also stops
            // on NaN distances.
            while (segment < secondary.Count - 2)
            {
                var nextDistance = useMeters ? secondary[segment + 1].DistanceMeters : secondary[segment + 1].DistanceNorm;
                if (!(nextDistance <= pDistance))
                {
                    break;
                }
                segment++;
            }

            double targetClockSec;
            // Only a secondary lap of one frame fails this test; its single clock is then the
            // target.
            if (segment < secondary.Count - 1)
            {
                var start = secondary[segment];
                var end = secondary[segment + 1];
                var startDistance = useMeters ? start.DistanceMeters : start.DistanceNorm;
                var endDistance = useMeters ? end.DistanceMeters : end.DistanceNorm;
                var startClockSec = start.CurrentLapTimeMs / 1000.0;
                var endClockSec = end.CurrentLapTimeMs / 1000.0;
                var segmentDistance = endDistance - startDistance;
                // Linear interpolation of clock by distance, which also extends past the first or
                // last pair. Example: secondary 100 m at 10.0 s and 200 m at 12.0 s, primary at
                // 150 m and 11.5 s, gives target 11.0 s and delta +0.5 s. A zero-length segment
                // uses its start clock.
                targetClockSec = segmentDistance > 0
                    ? startClockSec + ((pDistance - startDistance) * (endClockSec - startClockSec) / segmentDistance)
                    : startClockSec;
            }
            else
            {
                targetClockSec = secondary[^1].CurrentLapTimeMs / 1000.0;
            }

            deltas[i] = pClockSec - targetClockSec;
        }

        return deltas;
    }

    /// <summary>
    /// Draws gear as a horizontal step line. The x and frame counts must match, or nothing is
    /// drawn.
    /// </summary>
    private void AddGearSeries(WpfPlot plot, double[] xs, IReadOnlyList<TelemetryFrameSlim> frames, string colorHex, float lineWidth, bool requireObservations = false)
    {
        if (frames.Count == 0 || xs.Length != frames.Count)
        {
            return;
        }

        // A single frame is shown as a marker only when its gear was observed.
        if (frames.Count == 1)
        {
            if (TelemetryObservations.Has(frames[0], LapChannelMask.Gear, TelemetryObservations.IsExplicit(frames, requireObservations)))
            {
                var one = plot.Plot.Add.Scatter(xs, new double[] { frames[0].Gear });
                one.Color = ScottPlot.Color.FromHex(colorHex);
                one.MarkerSize = 3;
            }
            return;
        }

        // Explicit samples render gaps honestly (a missing gear is not neutral); legacy
        // transitions keep carrying the prior gear between telemetry updates.
        if (TelemetryObservations.IsExplicit(frames, requireObservations)
            && frames.Any(frame => !TelemetryObservations.Has(frame, LapChannelMask.Gear, true)))
        {
            var ys = frames.Select(f => TelemetryObservations.Has(f, LapChannelMask.Gear, true) ? f.Gear : double.NaN).ToArray();
            // Many gaps use one stepped scatter with NaN breaks instead of a series per run.
            if (FiniteRunCount(ys) > 64)
            {
                var fast = plot.Plot.Add.Scatter(xs, ys);
                fast.Color = ScottPlot.Color.FromHex(colorHex);
                fast.LineWidth = lineWidth;
                fast.MarkerSize = 2;
                fast.ConnectStyle = ScottPlot.ConnectStyle.StepHorizontal;
                return;
            }

            for (int i = 0; i < frames.Count;)
            {
                while (i < frames.Count && !TelemetryObservations.Has(frames[i], LapChannelMask.Gear, true)) { i++; }
                int end = i;
                while (end < frames.Count && TelemetryObservations.Has(frames[end], LapChannelMask.Gear, true)) { end++; }
                if (end > i)
                {
                    // Each run holds only frames that report a gear, so the recursive call passes
                    // the gap check and takes the step path below.
                    AddGearSeries(plot, xs[i..end], [.. frames.Skip(i).Take(end - i)], colorHex, lineWidth, false);
                }
                i = end;
            }
            return;
        }

        // Step vertices, with a new point only where the gear changes. Example: gears 3,3,4,4 at x
        // 0,10,20,30 give points (0,3), (20,4), (30,4).
        var segments = new List<double>(32);
        var gears = new List<double>(32);
        int lastGear = int.MinValue;

        // When the exact axis steps backwards, keep every sample so the path follows the frames.
        bool measured = _exactX && !IsStrictlyIncreasing(xs);

        // On a measured path every frame but the last is kept, and the last is added after the
        // loop, so each frame appears once.
        for (int i = 0; i < frames.Count - (measured ? 1 : 0); i++)
        {
            var gear = frames[i].Gear;
            if (measured || segments.Count == 0 || gear != lastGear)
            {
                segments.Add(xs[i]);
                gears.Add(gear);
                lastGear = gear;
            }
        }

        // The final point carries the last gear to the lap's last x.
        segments.Add(xs[^1]);
        gears.Add(frames[^1].Gear);

        var stepLine = plot.Plot.Add.Scatter(segments.ToArray(), gears.ToArray());
        stepLine.Color = ScottPlot.Color.FromHex(colorHex);
        stepLine.LineWidth = lineWidth;
        stepLine.MarkerSize = 0;
        // Hold each gear until the next sample, then step.
        stepLine.ConnectStyle = ScottPlot.ConnectStyle.StepHorizontal;
    }

    /// <summary>
    /// Sets gear ticks and y limits for the shared gear range; an empty range (max below min)
    /// changes nothing.
    /// </summary>
    private void ApplyGearAxis(int minGear, int maxGear)
    {
        if (maxGear < minGear)
        {
            return;
        }

        var ticks = new NumericManual();
        // Spans over 16 get only end ticks; smaller spans get one tick per gear. The long math and
        // loop counter avoid int overflow at extreme values.
        if (((long)maxGear - minGear) > 16)
        {
            ticks.AddMajor(minGear, FormatGear(minGear));
            ticks.AddMajor(maxGear, FormatGear(maxGear));
        }
        else
        {
            for (long v = minGear; v <= maxGear; v++)
            {
                ticks.AddMajor(v, FormatGear((int)v));
            }
        }
        PlotGear.Plot.Axes.Left.TickGenerator = ticks;
        // Half a gear of margin plus a little more. Example: gears -1..6 give ticks R, N, 1..6 and
        // limits -1.6..6.6.
        const double gearLimitMargin = 0.6;
        PlotGear.Plot.Axes.SetLimitsY(minGear - gearLimitMargin, maxGear + gearLimitMargin);
    }

    /// <summary>
    /// Negative gears show as R and zero as N.
    /// </summary>
    private static string FormatGear(int gear) => gear < 0 ? "R" : gear == 0 ? "N" : gear.ToString();

    /// <summary>
    /// Rebuilds the hover card for x, one block per series that has data there, and places it near
    /// the pointer.
    /// </summary>
    private void UpdateInputCard(Point cursor, double x)
    {
        if (_inputSeries.Count == 0)
        {
            HideInputCard();
            return;
        }

        InputCardBody.Children.Clear();

        // Index every series at the hovered x. Series on the exact spline axis read their
        // own lap clock there, so their delta to the primary lap is exact.
        var primary = _inputSeries[0];
        // Off the spline axis the reference lap's nearest frame index is found once; its deltas
        // and those of other laps are all indexed by this reference lap's frames.
        int hoveredIndex = primary.Index is null ? NearestIndex(primary.Frames, x) : -1;
        // On the spline axis, the reference lap's clock at x is read for exact deltas; null when
        // it has no spline index or x cannot be read.
        double? referenceClock = primary.Index?.TryClock(x, out var c) == true ? c : null;
        foreach (var series in _inputSeries)
        {
            if (series.Frames.Count == 0)
            {
                continue;
            }
            int i;
            double? exactDelta = null;
            if (series.Index is { } spline)
            {
                // A spline series whose crossings do not bracket x is left out of the card.
                if (!spline.TryLocate(x, out int lower, out int upper))
                {
                    continue;
                }
                i = spline.Nearest(x, lower, upper);
                if (series.Delta is not null && referenceClock.HasValue
                    && spline.TryClock(x, out var clock))
                {
                    // Same sign as CalculateDeltaTime: reference clock minus this lap's clock. The
                    // reference itself has no Delta, so it gets no delta row.
                    exactDelta = referenceClock.Value - clock;
                }
            }
            else
            {
                // The reference lap reuses the index found above instead of scanning again.
                i = ReferenceEquals(series, primary) ? hoveredIndex : NearestIndex(series.Frames, x);
            }
            var frame = series.Frames[i];
            InputCardBody.Children.Add(BuildLapBlock(series, frame, hoveredIndex, exactDelta));
        }

        if (InputCardBody.Children.Count == 0)
        {
            HideInputCard();
            return;
        }

        InputCard.Visibility = System.Windows.Visibility.Visible;
        // Measured first so PlaceInputCard knows its size before it is positioned.
        InputCard.Measure(new Size(HoverLayer.ActualWidth, HoverLayer.ActualHeight));
        PlaceInputCard(cursor);
    }

    private void HideInputCard()
    {
        InputCard.Visibility = System.Windows.Visibility.Collapsed;
        InputCardBody.Children.Clear();
    }

    /// <summary>
    /// Puts the card below right of the pointer, flips it to the other side on an edge that would
    /// clip it, and keeps a 4 pixel margin from the top and left.
    /// </summary>
    private void PlaceInputCard(Point cursor)
    {
        var w = InputCard.DesiredSize.Width;
        var h = InputCard.DesiredSize.Height;
        if (w < 1 || h < 1)
        {
            InputCard.UpdateLayout();
            w = InputCard.ActualWidth;
            h = InputCard.ActualHeight;
        }

        // Offsets of 16 and 12 keep the card clear of the pointer.
        double left = cursor.X + 16;
        double top = cursor.Y + 12;
        if (left + w > HoverLayer.ActualWidth)
        {
            left = cursor.X - w - 16;
        }
        if (top + h > HoverLayer.ActualHeight)
        {
            top = cursor.Y - h - 12;
        }
        if (left < 4)
        {
            left = 4;
        }
        if (top < 4)
        {
            top = 4;
        }

        Canvas.SetLeft(InputCard, left);
        Canvas.SetTop(InputCard, top);
    }

    /// <summary>
    /// Builds one card block: the lap label in its colour, then a row for each channel the series
    /// shows at this frame with a finite value, then the delta when there is one.
    /// </summary>
    private UIElement BuildLapBlock(InputSeries series, TelemetryFrameSlim frame, int primaryIndex, double? exactDelta = null)
    {
        var block = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        block.Children.Add(new TextBlock
        {
            Text = series.Label,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 12,
            Foreground = BrushFromHex(series.ColorHex),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 260,
        });

        // Channel ids here must match the ids in the lap's channel filter.
        if (series.Shows("speed", LapChannelMask.Speed, frame) && float.IsFinite(frame.SpeedKmh))
        {
            AddRow(block, Loc.Instance["telemetry.chartSpeed"], UnitDisplay.Instance.FormatSpeed(frame.SpeedKmh));
        }
        if (series.HasInputs)
        {
            if (series.Shows("throttle", LapChannelMask.Throttle, frame) && float.IsFinite(frame.Throttle))
            {
                AddRow(block, Loc.Instance["telemetry.chartThrottle"], $"{frame.Throttle * 100.0:0}%");
            }
            if (series.Shows("brake", LapChannelMask.Brake, frame) && float.IsFinite(frame.Brake))
            {
                AddRow(block, Loc.Instance["telemetry.chartBrake"], $"{frame.Brake * 100.0:0}%");
            }
            if (series.Shows("steering", LapChannelMask.Steering, frame) && float.IsFinite(frame.SteeringAngle))
            {
                AddRow(block, Loc.Instance["telemetry.chartSteering"],
                    $"{SteeringConvention.ToChart(frame.SteeringAngle, SteeringConvention.ForSession(_lastSimulatorId)):0.0}");
            }
        }
        if (series.HasGear && series.Shows("gear", LapChannelMask.Gear, frame))
        {
            AddRow(block, Loc.Instance["telemetry.chartGear"], FormatGear(frame.Gear));
        }
        // Delta to the primary lap at the hovered point.
        var delta = series.Index is not null ? exactDelta
            : series.Delta is not null && primaryIndex >= 0 && primaryIndex < series.Delta.Length
                ? series.Delta[primaryIndex] : null;
        // Positive deltas get an explicit plus sign; negative ones keep their own minus. Example:
        // 0.25 shows as +0.250 s.
        if (delta is not null && double.IsFinite(delta.Value))
        {
            var sign = delta.Value > 0 ? "+" : "";
            AddRow(block, Loc.Instance["telemetry.deltaTitle"], $"{sign}{delta.Value:0.000} s");
        }
        return block;
    }

    /// <summary>
    /// Label and value as one horizontal row; the muted and white brushes are looked up by key in
    /// the application resources.
    /// </summary>
    private static void AddRow(StackPanel panel, string label, string value)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = label + "  ",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("MutedZincBrush"),
        });
        row.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PureOpticalWhiteBrush"),
        });
        panel.Children.Add(row);
    }

    /// <summary>
    /// Linear scan for the frame whose x is nearest; the first minimum wins on ties, and an empty
    /// list returns 0. The axis unit is judged from this list's own frames.
    /// </summary>
    private static int NearestIndex(IReadOnlyList<TelemetryFrameSlim> frames, double x)
    {
        int best = 0;
        double bestDist = double.MaxValue;
        TelemetryObservations.TryAxis(frames, out var hasMeters);
        for (int i = 0; i < frames.Count; i++)
        {
            var fx = hasMeters ? frames[i].DistanceMeters : frames[i].DistanceNorm * 100.0;
            var d = Math.Abs(fx - x);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF need not track it for changes.
    /// </summary>
    private static System.Windows.Media.Brush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Hooks PreviewKeyDown on the host window so Tab reaches the chart while hovered even without
    /// keyboard focus. The same window is not hooked twice, and a previous window is unhooked
    /// first.
    /// </summary>
    private void AttachTabHook()
    {
        _pointerInside = true;
        var w = Window.GetWindow(this);
        if (w is null || ReferenceEquals(w, _tabWindow))
        {
            return;
        }
        if (_tabWindow is not null)
        {
            _tabWindow.PreviewKeyDown -= OnTabWhileHover;
        }
        _tabWindow = w;
        _tabWindow.PreviewKeyDown += OnTabWhileHover;
    }

    /// <summary>
    /// Clears the hover flag and unhooks the window, if any.
    /// </summary>
    private void DetachTabHook()
    {
        _pointerInside = false;
        if (_tabWindow is null)
        {
            return;
        }
        _tabWindow.PreviewKeyDown -= OnTabWhileHover;
        _tabWindow = null;
    }

    /// <summary>
    /// Only Tab while the pointer is inside counts; other keys and other times pass through
    /// untouched.
    /// </summary>
    private void OnTabWhileHover(object sender, KeyEventArgs e)
    {
        if (!_pointerInside || e.Key != Key.Tab)
        {
            return;
        }
        // Only a data context that hosts a lap cursor takes the Tab step; otherwise Tab passes through.
        if (DataContext is ILapCursorHost host)
        {
            // Shift+Tab steps the cursor back one, plain Tab steps forward one, and the key is
            // marked handled so focus does not move.
            var backwards = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            host.StepCursorTab(backwards ? -1 : 1);
            e.Handled = true;
        }
    }
}
