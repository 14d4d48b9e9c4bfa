/*
 * Shows per-wheel tyre temperature, brake temperature and wear for one lap, next to a G-G scatter
 * of its telemetry frames. UpdateLapMetrics is the single entry point. It caches the lap and
 * frames, fills the twelve text blocks and four wear bars when a lap is given, and then redraws
 * the scatter. Unit-change and language-change events replay that call with the cached pair, so
 * the figures and the chart labels follow the current settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using ScottPlot;

namespace SeldeVel.Client.Components
{
    public partial class TyreChassisPanel : UserControl
    {
        /// <summary>
        /// These hold the last arguments given to UpdateLapMetrics, so the event handlers can
        /// replay it. Either may be null.
        /// </summary>
        private SeldeVel.Shared.DTOs.LapDto? _lastLap;
        private System.Collections.Generic.List<SeldeVel.Shared.Telemetry.TelemetryFrameSlim>? _lastFrames;

        /// <summary>
        /// This property is write-only. It binds the header text to the localization indexer, so
        /// the key "x" becomes binding path "[x]" and the label follows language changes.
        /// </summary>
        public string HeaderKey
        {
            set => HeaderLabel.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"[{value}]") { Source = SeldeVel.Client.Localization.Loc.Instance });
        }

        public TyreChassisPanel()
        {
            InitializeComponent();
            // The theme is applied after InitializeComponent because GGChart only exists once the
            // XAML has loaded.
            ConfigureGGPlotTheme();
            // Both handlers replay UpdateLapMetrics with the cached data, which reformats
            // temperatures and wear and re-reads the localized axis labels.
            SeldeVel.Client.Localization.UnitDisplay.Instance.UnitsChanged
                += (_, _) => UpdateLapMetrics(_lastLap, _lastFrames);
            SeldeVel.Client.Localization.Loc.Instance.LanguageChanged
                += (_, _) => UpdateLapMetrics(_lastLap, _lastFrames);
        }

        /// <summary>
        /// The colours match the FigureBackground, DataBackground, Axis and Grid values in
        /// ChartPalette. The axis labels are looked up on every call, so a redraw after a language
        /// change shows the new text.
        /// </summary>
        private void ConfigureGGPlotTheme()
        {
            var plt = GGChart.Plot;
            plt.FigureBackground.Color = Color.FromHex("#1A1A1E");
            plt.DataBackground.Color = Color.FromHex("#121214");
            plt.Axes.Color(Color.FromHex("#A1A1AA"));
            plt.Grid.MajorLineColor = Color.FromHex("#27272A");
            plt.Axes.Bottom.Label.Text = SeldeVel.Client.Localization.Loc.T("telemetry.ggLateral");
            plt.Axes.Left.Label.Text = SeldeVel.Client.Localization.Loc.T("telemetry.ggLongitudinal");
        }

        /// <summary>
        /// The arguments are stored first. Lap figures are written only when lap is non-null; a
        /// null lap leaves the previous text and bars in place, but the plot is still redrawn.
        /// </summary>
        public void UpdateLapMetrics(SeldeVel.Shared.DTOs.LapDto? lap, System.Collections.Generic.List<SeldeVel.Shared.Telemetry.TelemetryFrameSlim>? frames)
        {
            _lastLap = lap;
            _lastFrames = frames;
            if (lap != null)
            {
                TxtTempFL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.AvgTyreTempFL);
                TxtTempFR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.AvgTyreTempFR);
                TxtTempRL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.AvgTyreTempRL);
                TxtTempRR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.AvgTyreTempRR);

                TxtBrakeFL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.MaxBrakeTempFL);
                TxtBrakeFR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.MaxBrakeTempFR);
                TxtBrakeRL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.MaxBrakeTempRL);
                TxtBrakeRR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatTemp(lap.MaxBrakeTempRR);

                TxtWearFL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaFL);
                TxtWearFR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaFR);
                TxtWearRL.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaRL);
                TxtWearRR.Text = SeldeVel.Client.Localization.UnitDisplay.Instance.FormatWear(lap.TyreWearDeltaRR);

                // The largest of the four wear deltas sets the 100% mark, so deltas 2, 4, 1 and 3
                // give bars of 50, 100, 25 and 75.
                float maxWear = System.Math.Max(System.Math.Max(lap.TyreWearDeltaFL, lap.TyreWearDeltaFR), System.Math.Max(lap.TyreWearDeltaRL, lap.TyreWearDeltaRR));
                ProgressWearFL.Value = RelativeWear(lap.TyreWearDeltaFL, maxWear);
                ProgressWearFR.Value = RelativeWear(lap.TyreWearDeltaFR, maxWear);
                ProgressWearRL.Value = RelativeWear(lap.TyreWearDeltaRL, maxWear);
                ProgressWearRR.Value = RelativeWear(lap.TyreWearDeltaRR, maxWear);
            }

            PlotGGDiagram(frames);
        }

        /// <summary>
        /// A maximum at or below 0.0001 yields 0 and avoids a division by zero. The clamp turns a
        /// negative share into 0.
        /// </summary>
        private static double RelativeWear(float wear, float maxWear) =>
            maxWear > 0.0001f ? System.Math.Clamp(wear / maxWear * 100.0, 0.0, 100.0) : 0.0;

        private void PlotGGDiagram(System.Collections.Generic.List<SeldeVel.Shared.Telemetry.TelemetryFrameSlim>? frames)
        {
            var plt = GGChart.Plot;
            // Clearing removes the previous scatter and title so redraws do not stack. The theme
            // is reapplied before anything new is added.
            plt.Clear();
            ConfigureGGPlotTheme();

            // With no frames, the chart shows only a localized no-data title.
            if (frames == null || frames.Count == 0)
            {
                plt.Title(SeldeVel.Client.Localization.Loc.T("telemetry.ggNoData"), 12);
                GGChart.Refresh();
                return;
            }

            // Each frame becomes one point, with lateral G on x and frontal G on y, matching the
            // axis labels.
            var xValues = frames.Select(f => f.AccGLateral).ToArray();
            var yValues = frames.Select(f => f.AccGFrontal).ToArray();

            var scatter = plt.Add.Scatter(xValues, yValues);
            // A line width of zero draws markers only, so the points are not joined in frame
            // order.
            scatter.LineWidth = 0;
            scatter.MarkerSize = 4;
            scatter.Color = Color.FromHex("#00E5FF");

            // Autoscale fits the axes to the new points before the control repaints.
            plt.Axes.AutoScale();
            GGChart.Refresh();
        }
    }
}
