using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.Components;

/// <summary>
/// The Diary's "Telemetria y vueltas" tab: the read-only viewer for a rival's lap.
/// Presentation for <see cref="DiarySocialLapsViewModel"/>.
/// </summary>
public partial class DiarySocialLapsPanel : UserControl
{
    private DiarySocialLapsViewModel? _vm;

    public DiarySocialLapsPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops its changes from replotting this panel after the
        // DataContext moves on.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = e.NewValue as DiarySocialLapsViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DiarySocialLapsViewModel.ViewerFrames) or nameof(DiarySocialLapsViewModel.ViewerChannels)
            or nameof(DiarySocialLapsViewModel.IsViewerOpen))
        {
            // Each matching change queues its own deferred replot at Loaded priority.
            // PlotViewerLap rereads the view model, so every queued call draws the latest state.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PlotViewerLap));
        }
    }

    private void PlotViewerLap()
    {
        // When the viewer is closed or has no frames, the chart keeps whatever it last showed.
        if (_vm is not { IsViewerOpen: true, ViewerFrames: { Count: > 0 } frames }) return;
        // Sent channels keep the chart in sent mode: the input curves and the gear lane follow what the lap carried.
        // ViewerChannels null = the client's simulator reading.
        var sentChannels = _vm.ViewerChannels;
        if (sentChannels is not null)
        {
            // An empty channel set plots no series. Input curves need any of throttle, brake or
            // steering, and the gear lane needs "gear".
            var viewerSeries = sentChannels.Count == 0
                ? Array.Empty<LapTraceSeries>()
                : new[]
                {
                    new LapTraceSeries(frames, _vm.ViewerLabel, TelemetryInputsChart.OverlayColorPalette[0],
                        sentChannels.Overlaps(new[] { "throttle", "brake", "steering" }), sentChannels.Contains("gear"), sentChannels),
                };
            ViewerChart.PlotLapFrames(null, _vm.ViewerLabel, viewerSeries);
            return;
        }
        // With no sent channels, the frames are drawn as the primary lap from a copied list.
        ViewerChart.PlotLapFrames(frames.ToList(), _vm.ViewerLabel, Array.Empty<LapTraceSeries>());
    }
}
