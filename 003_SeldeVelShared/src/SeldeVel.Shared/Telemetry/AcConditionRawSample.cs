/*
 * Holds one raw condition reading as flat fields: identity and counters, flags for which pages
 * were available, and the values that AcConditionSignalMapper turns into typed signals.
 */
namespace SeldeVel.Shared.Telemetry;

public sealed record AcConditionRawSample(
    Guid SourceEpochId,
    long Sequence,
    long ObservedQpc,
    bool PhysicsPageAvailable,
    bool StaticPageAvailable,
    bool Replay,
    float AirTemperatureCelsius,
    float TrackTemperatureCelsius,
    float FuelRateMultiplier,
    float TyreWearRateMultiplier,
    float MechanicalDamageMultiplier,
    float StabilityControlRaw,
    bool TyreBlanketsAllowed,
    bool AutoClutch,
    bool AutoBlip,
    bool PenaltiesEnabled,
    float TractionControlRaw,
    float AbsRaw,
    bool AiControlled);
