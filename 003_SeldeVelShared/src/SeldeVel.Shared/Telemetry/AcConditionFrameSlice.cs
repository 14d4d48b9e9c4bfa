/*
 * Carries one sample's identity, replay and physics flags, typed signals and gap codes.
 */
namespace SeldeVel.Shared.Telemetry;

public sealed record AcConditionFrameSlice(
    Guid SourceEpochId,
    long Sequence,
    long ObservedQpc,
    bool PhysicsAvailable,
    bool Replay,
    IReadOnlyList<AcTypedConditionSignal> Signals,
    IReadOnlyList<string> Gaps);
