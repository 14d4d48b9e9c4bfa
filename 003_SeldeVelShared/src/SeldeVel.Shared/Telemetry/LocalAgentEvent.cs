/*
 * Defines a typed message whose factory builds a "session-available" event carrying a session id.
 */
using System;

namespace SeldeVel.Shared.Telemetry;

public sealed class LocalAgentEvent
{
    public const string SessionAvailableType = "session-available";

    public string Type { get; init; } = string.Empty;

    public Guid SessionId { get; init; }

    public static LocalAgentEvent SessionAvailable(Guid sessionId) => new()
    {
        Type = SessionAvailableType,
        SessionId = sessionId
    };
}
