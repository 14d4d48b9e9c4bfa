/*
 * Draws a small line chart of up to two numeric series directly in OnRender. The two series share
 * one vertical scale: it comes from the finite values of both series, unless the Minimum or
 * Maximum property overrides it. Every registered property carries the AffectsRender option, so
 * changing any of them makes WPF redraw the control. A NaN sample breaks a strand into separate
 * pieces rather than joining across the gap.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SeldeVel.Client.Components;

/// <summary>
/// Compact geometry sparkline. Draws one or two strands on a shared scale,
/// with an optional faint baseline guide.
/// </summary>
public sealed class TelemetrySparkline : FrameworkElement
{
    /// <summary>
    /// Shared registration helper: the AffectsRender option means that assigning a new array or
    /// brush is enough to trigger a repaint.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? defaultValue = null) =>
        DependencyProperty.Register(name, type, typeof(TelemetrySparkline),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValuesProperty = Register(nameof(Values), typeof(double[]));
    public static readonly DependencyProperty SecondValuesProperty = Register(nameof(SecondValues), typeof(double[]));
    public static readonly DependencyProperty StrokeProperty = Register(nameof(Stroke), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty SecondStrokeProperty = Register(nameof(SecondStroke), typeof(Brush), Brushes.White);
    /// <summary>
    /// A null Minimum or Maximum lets that bound come from the data instead.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = Register(nameof(Minimum), typeof(double?));
    public static readonly DependencyProperty MaximumProperty = Register(nameof(Maximum), typeof(double?));
    /// <summary>A single reference value drawn as a faint guide.</summary>
    public static readonly DependencyProperty BaselineValueProperty = Register(nameof(BaselineValue), typeof(double?));
    /// <summary>
    /// The default brush is Transparent, so the guide line is always drawn but stays invisible
    /// until a visible brush is set.
    /// </summary>
    public static readonly DependencyProperty BaselineBrushProperty = Register(nameof(BaselineBrush), typeof(Brush), Brushes.Transparent);

    public double[]? Values { get => (double[]?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    /// <summary>Optional second strand, drawn over the primary on the same scale.</summary>
    public double[]? SecondValues { get => (double[]?)GetValue(SecondValuesProperty); set => SetValue(SecondValuesProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public Brush SecondStroke { get => (Brush)GetValue(SecondStrokeProperty); set => SetValue(SecondStrokeProperty, value); }
    public double? Minimum { get => (double?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double? Maximum { get => (double?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double? BaselineValue { get => (double?)GetValue(BaselineValueProperty); set => SetValue(BaselineValueProperty, value); }
    public Brush BaselineBrush { get => (Brush)GetValue(BaselineBrushProperty); set => SetValue(BaselineBrushProperty, value); }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        double width = ActualWidth;
        double height = ActualHeight;
        // Below 2 pixels there is no room for the 2-pixel top and bottom margins used by YOf.
        if (width < 2 || height < 2) return;

        // A series needs at least two samples, because the x step divides by Length - 1.
        var series = new[] { (Values, Stroke), (SecondValues, SecondStroke) }
            .Where(item => item.Item1 != null && item.Item1.Length > 1)
            .ToArray();
        if (series.Length == 0) return;

        // Scale shared across every plotted series so strands stay comparable
        var all = series.SelectMany(item => item.Item1!).Where(double.IsFinite).ToArray();
        // If every sample is NaN or infinite, nothing is drawn, including the baseline.
        if (all.Length == 0) return;
        double min = Minimum ?? all.Min();
        double max = Maximum ?? all.Max();
        // A flat range is widened to avoid dividing by zero: if all values are 5, the scale
        // becomes 5..6, and the strand sits on the bottom margin.
        if (max - min < 1e-9) max = min + 1;

        double usableHeight = height - 4;
        // Maps a value to a y coordinate with 2-pixel margins and an inverted axis: with height 24
        // and scale 0..10, value 5 gives 2 + 20 * 0.5 = 12, and value 10 gives 2.
        double YOf(double value) => 2 + usableHeight * (1 - (Math.Clamp(value, min, max) - min) / (max - min));

        // Without a BaselineValue, the guide sits on the bottom margin, at the y position of the
        // minimum.
        double baseline = BaselineValue.HasValue ? YOf(BaselineValue.Value) : height - 2;
        context.DrawLine(new Pen(BaselineBrush, 1), new Point(0, baseline), new Point(width, baseline));

        // The second series is drawn after the first, so it paints over it.
        foreach (var (values, stroke) in series)
        {
            double[] points = values!;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                bool started = false;
                for (int i = 0; i < points.Length; i++)
                {
                    // A NaN sample ends the current figure, so the next valid sample starts a new
                    // one and no line crosses the gap; infinite values are not NaN and get clamped
                    // to the edge.
                    if (double.IsNaN(points[i])) { started = false; continue; }
                    double clampedValue = Math.Clamp(points[i], min, max);
                    // Samples are spread evenly across the full width: 5 samples on a width of 100
                    // land at 0, 25, 50, 75 and 100.
                    double clampedX = width * i / (points.Length - 1);
                    var point = new Point(clampedX, YOf(clampedValue));
                    if (!started)
                    {
                        ctx.BeginFigure(point, false, false);
                        started = true;
                    }
                    else ctx.LineTo(point, isStroked: true, isSmoothJoin: true);
                }
            }
            // The geometry and pen are frozen because they are built fresh on every render and
            // never change afterwards.
            geometry.Freeze();

            var pen = new Pen(stroke, 1.5) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            context.DrawGeometry(null, pen, geometry);
        }
    }
}
