/*
 * Shows a track map on a canvas. The map is the outline polyline in world X/Z, optionally overlaid
 * with per-segment speed or braking colours taken from telemetry frames, plus a small marker that
 * follows hover positions. SetTrackOutline and SetHeatmapData store their data and call RedrawMap,
 * which also runs on canvas resize and when the heatmap mode changes. RedrawMap clears the canvas
 * and builds the outline, then the heatmap, then a fresh marker, with one uniform scale and
 * 20-pixel padding. The two static hover events from TelemetryChartSyncService move that marker:
 * one by distance in metres, one by normalised lap distance. Each handler recomputes the same
 * world-to-screen mapping that RedrawMap uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using SeldeVel.Client.Services;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Components;

public partial class TrackMapControl : UserControl
{
    /// <summary>
    /// Outline points in world space: index 0 is X and index 1 is Z.
    /// </summary>
    private List<float[]>? _outlinePoints;
    private List<TelemetryFrameSlim>? _heatmapFrames;
    private TrackHeatmapMode _heatmapMode = TrackHeatmapMode.None;
    private bool _requireObservations;
    /// <summary>
    /// Replaced on every redraw and null while the canvas is being rebuilt; both hover handlers
    /// return early while it is null.
    /// </summary>
    private Ellipse? _crosshairMarker;

    public TrackMapControl()
    {
        InitializeComponent();

        // Desuscribe (ignora no suscrito) y re-suscribe: el control se compila UNA vez y se
        // adopta en CADA pestaña. Si una pestaña se pierde un Unloaded mientras la instancia
        // vive en otra (re-adopción), el Loaded se desuscribe/re-suscribe en vez de duplicar
        // el handler.
        TelemetryChartSyncService.HoveredDistanceChanged += OnHoveredDistanceChanged;
        // The events are static, so while they are subscribed they hold a reference to this
        // control; Unloaded is what releases it.
        TelemetryChartSyncService.HoveredSplineMetersChanged += OnHoveredSplineMetersChanged;
        Loaded += (_, _) =>
        {
            TelemetryChartSyncService.HoveredDistanceChanged -= OnHoveredDistanceChanged;
            TelemetryChartSyncService.HoveredSplineMetersChanged -= OnHoveredSplineMetersChanged;
            TelemetryChartSyncService.HoveredDistanceChanged += OnHoveredDistanceChanged;
            TelemetryChartSyncService.HoveredSplineMetersChanged += OnHoveredSplineMetersChanged;
        };
        Unloaded += (_, _) =>
        {
            TelemetryChartSyncService.HoveredDistanceChanged -= OnHoveredDistanceChanged;
            TelemetryChartSyncService.HoveredSplineMetersChanged -= OnHoveredSplineMetersChanged;
        };
    }

    public void SetTrackOutline(List<float[]> points)
    {
        _outlinePoints = points;
        RedrawMap();
    }

    public void SetHeatmapData(List<TelemetryFrameSlim> frames, TrackHeatmapMode mode = TrackHeatmapMode.Speed, bool requireObservations = false)
    {
        _heatmapFrames = frames;
        _heatmapMode = mode;
        _requireObservations = requireObservations;
        // If the index actually changes, the combo's SelectionChanged handler also runs and
        // redraws, so one call can produce two redraws. The cast relies on the enum values
        // matching the combo positions.
        HeatmapModeCombo.SelectedIndex = (int)mode;
        RedrawMap();
    }

    private void TrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawMap();

    private void HeatmapModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 means no heatmap and 1 means speed; any other index, including -1 for no
        // selection, falls through to braking.
        _heatmapMode = HeatmapModeCombo.SelectedIndex switch
        {
            0 => TrackHeatmapMode.None,
            1 => TrackHeatmapMode.Speed,
            _ => TrackHeatmapMode.Braking
        };
        RedrawMap();
    }

    private void RedrawMap()
    {
        TrackCanvas.Children.Clear();
        _crosshairMarker = null;

        // At least three outline points are required to draw the map; with fewer, only the
        // empty-state text shows.
        if (_outlinePoints == null || _outlinePoints.Count < 3)
        {
            EmptyMapText.Visibility = Visibility.Visible;
            return;
        }
        EmptyMapText.Visibility = Visibility.Collapsed;

        double cw = TrackCanvas.ActualWidth;
        double ch = TrackCanvas.ActualHeight;
        // Before layout gives the canvas a size, this returns with no marker, so hover events are
        // ignored until SizeChanged triggers another redraw.
        if (cw <= 0 || ch <= 0) return;

        float minX = _outlinePoints.Min(p => p[0]);
        float maxX = _outlinePoints.Max(p => p[0]);
        float minZ = _outlinePoints.Min(p => p[1]);
        float maxZ = _outlinePoints.Max(p => p[1]);

        // Each range is at least 1 world unit, so a degenerate outline cannot cause a division by
        // zero.
        float rangeX = Math.Max(1f, maxX - minX);
        float rangeZ = Math.Max(1f, maxZ - minZ);

        double padding = 20;
        double drawW = cw - padding * 2;
        double drawH = ch - padding * 2;

        double scaleX = drawW / rangeX;
        double scaleY = drawH / rangeZ;
        // Taking the smaller scale keeps the aspect ratio: on a 440x240 canvas with X range 800
        // and Z range 200, the scales are 0.5 and 1.0, so 0.5 is used and the track fills 400x100
        // from the top-left padding. Screen y grows with world Z, and the map is not centred.
        double scale = Math.Min(scaleX, scaleY);

        Point ToScreen(float wx, float wz) => new(
            padding + (wx - minX) * scale,
            padding + (wz - minZ) * scale);

        // Draw the track outline
        DrawOutline(ToScreen);

        // Draw heatmap if requested
        if (_heatmapMode != TrackHeatmapMode.None && _heatmapFrames != null && _heatmapFrames.Count >= 2)
        {
            // Bounds come from the outline only, so heatmap frames that lie outside it are drawn
            // outside the padded area.
            DrawHeatmap(ToScreen, minX, maxX, minZ, maxZ);
        }

        // Added after the outline and heatmap so the marker is drawn on top of them.
        _crosshairMarker = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = (Brush)Application.Current.Resources["CelesteArgentinaBrush"],
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        TrackCanvas.Children.Add(_crosshairMarker);
    }

    private void DrawOutline(Func<float, float, Point> toScreen)
    {
        var outlineGeometry = new StreamGeometry();
        using (var ctx = outlineGeometry.Open())
        {
            var first = _outlinePoints![0];
            // The figure is left open, so the last point is not joined back to the first.
            ctx.BeginFigure(toScreen(first[0], first[1]), isFilled: false, isClosed: false);
            for (int i = 1; i < _outlinePoints.Count; i++)
            {
                ctx.LineTo(toScreen(_outlinePoints[i][0], _outlinePoints[i][1]), isStroked: true, isSmoothJoin: true);
            }
        }
        outlineGeometry.Freeze();

        var outlinePath = new Path
        {
            Data = outlineGeometry,
            Stroke = (Brush)Application.Current.Resources["CelesteArgentinaBrush"],
            StrokeThickness = 3,
            StrokeLineJoin = PenLineJoin.Round
        };
        TrackCanvas.Children.Add(outlinePath);
    }

    private void DrawHeatmap(Func<float, float, Point> toScreen, float minX, float maxX, float minZ, float maxZ)
    {
        var frames = _heatmapFrames!;
        // Brake is scaled by 100 so both modes share one float scale; the colour range is derived
        // from the data anyway.
        var metrics = _heatmapMode == TrackHeatmapMode.Speed
            ? frames.Select(f => f.SpeedKmh).ToArray()
            : frames.Select(f => f.Brake * 100f).ToArray(); // Braking 0-100%

        bool explicitSamples = TelemetryObservations.IsExplicit(frames, _requireObservations);
        var colorBit = _heatmapMode == TrackHeatmapMode.Speed
            ? LapChannelMask.Speed
            : LapChannelMask.Brake;
        // A sample counts only if TelemetryObservations reports both the coloured channel and the
        // XZ position, and the metric and both coordinates are finite.
        bool Observed(int index) => TelemetryObservations.Has(frames[index], colorBit | LapChannelMask.WorldPositionXZ, explicitSamples)
                                    && float.IsFinite(metrics[index])
                                    && float.IsFinite(frames[index].WorldX)
                                    && float.IsFinite(frames[index].WorldZ);

        var valid = metrics.Where((metric, index) => Observed(index)).ToArray();
        if (valid.Length == 0) return;

        float minMetric = valid.Min();
        // The metric range is at least 1 unit: with observed speeds from 100 to 250, a speed of
        // 175 gives t = 0.5.
        float maxMetric = Math.Max(minMetric + 1f, valid.Max());
        float rangeMetric = maxMetric - minMetric;

        for (int i = 0; i < frames.Count - 1; i++)
        {
            var f1 = frames[i];
            var f2 = frames[i + 1];

            // A segment is drawn only when both of its ends are observed, so gaps in the data
            // leave gaps in the heatmap.
            if (!Observed(i) || !Observed(i + 1)) continue;

            // Each segment takes the colour of its starting frame's value.
            float t = (metrics[i] - minMetric) / rangeMetric;
            var color = HeatmapColor(t);

            var start = toScreen(f1.WorldX, f1.WorldZ);
            var end = toScreen(f2.WorldX, f2.WorldZ);

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(start, isFilled: false, isClosed: false);
                ctx.LineTo(end, isStroked: true, isSmoothJoin: true);
            }
            geometry.Freeze();

            // One Path per segment lets each segment carry its own brush.
            var path = new Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 4,
                StrokeLineJoin = PenLineJoin.Round
            };
            TrackCanvas.Children.Add(path);
        }
    }

    private static Color HeatmapColor(float t)
    {
        // Three linear bands: t = 0 gives (0, 0, 255), just below 0.33 approaches (0, 229, 0), 0.5
        // gives (131, 178, 0), 0.66 gives (255, 129, 0), and 1 gives (255, 0, 0).
        t = Math.Clamp(t, 0f, 1f);
        // Blue -> Green -> Orange -> Red
        if (t < 0.33f)
        {
            float pct = t / 0.33f;
            return Color.FromRgb(0, (byte)(229 * pct), (byte)(255 - (byte)(255 * pct)));
        }
        if (t < 0.66f)
        {
            float pct = (t - 0.33f) / 0.33f;
            return Color.FromRgb((byte)(255 * pct), (byte)(229 - (byte)(100 * pct)), 0);
        }
        float finalPct = (t - 0.66f) / 0.34f;
        return Color.FromRgb(255, (byte)(129 - (byte)(129 * finalPct)), 0);
    }

    /// <summary>Posiciona el marcador en el frame más cercano a la distancia en metros recibida.</summary>
    private void OnHoveredSplineMetersChanged(double meters) => Dispatcher.Invoke(() =>
    {
        // Dispatcher.Invoke runs this on the UI thread and blocks the caller until it finishes.
        // The marker is hidden first, so every early return leaves it hidden.
        if (_crosshairMarker is null) return;
        _crosshairMarker.Visibility = Visibility.Collapsed;
        // Metres outside the distances of the first and last frames hide the marker, as do too few
        // outline points or frames that fail TelemetryObservations.TryAxis.
        if (!double.IsFinite(meters) || _outlinePoints is null || _outlinePoints.Count < 2
            || _heatmapFrames is not { Count: > 0 } frames
            || !TelemetryObservations.TryAxis(frames, out _, true)
            || meters < frames[0].DistanceMeters || meters > frames[^1].DistanceMeters)
            return;
        // MinBy picks the frame closest in distance; on a tie, the earlier frame wins.
        var frame = frames.MinBy(value => Math.Abs(value.DistanceMeters - meters));
        if (!TelemetryObservations.Has(frame, LapChannelMask.WorldPositionXZ, true)
            || !float.IsFinite(frame.WorldX) || !float.IsFinite(frame.WorldZ))
            return;
        float minX = _outlinePoints.Min(point => point[0]);
        float maxX = _outlinePoints.Max(point => point[0]);
        float minZ = _outlinePoints.Min(point => point[1]);
        float maxZ = _outlinePoints.Max(point => point[1]);
        // Repeats the RedrawMap mapping, where 40 is twice the 20-pixel padding. For example, with
        // an X offset of 100 and scale 0.5, the marker's left edge is 20 + 50 - 5 = 65;
        // subtracting 5 centres the 10-pixel marker.
        double scale = Math.Min((TrackCanvas.ActualWidth - 40) / Math.Max(1f, maxX - minX), (TrackCanvas.ActualHeight - 40) / Math.Max(1f, maxZ - minZ));
        _crosshairMarker.Visibility = Visibility.Visible;
        Canvas.SetLeft(_crosshairMarker, 20 + (frame.WorldX - minX) * scale - 5);
        Canvas.SetTop(_crosshairMarker, 20 + (frame.WorldZ - minZ) * scale - 5);
    });

    private void OnHoveredDistanceChanged(double distanceNorm) => Dispatcher.Invoke(() =>
    {
        if (_crosshairMarker is null || _outlinePoints is null || _outlinePoints.Count < 2) return;
        // When observations are required or the frames are explicit, this normalised path hides
        // the marker and leaves positioning to the metres handler.
        if (_requireObservations
            || _heatmapFrames is { } frames
            && TelemetryObservations.IsExplicit(frames, false))
        {
            _crosshairMarker.Visibility = Visibility.Collapsed;
            return;
        }

        Point? point;
        if (_heatmapFrames is { Count: > 1 } heatmapFrames)
        {
            var index = 0;
            // Takes the last frame whose DistanceNorm does not exceed the value: with norms 0,
            // 0.25, 0.5, 0.75, 1 and value 0.6, the scan stops at 0.75 and picks index 2. The last
            // frame is never chosen, and a value below the first norm, or NaN, gives index 0.
            for (var candidate = 0; candidate < heatmapFrames.Count - 1; candidate++)
            {
                if (!(heatmapFrames[candidate].DistanceNorm <= distanceNorm)) break;
                index = candidate;
            }
            var frame = heatmapFrames[index];
            double mapWidth = TrackCanvas.ActualWidth;
            double mapHeight = TrackCanvas.ActualHeight;
            float minMapX = _outlinePoints.Min(p => p[0]);
            float maxMapX = _outlinePoints.Max(p => p[0]);
            float minMapZ = _outlinePoints.Min(p => p[1]);
            float maxMapZ = _outlinePoints.Max(p => p[1]);
            float rangeX = Math.Max(1f, maxMapX - minMapX);
            float rangeZ = Math.Max(1f, maxMapZ - minMapZ);
            double padding = 20;
            double scale = Math.Min(
                (mapWidth - padding * 2) / rangeX,
                (mapHeight - padding * 2) / rangeZ);
            point = new Point(
                padding + (frame.WorldX - minMapX) * scale,
                padding + (frame.WorldZ - minMapZ) * scale);
        }
        else
        {
            // Without frames, the marker interpolates along the outline and expects a value from 0
            // to 1: with 5 points and 0.6, tx is 2.4, so it moves 40% of the way from point 2 to
            // point 3. A value of 1 gives idx1 = idx2 = 4 and frac 0.
            double tx = distanceNorm * (_outlinePoints.Count - 1);
            int idx1 = (int)tx;
            int idx2 = Math.Min(idx1 + 1, _outlinePoints.Count - 1);
            double frac = tx - idx1;
            float worldX = _outlinePoints[idx1][0] + (float)frac * (_outlinePoints[idx2][0] - _outlinePoints[idx1][0]);
            float worldZ = _outlinePoints[idx1][1] + (float)frac * (_outlinePoints[idx2][1] - _outlinePoints[idx1][1]);
            double mapWidth = TrackCanvas.ActualWidth;
            double mapHeight = TrackCanvas.ActualHeight;
            float minMapX = _outlinePoints.Min(p => p[0]);
            float maxMapX = _outlinePoints.Max(p => p[0]);
            float minMapZ = _outlinePoints.Min(p => p[1]);
            float maxMapZ = _outlinePoints.Max(p => p[1]);
            float rangeX = Math.Max(1f, maxMapX - minMapX);
            float rangeZ = Math.Max(1f, maxMapZ - minMapZ);
            double padding = 20;
            double scale = Math.Min(
                (mapWidth - padding * 2) / rangeX,
                (mapHeight - padding * 2) / rangeZ);
            point = new Point(
                padding + (worldX - minMapX) * scale,
                padding + (worldZ - minMapZ) * scale);
        }
        if (point is Point pos)
        {
            _crosshairMarker.Visibility = Visibility.Visible;
            // Offsetting by 5 centres the 10-pixel marker on the computed point.
            Canvas.SetLeft(_crosshairMarker, pos.X - 5);
            Canvas.SetTop(_crosshairMarker, pos.Y - 5);
        }
    });
}
