/*
 * Read-only access to locally stored sessions: identity and capture metadata, either of which may
 * be null, and the telemetry frames of one lap.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Social;

/// <summary>Reader local de solo lectura.</summary>
public interface ILocalLapReader
{
    Task<SessionIdentity?> IdentityAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<SessionCaptureDto?> CaptureAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A lap is selected by sequence index, lap number and lap time in milliseconds together.
    /// </summary>
    Task<IReadOnlyList<TelemetryFrameSlim>> FramesAsync(
        Guid sessionId,
        int sequenceIndex,
        int lapNumber,
        int lapTimeMs,
        CancellationToken cancellationToken = default);
}
