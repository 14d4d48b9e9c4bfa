/*
 * Presents a separate simulator id on top of AcProvider. Connect and disconnect are forwarded to
 * the inner provider, and each frame it reads is relabelled with this provider's SimulatorId.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SeldeVel.Agent.Telemetry;
using SeldeVel.Agent.Telemetry.Providers.Ac;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Acc;

/// <summary>
/// Assetto Corsa Competizione provider. Reuses the AC shared-memory layout.
/// </summary>
public sealed class AccProvider : ISimulatorProvider
{
    private readonly AcProvider _inner;
    public SimulatorId SimulatorId => SimulatorId.AssettoCorsaCompetizione;

    public AccProvider()
    {
        _inner = new AcProvider();
    }

    public AccProvider(Microsoft.Extensions.Logging.ILogger<AcProvider> logger)
    {
        _inner = new AcProvider(logger);
    }
    public bool TryConnect() => _inner.TryConnect();
    public void Disconnect() => _inner.Disconnect();

    public TelemetryFrame? ReadFrame()
    {
        var f = _inner.ReadFrame();
        // Overwrites the id on the frame that the inner provider returned; a null frame passes
        // through unchanged.
        if (f is not null) f.SimulatorId = SimulatorId.AssettoCorsaCompetizione;
        return f;
    }
}
