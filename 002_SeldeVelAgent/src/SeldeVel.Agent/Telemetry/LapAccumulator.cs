using System;
using System.Collections.Generic;
using System.Linq;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Coverage;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Accumulates telemetry frames for a single ongoing lap.
/// Use to track running totals (speed, fuel, sector times) within a lap.
/// </summary>
public sealed class LapAccumulator
{
    private float _lastSpeedMs;
    private DateTime _lastSampleTime = DateTime.UtcNow;

    /// <summary>Sum of energy-deploy input (rFactor 2 KersInput) across frames. Avg deploy = EnergyDeploySum / FrameCount.</summary>
    public double EnergyDeploySum { get; private set; }

    // Captured at lap start
    public float LapStartFuel { get; private set; }
    public float LapStartEnergy { get; private set; }
    public float MinEnergy { get; private set; } = 1f;
    public float MaxEnergy { get; private set; }
    public float[] TyreWearAtStart { get; private set; } = new float[4];

    // Running maxes and sums
    public float MaxGLateral { get; private set; }
    public float MaxGBraking { get; private set; }
    public float MaxSpeedKmh { get; private set; }
    public float MaxRpm { get; private set; }
    public double[] TyreTempSum { get; private set; } = new double[4];
    public float[] MaxTyreTemp { get; private set; } = new float[4];
    public float[] MaxBrakeTemp { get; private set; } = new float[4];
    public double ThrottleSum { get; private set; }
    public double BrakeSum { get; private set; }
    public int FrameCount { get; private set; }

    /// <summary>Sector times recorded for this lap.</summary>
    public int[] SectorTimes { get; } = new int[3];

    /// <summary>Sector index seen at the last recorded sector boundary, or -1.</summary>
    public int LastSectorIndex { get; private set; } = -1;

    /// <summary>
    /// True once any accumulated frame carried a live timed-lap clock
    /// (CurrentLapTimeMs &gt; 0).
    /// </summary>
    public bool HasTimedSamples { get; private set; }

    /// <summary>
    /// Seconds spent under the safety car, summed from the live frames.
    /// </summary>
    public double SafetyCarSeconds { get; private set; }

    /// <summary>Seconds elapsed: wall-clock between accumulated samples.</summary>
    public double ElapsedSeconds { get; private set; }

    /// <summary>Distance traveled: the lap spline where the sim reports one, otherwise speed × wall-clock dt.</summary>
    public float DistanceMeters { get; private set; }

    /// <summary>Raw frames for this lap (for persistence). Cleared on reset.</summary>
    public List<TelemetryFrameSlim> Frames { get; } = new();

    /// <summary>
    /// LMU: true if the sim's own invalidation flag was raised at any point in the lap.
    /// </summary>
    public bool LmuSawInvalid { get; private set; }

    /// <summary>
    /// LMU: true if the game counted this lap.
    /// </summary>
    public bool LmuCountedTime { get; private set; }

    /// <summary>
    /// LMU energy accountant: start-of-lap virtual energy, state of charge and
    /// battery charge, latched from the first LMU frame of the lap.
    /// </summary>
    public float LmuVeStart { get; private set; }
    public float LmuSocStart { get; private set; }
    public float LmuBatStart { get; private set; }
    public bool LmuEnergyLatched { get; private set; }

    /// <summary>
    /// LMU player samples: one sample per player frame during the lap.
    /// </summary>
    public List<LmuPlayerSample> LmuSamples { get; } = new();

    #region Track outline capture
    // Captured from valid-lap frames, at most 2000 points.
    public List<float[]> TrackOutline { get; } = new();
    #endregion
    public const float AtRestKmh = 1f;

    /// <summary>
    /// What the accumulated frames supported, OR'd over every accumulated frame.
    /// </summary>
    public LapChannelMask ChannelMask { get; private set; }

    private bool _coverageStartPending;

    public LapCoverageAccumulator Coverage { get; private set; }

    /// <summary>
    /// Installs a coverage accumulator for the given configuration; a new
    /// configuration starts a fresh accumulator that waits for the car to move.
    /// </summary>
    public void ConfigureCoverage(LapCoverageConfig config)
    {
        if (config is null)
        {
            Coverage = null;
            _coverageStartPending = false;
            return;
        }
        if (Coverage is null || !ReferenceEquals(Coverage.Config, config))
        {
            Coverage = new LapCoverageAccumulator(config);
            _coverageStartPending = true;
        }
    }

    private void StartCoverageIfStillAtRest(TelemetryFrame frame)
    {
        if (!_coverageStartPending) return;
        // Starting at first motion is the earliest timing point available here.
        if (frame.SpeedKmh >= AtRestKmh ||
            Frames.Any(item => item.SpeedKmh >= AtRestKmh))
        {
            _coverageStartPending = false;
            return;
        }
        // While the car is still at rest, restart the accumulator on every
        // frame that carries real physics.
        if (frame.AcConditions is null) return;
        Reset(frame);
        _coverageStartPending = true;
    }

    public LapCoverageSummary CompleteCoverage(long? closeQpc = null)
    {
        var coverage = Coverage;
        if (coverage is null || !coverage.IsOpen) return null;
        return coverage.Complete(Math.Max(closeQpc ?? coverage.LastQpc, coverage.LastQpc));
    }

    public void Reset(TelemetryFrame frame)
    {
        LapStartFuel = frame.FuelLiters;
        LapStartEnergy = ElectricEnergy.Charge01(frame);
        MinEnergy = LapStartEnergy;
        MaxEnergy = LapStartEnergy;
        EnergyDeploySum = 0;
        TyreWearAtStart = (float[])frame.TyreWear.Clone();

        TyreTempSum = new double[4];
        MaxTyreTemp = new float[4];
        MaxBrakeTemp = new float[4];
        MaxSpeedKmh = MaxRpm = MaxGBraking = MaxGLateral = 0;
        ThrottleSum = BrakeSum = 0;
        FrameCount = 0;
        HasTimedSamples = false;
        ElapsedSeconds = 0;
        SafetyCarSeconds = 0;
        DistanceMeters = 0;
        _lastSpeedMs = 0;
        _lastSampleTime = DateTime.UtcNow;
        Frames.Clear();
        LmuSamples.Clear();
        LmuSawInvalid = false;
        LmuCountedTime = false;
        LmuEnergyLatched = false;
        ChannelMask = 0;
        Coverage?.Begin(frame.AcConditions?.ObservedQpc ?? 0);
        // The replacement accumulator is opened now.
        _coverageStartPending = false;
        Array.Clear(SectorTimes, 0, SectorTimes.Length);
        LastSectorIndex = -1;
        CaptureLmuStart(frame);
    }

    /// <summary>
    /// Projected track distance only moves forward within a lap; a backwards
    /// jump is the finish-line re-projection, not a lap boundary.
    /// </summary>
    public static float AdvanceOnSpline(float previousMeters, float splineMeters)
    {
        return previousMeters > 0 && splineMeters < previousMeters * 0.5f
            ? previousMeters
            : splineMeters;
    }

    /// <summary>
    /// Adds a frame to the running accumulator.
    /// </summary>
    public void Accumulate(TelemetryFrame frame)
    {
        StartCoverageIfStillAtRest(frame);
        FrameCount++;
        HasTimedSamples |= frame.CurrentLapTimeMs > 0;

        // Without a lap spline, distance is integrated from speed over wall-clock time.
        var speedMs = frame.SpeedKmh / 3.6f;
        var dt = (DateTime.UtcNow - _lastSampleTime).TotalSeconds;
        if (dt > 0.5) dt = 0.5; // cap long gaps between samples

        // LMU: the lap spline resets to zero at each new lap, which the
        // backwards-jump guard would hold at the previous lap's end, so the
        // spline value is taken as is.
        if (frame.SimulatorId == SimulatorId.LeMansUltimate)
            DistanceMeters = frame.DistanceIsLapSpline ? frame.DistanceTraveled : 0;
        else if (frame.DistanceIsLapSpline)
            DistanceMeters = AdvanceOnSpline(DistanceMeters, frame.DistanceTraveled);
        else
            DistanceMeters += ((speedMs + _lastSpeedMs) / 2f) * (float)dt;

        ElapsedSeconds += dt;
        if (frame.IsSafetyCar) SafetyCarSeconds += dt;

        _lastSpeedMs = speedMs;
        _lastSampleTime = DateTime.UtcNow;

        var channels = LapChannelPublisher.Infer(frame);
        ChannelMask |= channels;
        if (Coverage is not null &&
            frame.AcConditions is { } acCoverage)
        {
            var sample = new LapCoverageSample(
                acCoverage.ObservedQpc,
                acCoverage.Sequence,
                acCoverage.SourceEpochId,
                acCoverage.PhysicsAvailable,
                acCoverage.Replay,
                channels);
            Coverage.Observe(ref sample);
        }

        Frames.Add(TelemetryFrameSlim.FromFullFrame(frame, DistanceMeters));

        if (frame.IsValidLap && TrackOutline.Count < 2000 &&
            (frame.CarWorldX != 0 || frame.CarWorldZ != 0))
        {
            // Keep one point per ~5 m.
            if (TrackOutline.Count == 0)
            {
                TrackOutline.Add(new[] { frame.CarWorldX, frame.CarWorldZ });
            }
            else
            {
                var last = TrackOutline[^1];
                var dx = frame.CarWorldX - last[0];
                var dz = frame.CarWorldZ - last[1];
                if (dx * dx + dz * dz >= 25f)
                    TrackOutline.Add(new[] { frame.CarWorldX, frame.CarWorldZ });
            }
        }

        for (int i = 0; i < 4; i++)
        {
            TyreTempSum[i] += frame.TyreTemps[i];
            if (frame.TyreTemps[i] > MaxTyreTemp[i]) MaxTyreTemp[i] = frame.TyreTemps[i];
            if (frame.BrakeTemp[i] > MaxBrakeTemp[i]) MaxBrakeTemp[i] = frame.BrakeTemp[i];
        }

        var gLat = Math.Abs(frame.AccGLateral);
        var gFront = Math.Abs(frame.AccGFrontal);
        if (gLat > MaxGLateral) MaxGLateral = gLat;
        if (gFront > MaxGBraking) MaxGBraking = gFront;
        if (frame.SpeedKmh > MaxSpeedKmh) MaxSpeedKmh = frame.SpeedKmh;
        if (frame.Rpm > MaxRpm) MaxRpm = frame.Rpm;

        ThrottleSum += frame.Throttle;
        BrakeSum += frame.Brake;
        EnergyDeploySum += Math.Clamp(frame.KersInput, 0f, 1f);

        // Single battery→Charge01 pipeline.
        var chargeNow = ElectricEnergy.Charge01(frame);
        if (chargeNow < MinEnergy) MinEnergy = chargeNow;
        if (chargeNow > MaxEnergy) MaxEnergy = chargeNow;

        LatchLmu(frame);
        AcceptSectorTimes(frame);

        // rFactor2: detect sector boundary cross and record time in previous sector
        if (frame.Sector1TimeMs <= 0 && frame.LastSectorTimeMs > 0 &&
            frame.CurrentSectorIndex != LastSectorIndex)
        {
            var transitioningFrom = LastSectorIndex >= 0 ? LastSectorIndex : Math.Max(0, frame.CurrentSectorIndex - 1);
            if (transitioningFrom >= 0 && transitioningFrom < SectorTimes.Length)
                SectorTimes[transitioningFrom] = frame.LastSectorTimeMs;
            LastSectorIndex = frame.CurrentSectorIndex;
        }
    }

    /// <summary>
    /// Copies the sector times the frame reports into <see cref="SectorTimes"/>.
    /// F1 titles only take a sector once the car has moved past it.
    /// </summary>
    private void AcceptSectorTimes(TelemetryFrame frame)
    {
        if (IsF1(frame.SimulatorId))
        {
            if (frame.CurrentSectorIndex >= 1 && frame.Sector1TimeMs > 0)
                SectorTimes[0] = frame.Sector1TimeMs;
            if (frame.CurrentSectorIndex >= 2 && frame.Sector2TimeMs > 0)
                SectorTimes[1] = frame.Sector2TimeMs;
            return;
        }
        // Other sims: take any sector time the frame reports.
        if (frame.Sector1TimeMs > 0) SectorTimes[0] = frame.Sector1TimeMs;
        if (frame.Sector2TimeMs > 0) SectorTimes[1] = frame.Sector2TimeMs;
        if (frame.Sector3TimeMs > 0) SectorTimes[2] = frame.Sector3TimeMs;
    }

    #region LMu lap shape
    // Latches the start-of-lap energy references and the game's lap flags
    // off the LMu frames.

    private void CaptureLmuStart(TelemetryFrame frame)
    {
        var lmu = frame.Lmu;
        if (lmu == null) return;
        LmuVeStart = lmu.VirtualEnergy;
        LmuSocStart = lmu.StateOfCharge;
        LmuBatStart = lmu.BatteryChargeFraction;
        LmuEnergyLatched = true;

        // A lap whose entry frame already carries the flags counts them.
        if (lmu.LapInvalidated) LmuSawInvalid = true;
        if (lmu.CountLapFlag == 2) LmuCountedTime = true;
    }

    private void LatchLmu(TelemetryFrame frame)
    {
        var lmu = frame.Lmu;
        if (lmu == null) return;

        if (lmu.Player != null) LmuSamples.Add(lmu.Player);

        // Game flags: once seen, they hold for the rest of the lap.
        // CountLapFlag == 2 means the game counted the lap.
        if (lmu.LapInvalidated) LmuSawInvalid = true;
        if (lmu.CountLapFlag == 2) LmuCountedTime = true;

        if (!LmuEnergyLatched)
        {
            LmuVeStart = lmu.VirtualEnergy;
            LmuSocStart = lmu.StateOfCharge;
            LmuBatStart = lmu.BatteryChargeFraction;
            LmuEnergyLatched = true;
        }
    }
    #endregion

    private static bool IsF1(SimulatorId id)
        => id is SimulatorId.F123 or SimulatorId.F124 or SimulatorId.F125;
}
