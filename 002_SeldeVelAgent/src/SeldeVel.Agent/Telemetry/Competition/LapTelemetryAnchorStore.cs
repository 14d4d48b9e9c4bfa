using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Keeps an attempt's time anchors in the local telemetry database.</summary>
public sealed class LapTelemetryAnchorStore : IAnchorStore
{
    private readonly LapTelemetryStore _store;

    public LapTelemetryAnchorStore(LapTelemetryStore store) => _store = store ?? throw new ArgumentNullException(nameof(store));

    public Task AppendAsync(AttemptTimeAnchorRecord record) => _store.AppendAttemptTimeAnchorAsync(record);
}
