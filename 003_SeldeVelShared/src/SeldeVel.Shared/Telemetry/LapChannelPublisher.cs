/*
 * Works out which lap channels a frame carries. Infer starts from the mask the frame already
 * declares in Published and only ever adds bits to it. Assetto Corsa and ACC, AMS2 and LMU each
 * get a fixed base set plus channels switched on when a value passes a small threshold. F1 23–25
 * add only four checks. Any other simulator returns Published unchanged.
 */
namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Infers which lap channels a frame publishes, purely from its parsed payload sections.
/// </summary>
public static class LapChannelPublisher
{
    public static LapChannelMask Infer(TelemetryFrame frame)
    {
        // Starting from Published keeps any channels the parser declared explicitly.
        var m = frame.Published;
        switch (frame.SimulatorId)
        {
            case Simulators.SimulatorId.AssettoCorsa:
            case Simulators.SimulatorId.AssettoCorsaCompetizione:
                m |= Assetto(frame); break;
            case Simulators.SimulatorId.AMS2:
                m |= Ams2(frame); break;
            case Simulators.SimulatorId.LeMansUltimate:
                m |= Lmu(frame); break;
            default:
                // The default branch covers the F1 titles. Any other simulator id adds nothing.
                if (IsF1(frame.SimulatorId)) m |= F1(frame);
                break;
        }
        return m;
    }

    private static LapChannelMask Assetto(TelemetryFrame f)
    {
        // These channels are assumed published for both Assetto titles whatever the frame's values
        // are.
        var m = LapChannelMask.Fuel | LapChannelMask.BrakeBias | LapChannelMask.PitLimiter |
                LapChannelMask.Tc | LapChannelMask.Abs | LapChannelMask.TyreWear |
                LapChannelMask.TyreInner | LapChannelMask.TyreMiddle | LapChannelMask.TyreOuter |
                LapChannelMask.TyreCore | LapChannelMask.TyrePressure | LapChannelMask.BrakeTemp |
                LapChannelMask.Suspension;
        // The small positive thresholds keep near-zero readings from publishing a channel; for
        // example, Drs at 0.005 does not count.
        if (f.DrsAvailable || f.DrsEnabled || f.Drs > 0.01f) m |= LapChannelMask.Drs;
        if (f.TurboBoost > 0.02f) m |= LapChannelMask.Turbo;
        if (f.KersCharge > 0.01f) m |= LapChannelMask.KersCharge;
        if (f.KersInput > 0.01f) m |= LapChannelMask.KersInput;
        if (f.ErsPowerLevel > 0 || f.ErsRecoveryLevel > 0) m |= LapChannelMask.ErsMode;
        if (f.EngineBrake > 0) m |= LapChannelMask.EngineBrake;
        // The length check guards the index reads. An array with fewer than two entries, or with
        // both of the first two at zero or below, publishes no ride height.
        if (f.RideHeight.Length > 1 && (f.RideHeight[0] > 0f || f.RideHeight[1] > 0f)) m |= LapChannelMask.RideHeight;
        return m;
    }

    private static LapChannelMask Ams2(TelemetryFrame f)
    {
        var m = LapChannelMask.Fuel | LapChannelMask.PitLimiter | LapChannelMask.TyreWear |
                LapChannelMask.TyreInner | LapChannelMask.TyreMiddle | LapChannelMask.TyreOuter |
                LapChannelMask.TyreCore | LapChannelMask.TyrePressure | LapChannelMask.BrakeTemp |
                LapChannelMask.Suspension;
        // A zero setting still publishes ABS or TC; only a negative value leaves them out.
        if (f.Abs >= 0f) m |= LapChannelMask.Abs | LapChannelMask.AbsActive;
        if (f.Tc >= 0f) m |= LapChannelMask.Tc | LapChannelMask.TcActive;
        if (f.BrakeBias > 0f) m |= LapChannelMask.BrakeBias;
        // Unlike the other simulators, AMS2 also counts DrsInstalled.
        if (f.DrsInstalled || f.DrsAvailable || f.DrsEnabled || f.Drs > 0.01f) m |= LapChannelMask.Drs;
        if (f.TurboBoost > 0.02f) m |= LapChannelMask.Turbo;
        // Only the power level is checked here, whereas the Assetto branch also accepts the
        // recovery level.
        if (f.ErsPowerLevel > 0) m |= LapChannelMask.ErsMode;
        if (f.KersCharge > 0.01f) m |= LapChannelMask.KersCharge;
        if (f.KersInput > 0.01f) m |= LapChannelMask.KersInput;
        if (f.RideHeight.Length > 1 && (f.RideHeight[0] > 0f || f.RideHeight[1] > 0f)) m |= LapChannelMask.RideHeight;
        return m;
    }

    private static LapChannelMask Lmu(TelemetryFrame f)
    {
        var m = LapChannelMask.Fuel | LapChannelMask.BrakeBias | LapChannelMask.BrakeBiasRear |
                LapChannelMask.PitLimiter | LapChannelMask.TyreWear | LapChannelMask.TyreCore |
                LapChannelMask.TyrePressure | LapChannelMask.BrakeTemp | LapChannelMask.Suspension;
        // Without an LMU player sample only the base set is returned, so every value-dependent
        // channel is absent.
        var p = f.Lmu?.Player;
        if (p is null) return m;
        // Each adjustable aid is published when its maximum setting is positive.
        if (p.TcMax > 0) m |= LapChannelMask.Tc | LapChannelMask.TcActive;
        if (p.TcSlipMax > 0) m |= LapChannelMask.TcSlip;
        if (p.TcCutMax > 0) m |= LapChannelMask.TcCut;
        if (p.AbsMax > 0) m |= LapChannelMask.Abs | LapChannelMask.AbsActive;
        if (p.FrontAntiSwayMax > 0) m |= LapChannelMask.FrontArb;
        if (p.RearAntiSwayMax > 0) m |= LapChannelMask.RearArb;
        if (p.MotorMapMax > 0) m |= LapChannelMask.MotorMap;
        if (p.MigrationMax > 0) m |= LapChannelMask.Migration;
        if (p.TurboBoost > 0.02f) m |= LapChannelMask.Turbo;
        if (f.Drs > 0.01f || f.DrsEnabled) m |= LapChannelMask.Drs;
        if (p.VirtualEnergy > 0.01f) m |= LapChannelMask.VirtualEnergy;
        if (p.StateOfCharge > 0.01f) m |= LapChannelMask.StateOfCharge;
        if (p.BatteryChargeFraction > 0.01f) m |= LapChannelMask.BatteryFraction;
        if (p.RegenKw > 0.01f) m |= LapChannelMask.Regen;
        if (p.LiftAndCoast > 0) m |= LapChannelMask.LiftCoast;
        // Temperatures must exceed 1 °C, so zeroed readings do not count.
        if (p.WaterTempC > 1f) m |= LapChannelMask.Water;
        if (p.OilTempC > 1f) m |= LapChannelMask.Oil;
        if (p.FrontRideHeight > 0f || p.RearRideHeight > 0f) m |= LapChannelMask.RideHeight;
        // Any one of the three surface readings publishes all three tyre zones together.
        if (p.TyreLeftC0 > 1f || p.TyreCenterC0 > 1f || p.TyreRightC0 > 1f)
            m |= LapChannelMask.TyreInner | LapChannelMask.TyreMiddle | LapChannelMask.TyreOuter;
        if (p.CarcassC0 > 1f) m |= LapChannelMask.TyreCarcass;
        return m;
    }

    private static LapChannelMask F1(TelemetryFrame f)
    {
        // There is no fixed base set for F1. PitLimiter is added only in frames where the limiter
        // is currently on.
        var m = f.Published;
        if (f.MaxFuelLiters > 0f) m |= LapChannelMask.Fuel;
        if (f.BrakeBias > 0f) m |= LapChannelMask.BrakeBias;
        if (f.DrsAvailable || f.DrsEnabled || f.Drs > 0.01f) m |= LapChannelMask.Drs;
        if (f.PitLimiterOn) m |= LapChannelMask.PitLimiter;
        return m;
    }

    /// <summary>
    /// Only F1 23, F1 24 and F1 25 take the F1 branch.
    /// </summary>
    private static bool IsF1(Simulators.SimulatorId id) =>
        id is Simulators.SimulatorId.F123 or Simulators.SimulatorId.F124 or Simulators.SimulatorId.F125;
}
