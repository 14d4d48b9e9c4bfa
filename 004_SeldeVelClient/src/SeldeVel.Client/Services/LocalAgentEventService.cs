/*
 * Keeps one background loop attached to the Agent's events channel for the life of the process.
 * The loop connects through LocalAgentConnector and reads whole text messages until the socket
 * closes or fails. Each session-available message becomes a SessionAvailable call. After any break
 * the loop waits two seconds and reconnects. Handlers run on the loop's thread-pool thread, not on
 * the caller's.
 */
using System.Net.WebSockets;
using System.Text.Json;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.Services;

/// <summary>
/// Listens on the Agent's "events" channel: raises <see cref="SessionAvailable"/> for each session the
/// Agent uploaded, and <see cref="Reconnected"/> each time the channel comes back after a break.
/// </summary>
public sealed class LocalAgentEventService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions EventJson = new() { PropertyNameCaseInsensitive = true };
    private Task? _loop;

    public event Action<Guid>? SessionAvailable;
    public event Action? Reconnected;

    /// <summary>
    /// Only the first call starts the loop; later calls keep the stored task.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        var token = CancellationToken.None;
        var connectedBefore = false;
        while (true)
        {
            try
            {
                var session = await LocalAgentConnector.ConnectAsync("events", token);
                using var socket = session.Socket;
                // Skipped on the first connect, so Reconnected means the channel came back after a
                // break.
                if (connectedBefore) Reconnected?.Invoke();
                connectedBefore = true;

                // A null from ReceiveTextAsync is the Agent's close frame; leaving here falls
                // through to the delay and a fresh connect.
                while (socket.State == WebSocketState.Open
                       && await LocalAgentConnector.ReceiveTextAsync(socket, token) is { } text)
                {
                    if (TryReadSessionAvailable(text, out var sessionId))
                        SessionAvailable?.Invoke(sessionId);
                }
            }
            catch (Exception)
            {
                // Agent off or restarting: try again shortly.
            }

            await Task.Delay(RetryDelay);
        }
    }

    private static bool TryReadSessionAvailable(string json, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        try
        {
            var message = JsonSerializer.Deserialize<LocalAgentEvent>(json, EventJson);
            if (message?.Type != LocalAgentEvent.SessionAvailableType) return false;
            sessionId = message.SessionId;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
