namespace SeldeVel.Shared.Telemetry.Storage;

/// <param name="Frames">Telemetry frames in lap order.</param>
/// <param name="ChannelMask">Published-channel bitmask for the lap; null when none was reported.</param>
public readonly record struct LapTraceFile(
    List<TelemetryFrameSlim> Frames,
    long? ChannelMask
);
