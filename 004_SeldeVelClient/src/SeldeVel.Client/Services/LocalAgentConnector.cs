using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>An open channel socket to the local Agent, after its hello matched the published endpoint.</summary>
public sealed record LocalAgentSession(ClientWebSocket Socket, AgentHello Hello);

/// <summary>
/// Opens a channel ("telemetry" or "events") of the Agent's local WebSocket: finds the live endpoint in
/// agent-endpoint.json of the data directory, connects with the seldevel.agent.v1 subprotocol and checks
/// that the first frame, the hello, names the same Agent process, channel and root.
/// </summary>
public static class LocalAgentConnector
{
    private static readonly JsonSerializerOptions HelloJson = new(JsonSerializerDefaults.Web);

    public static async Task<LocalAgentSession> ConnectAsync(string channel, CancellationToken cancellationToken)
    {
        var root = LocalAppSettings.DirectoryPath;
        var inspection = AgentEndpointStateFile.Inspect(root);
        if (!inspection.IsUsable || inspection.State is not { ActivePort: { } port } state)
            throw new InvalidOperationException($"No live Agent endpoint ({inspection.Result}).");

        var socket = new ClientWebSocket();
        try
        {
            socket.Options.AddSubProtocol(AgentLocalProtocol.SubProtocol);
            var uri = new Uri($"ws://localhost:{port}{AgentLocalProtocol.PathForChannel(channel)}");
            await socket.ConnectAsync(uri, cancellationToken);

            var hello = JsonSerializer.Deserialize<AgentHello>(await ReceiveTextAsync(socket, cancellationToken), HelloJson);
            if (hello is null || !hello.Matches(state, root, channel))
                throw new InvalidOperationException("The Agent's hello does not match its published endpoint.");
            return new LocalAgentSession(socket, hello);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Reads one whole text message; null when the Agent closes the socket.</summary>
    public static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }
}
