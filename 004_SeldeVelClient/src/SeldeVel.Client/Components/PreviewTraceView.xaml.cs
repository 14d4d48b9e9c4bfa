/*
 * Holds one lap's frames for a trace preview, together with a label, a colour, and flags saying
 * which traces the lap can draw. The colour hex is parsed once in the constructor into a frozen
 * brush. PreviewTraceView only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.Components;

public sealed class LapTraceSeries
{
    public IReadOnlyList<TelemetryFrameSlim> Frames { get; }
    public string Label { get; }
    public string ColorHex { get; }
    public SolidColorBrush ColorBrush { get; }
    public bool HasDriverInputs { get; }
    public bool HasGear { get; }
    public IReadOnlySet<string>? Channels { get; }

    public LapTraceSeries(IReadOnlyList<TelemetryFrameSlim> frames, string label, string colorHex,
        bool hasDriverInputs = true, bool hasGear = true, IReadOnlySet<string>? channels = null)
    {
        Channels = channels;
        Frames = frames;
        Label = label;
        ColorHex = colorHex;
        HasDriverInputs = hasDriverInputs;
        HasGear = hasGear;
        // Freezing makes the brush read-only, so it can be used from other threads.
        ColorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        ColorBrush.Freeze();
    }

    /// <summary>
    /// A null channel set counts every trace as present; otherwise only listed names count.
    /// HasDriverInputs and HasGear come from the constructor flags instead.
    /// </summary>
    public bool HasSpeed => Channels?.Contains("speed") ?? true;
    public bool HasThrottle => Channels?.Contains("throttle") ?? true;
    public bool HasBrake => Channels?.Contains("brake") ?? true;
    public bool HasSteering => Channels?.Contains("steering") ?? true;
}

public partial class PreviewTraceView : UserControl
{
    public PreviewTraceView()
    {
        InitializeComponent();
    }
}
