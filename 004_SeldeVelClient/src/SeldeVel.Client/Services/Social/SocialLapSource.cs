using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Social;

/// <summary>
/// One local source lap to share: its session and position, lap time, telemetry
/// rows, context and the session setups.
/// </summary>
public sealed record SocialLapSource(
    Guid SessionId, int SequenceIndex, int LapNumber, int LapTimeMs,
    IReadOnlyList<LapParquetRow> Rows, SocialLapContext Context,
    IReadOnlyList<SessionSetupEntry> Setups);
