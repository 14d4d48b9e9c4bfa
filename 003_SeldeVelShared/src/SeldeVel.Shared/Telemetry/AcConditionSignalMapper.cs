/*
 * Turns one raw condition sample into a frame slice of typed signals plus gap codes. Map checks
 * the identity fields first. It then adds physics-page signals and static-page signals only when
 * that page's flag is set, and records a gap code for each missing page and for replay.
 * Static-page availability reaches the slice only through its gap code.
 */
namespace SeldeVel.Shared.Telemetry;

public static class AcConditionSignalMapper
{
    public static AcConditionFrameSlice Map(AcConditionRawSample sample)
    {
        // Rejects an empty epoch id, a sequence of zero or below, or a negative observed counter;
        // zero is accepted for ObservedQpc but not for Sequence.
        if (sample.SourceEpochId == Guid.Empty || sample.Sequence <= 0 || sample.ObservedQpc < 0)
        {
            throw new ArgumentException("AC condition source identity is invalid.", nameof(sample));
        }

        var values = new List<AcTypedConditionSignal>();
        List<string> gaps = [];
        // Replay is noted as a gap but does not stop signals from being emitted, so a replay
        // sample with both pages present still yields up to thirteen signals.
        if (sample.Replay) { gaps.Add("ac_replay_observed"); }
        if (sample.PhysicsPageAvailable)
        {
            AddNumber(values, "airTemperature", "ac.physics.airTemp", "celsius", sample.AirTemperatureCelsius);
            AddNumber(values, "trackTemperature", "ac.physics.roadTemp", "celsius", sample.TrackTemperatureCelsius);
            AddNumber(values, "tractionControlMode", "ac.physics.tc", "raw_mode", sample.TractionControlRaw);
            AddNumber(values, "absMode", "ac.physics.abs", "raw_mode", sample.AbsRaw);
            AddBoolean(values, "aiControl", "ac.physics.isAIControlled", sample.AiControlled);
        }
        else
        {
            // With neither page available the slice has no signals and two or three gap codes, in
            // the order replay, physics, static.
            gaps.Add("ac_physics_page_unavailable");
        }
        if (sample.StaticPageAvailable)
        {
            AddNumber(values, "fuelConsumptionRate", "ac.static.aidFuelRate", "multiplier", sample.FuelRateMultiplier);
            AddNumber(values, "tyreWearRate", "ac.static.aidTireRate", "multiplier", sample.TyreWearRateMultiplier);
            AddNumber(values, "mechanicalDamageRate", "ac.static.aidMechanicalDamage", "multiplier", sample.MechanicalDamageMultiplier);
            AddNumber(values, "stabilityControl", "ac.static.aidStabilityControl", "raw", sample.StabilityControlRaw);
            AddBoolean(values, "tyreBlankets", "ac.static.aidAllowTyreBlankets", sample.TyreBlanketsAllowed);
            AddBoolean(values, "autoClutch", "ac.static.aidAutoClutch", sample.AutoClutch);
            AddBoolean(values, "autoBlip", "ac.static.aidAutoBlip", sample.AutoBlip);
            AddBoolean(values, "penalties", "ac.static.penaltiesEnabled", sample.PenaltiesEnabled);
        }
        else
        {
            gaps.Add("ac_static_page_unavailable");
        }
        return new AcConditionFrameSlice(
            sample.SourceEpochId,
            sample.Sequence,
            sample.ObservedQpc,
            sample.PhysicsPageAvailable,
            sample.Replay,
            values,
            gaps);
    }

    private static void AddNumber(
        List<AcTypedConditionSignal> values,
        string id,
        string source,
        string unit,
        float value)
    {
        // NaN and both infinities are skipped with no gap code. For example, an
        // AirTemperatureCelsius of NaN leaves airTemperature out while trackTemperature is still
        // added, so a slice can hold fewer numeric signals than its page offers.
        if (!float.IsFinite(value)) { return; }
        values.Add(new AcTypedConditionSignal(
            id,
            source,
            unit,
            AcSignalValueKind.Number,
            value,
            null,
            AcSignalCoverageKind.ObservedFrameSample));
    }

    private static void AddBoolean(
        List<AcTypedConditionSignal> values,
        string id,
        string source,
        bool value)
    {
        // Booleans are always added, with the fixed unit "boolean"; they fill the boolean slot and
        // leave the numeric slot null, the mirror of AddNumber.
        values.Add(new AcTypedConditionSignal(
            id,
            source,
            "boolean",
            AcSignalValueKind.Boolean,
            null,
            value,
            AcSignalCoverageKind.ObservedFrameSample));
    }
}
