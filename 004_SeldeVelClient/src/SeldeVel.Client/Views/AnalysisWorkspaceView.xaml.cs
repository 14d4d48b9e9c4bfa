/*
 * Keeps the workspace chart in step with its view model. It subscribes to the current
 * AnalysisWorkspaceViewModel and redraws the primary lap and its overlays whenever the frames, the
 * overlays or the primary lap change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SeldeVel.Client.Components;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Views;

/// <summary>Workspace: gráfico da volta principal com N voltas overlay.</summary>
public partial class AnalysisWorkspaceView : UserControl
{
    private AnalysisWorkspaceViewModel? _vm;

    public AnalysisWorkspaceView()
    {
        InitializeComponent();
        // Both events hook, since the data context may be set before or after loading; HookVm
        // detaches the previous subscription first, so hooking the same view model twice leaves
        // one handler.
        DataContextChanged += (_, _) => HookVm();
        Loaded += (_, _) => HookVm();
    }

    private void HookVm()
    {
        if (DataContext is not AnalysisWorkspaceViewModel vm)
        {
            return;
        }

        if (_vm is not null)
        {
            _vm.PropertyChanged -= VmOnPropertyChanged;
        }

        _vm = vm;
        _vm.PropertyChanged += VmOnPropertyChanged;
        UpdateCharts(vm);
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AnalysisWorkspaceViewModel vm)
        {
            return;
        }

        // Other property changes are ignored, so unrelated updates do not redraw the chart.
        if (e.PropertyName is nameof(AnalysisWorkspaceViewModel.PrimaryFrames)
            or nameof(AnalysisWorkspaceViewModel.ChartOverlays)
            or nameof(AnalysisWorkspaceViewModel.PrimaryLap))
        {
            UpdateCharts(vm);
        }
    }

    private void UpdateCharts(AnalysisWorkspaceViewModel vm)
    {
        // Lap 7 is labeled "L7"; with no primary lap the series is named "Principal".
        var primaryName = vm.PrimaryLap is not null
            ? $"L{vm.PrimaryLap.LapNumber}"
            : "Principal";

        var overlays = vm.ChartOverlays;
        var primaryLap = vm.PrimaryLap;
        var summary = vm.SelectedSession as SessionSummaryDto;
        // Both spellings of the simulator id are matched, ignoring case.
        var isPista = string.Equals(summary?.SimulatorId, "PISTAMotorsport", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(summary?.SimulatorId, "pista_motorsport", StringComparison.OrdinalIgnoreCase);

        WorkspaceChart.PlotLapFrames(
            vm.PrimaryFrames,
            primaryName,
            overlays,
            sectorCount: 3,
            s1Ms: isPista ? primaryLap?.S1Ms ?? 0 : 0,
            s2Ms: isPista ? primaryLap?.S2Ms ?? 0 : 0,
            s3Ms: isPista ? primaryLap?.S3Ms ?? 0 : 0,
            simulatorId: summary?.SimulatorId,
            officialLapMs: isPista ? primaryLap?.LapTimeMs ?? 0 : 0);
    }
}
