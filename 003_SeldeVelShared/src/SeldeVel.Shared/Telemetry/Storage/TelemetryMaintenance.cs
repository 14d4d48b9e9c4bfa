namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>Result of local telemetry artifact maintenance.</summary>
public readonly record struct TelemetryMaintenanceResult(
    int ParquetBackfilled,
    int JsonReleased,
    bool Vacuumed);
