namespace SeldeVel.Shared.Telemetry;

/// <summary>One typed AC condition reading in a frame slice: a number or a boolean, with its source and unit.</summary>
public sealed record AcTypedConditionSignal(
    string ConditionId,
    string Source,
    string Unit,
    AcSignalValueKind ValueKind,
    double? NumberValue,
    bool? BooleanValue,
    AcSignalCoverageKind Coverage);
