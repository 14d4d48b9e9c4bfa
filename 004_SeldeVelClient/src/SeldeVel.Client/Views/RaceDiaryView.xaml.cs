/*
 * Code-behind that keeps the race diary's charts, tyre panel and lap grid column visibility in
 * step with a RaceDiaryViewModel. On each DataContext change it moves its PropertyChanged
 * subscription from the old view model to the new one and refreshes at once. Later property
 * changes go to UpdateCharts for lap data and chart selection. Names listed in
 * LapColumnVisibilityTriggers go to ApplyLapColumnVisibility, and SessionSectorCount reaches both.
 * It also forwards setup radio choices, resets lap sorting and turns Ctrl+wheel into horizontal
 * scrolling of the grids.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using SeldeVel.Client.ViewModels;
using System.ComponentModel;

namespace SeldeVel.Client.Views
{
    public partial class RaceDiaryView : System.Windows.Controls.UserControl
    {
        public RaceDiaryView()
        {
            InitializeComponent();
            DataContextChanged += RaceDiaryView_DataContextChanged;
            // Also applied on Loaded, so the columns match the view model even when the
            // DataContext arrived before the control was loaded.
            Loaded += (_, _) => ApplyLapColumnVisibility();
        }

        private void RaceDiaryView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is RaceDiaryViewModel oldVm)
            {
                // Unsubscribing stops a replaced view model from driving this view, and stops it
                // from holding this view through the handler.
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is RaceDiaryViewModel newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
                // Refreshes immediately, because no PropertyChanged will fire for values the new
                // view model already holds.
                UpdateCharts(newVm);
                ApplyLapColumnVisibility();
            }
        }

        // Any property that changes which lap columns are shown re-applies
        // the column visibility of the lap grids.
        private static readonly System.Collections.Generic.HashSet<string> LapColumnVisibilityTriggers = new()
        {
            nameof(RaceDiaryViewModel.SelectedDetailTabIndex),
            nameof(RaceDiaryViewModel.SessionSectorCount),
            nameof(RaceDiaryViewModel.ShowVueltasColumns),
            nameof(RaceDiaryViewModel.ShowFuelColumns),
            nameof(RaceDiaryViewModel.ShowEnergyColumns),
            nameof(RaceDiaryViewModel.ShowTyreColumns),
            nameof(RaceDiaryViewModel.ShowBrakesColumns),
            nameof(RaceDiaryViewModel.ShowVueltasSector1),
            nameof(RaceDiaryViewModel.ShowVueltasSector2),
            nameof(RaceDiaryViewModel.ShowVueltasSector3),
            nameof(RaceDiaryViewModel.ShowTurboColumn),
            nameof(RaceDiaryViewModel.IsLmuSession),
            nameof(RaceDiaryViewModel.ShowLmuVirtualEnergyColumns),
            nameof(RaceDiaryViewModel.ShowLmuRivalVirtualEnergy),
            nameof(RaceDiaryViewModel.SelectedSession),
        };

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not RaceDiaryViewModel vm)
            {
                return;
            }

            // These properties feed the chart inputs; SelectedLap also feeds the tyre panel
            // refresh inside UpdateCharts.
            if (e.PropertyName == nameof(RaceDiaryViewModel.LoadedLapFrames) ||
                e.PropertyName == nameof(RaceDiaryViewModel.ChartOverlays) ||
                e.PropertyName == nameof(RaceDiaryViewModel.PrimaryChartLap) ||
                e.PropertyName == nameof(RaceDiaryViewModel.SessionSectorCount) ||
                e.PropertyName == nameof(RaceDiaryViewModel.SelectedLap))
            {
                UpdateCharts(vm);
            }

            // A null PropertyName is simply not found in the set. A refresh-all notification
            // therefore does not re-apply column visibility.
            if (LapColumnVisibilityTriggers.Contains(e.PropertyName!))
            {
                ApplyLapColumnVisibility();
            }
        }

        // Shows or hides the lap grid columns by the group each column is tagged with.
        private void ApplyLapColumnVisibility()
        {
            // Returns early before the named grid exists, or when the DataContext is not a
            // RaceDiaryViewModel.
            if (LapsDataGrid is null || DataContext is not RaceDiaryViewModel vm)
            {
                return;
            }

            foreach (DataGridColumn column in LapsDataGrid.Columns)
            {
                // Each column follows the flag of its group. A column tagged "Fuel" follows
                // ShowFuelColumns, while a column with any unlisted group, null included, takes
                // the default arm and stays visible.
                bool visible = LapColumn.GetGroup(column) switch
                {
                    "S1" => vm.ShowVueltasSector1,
                    "S2" => vm.ShowVueltasSector2,
                    "S3" => vm.ShowVueltasSector3,
                    "Vueltas" => vm.ShowVueltasColumns,
                    "Fuel" => vm.ShowFuelColumns,
                    "Energy" => vm.ShowEnergyColumns,
                    "VirtualEnergy" => vm.ShowLmuVirtualEnergyColumns,
                    "StateOfCharge" => vm.ShowLmuStateOfChargeColumns,
                    "BatteryFraction" => vm.ShowLmuBatteryColumns,
                    "Tyre" => vm.ShowTyreColumns,
                    "Brakes" => vm.ShowBrakesColumns,
                    "Turbo" => vm.ShowTurboColumn,
                    _ => true,
                };
                column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            if (LmuActionsColumn != null)
            {
                LmuActionsColumn.Visibility = vm.IsLmuSession ? Visibility.Visible : Visibility.Collapsed;
            }

            if (LmuRivalLapsGrid == null)
            {
                return;
            }

            // Only RivalVirtualEnergy columns of the rival grid are toggled here; its other
            // columns keep whatever visibility they already have.
            foreach (DataGridColumn column in LmuRivalLapsGrid.Columns)
            {
                if (LapColumn.GetGroup(column) == "RivalVirtualEnergy")
                {
                    column.Visibility = vm.ShowLmuRivalVirtualEnergy ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void UpdateCharts(RaceDiaryViewModel vm)
        {
            // Plots only when there is something to draw: primary frames or at least one overlay.
            if (SessionInputsChart != null && (vm.LoadedLapFrames != null || vm.ChartOverlays.Count > 0))
            {
                // Without a primary chart lap, the label falls back to the localized primary-lap
                // text.
                string primaryLabel = vm.PrimaryChartLap != null ? vm.PrimaryChartLap.CompareLabel : Localization.Loc.T("diary.primaryLap");
                var lapS = vm.PrimaryChartLap?.Lap;
                // With no primary lap, the sector and lap times are passed as 0, and the simulator
                // id may be null.
                SessionInputsChart.PlotLapFrames(vm.LoadedLapFrames, primaryLabel, vm.ChartOverlays, vm.SessionSectorCount, lapS?.S1Ms ?? 0, lapS?.S2Ms ?? 0, lapS?.S3Ms ?? 0, vm.SelectedSession?.SimulatorId, lapS?.LapTimeMs ?? 0);
            }

            if (SessionTyrePanel != null && vm.SelectedLap != null)
            {
                // Refreshes the tyre panel from the selected lap whether or not the chart was
                // plotted above.
                SessionTyrePanel.UpdateLapMetrics(vm.SelectedLap.Lap, null);
            }
        }

        private void ShareSetupChoice_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is RaceDiaryViewModel vm &&
                sender is System.Windows.Controls.RadioButton radio &&
                radio.DataContext is SocialLapSetupChoice choice)
            {
                // Stores the checked radio's own setup choice on the social laps model; unchecking
                // makes no call here.
                vm.SocialLaps.SelectedSetupChoice = choice;
            }
        }

        private void ResetLapSort_Click(object sender, RoutedEventArgs e)
            => LapsDataGrid?.Items.SortDescriptions.Clear();

        // Ctrl+wheel pans the lap grids horizontally; plain wheel stays vertical.
        private void DataGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Without Ctrl the event is left unhandled, so normal vertical wheel scrolling
            // proceeds.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            {
                return;
            }

            if (sender is not System.Windows.DependencyObject sourceDo)
            {
                return;
            }

            // The first ScrollViewer found depth-first inside the grid is treated as the grid's
            // scroller.
            var scroller = FindVisualChild<System.Windows.Controls.ScrollViewer>(sourceDo);
            // When the content fits horizontally there is nothing to pan, and the event stays
            // unhandled.
            if (scroller == null || scroller.ExtentWidth <= scroller.ViewportWidth)
            {
                return;
            }

            // A negative Delta (wheel rolled toward the user) scrolls right and a positive Delta
            // scrolls left, one line per event.
            if (e.Delta < 0)
            {
                scroller.LineRight();
            }
            else
            {
                scroller.LineLeft();
            }

            // Handling the event stops the grid from also scrolling vertically.
            e.Handled = true;
        }

        /// <summary>
        /// Pre-order depth-first search: each child is tested before its descendants, so the first
        /// match in that order wins. Returns null when no match exists.
        /// </summary>
        private static T? FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;
                var nested = FindVisualChild<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }
    }
}
