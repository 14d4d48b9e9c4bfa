/*
 * Runs the Agent's own entry point end to end: a local HTTP listener receives the summary, a
 * process is named like the game, and UDP packets go to the game's telemetry port. The test then
 * checks what reaches the WebSocket clients, the summary POST, telemetry.db and the laps
 * directory. The Agent is pointed at a temporary data directory through SELDEVEL_DATA_DIR. The
 * test reads the socket port from agent-endpoint.json and waits for UDP port 20777 to be bound
 * before any packet is sent. Small helpers poll, read whole WebSocket messages, build a token with
 * alg none and hold a machine-wide file lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using F1Game;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Tests;

/// <summary>
/// Tests in this collection never run alongside others, because the test sets a process-wide
/// environment variable and binds fixed machine resources.
/// </summary>
[CollectionDefinition("Agent host", DisableParallelization = true)]
public sealed class AgentHostCollection;

/// <summary>The Agent's start, run through its own host: an F1 session from the game's UDP packets to the
/// live socket, to telemetry.db and laps/, and its summary to the service.</summary>
[Collection("Agent host")]
public sealed class AgentTests
{
    [Fact]
    public async Task F1_session_reaches_socket_disk_and_service()
    {
        // The game's UDP port and the F1_25 process name are machine-wide: one such run at a time on this machine.
        using var machineWide = await MachineLockAsync();
        var data = Directory.CreateTempSubdirectory("seldevel-agent-").FullName;
        // The previous value is put back in the finally block, so later tests in the same process
        // see the environment they started with.
        var previousDataDir = Environment.GetEnvironmentVariable("SELDEVEL_DATA_DIR");
        Environment.SetEnvironmentVariable("SELDEVEL_DATA_DIR", data);
        var account = Guid.NewGuid();
        using var backend = new RecordingBackend();
        // The $$ raw string keeps single braces as literal JSON and uses {{...}} for
        // interpolation, so BackendUrl points the Agent's upload at the local listener.
        File.WriteAllText(Path.Combine(data, "app-settings.json"),
            $$"""{"BackendUrl":"{{backend.Origin}}","SettingsSchemaVersion":3}""");
        // The test later expects exactly this token in the summary request's Authorization header
        // as a Bearer value.
        File.WriteAllText(Path.Combine(data, "session.txt"), Jwt(account));

        // The detector looks for a process named F1_25.
        var game = Path.Combine(data, "F1_25");
        // Copying /bin/sleep gives a real executable whose process is named F1_25; only the owner
        // read and execute bits are set so it can be started.
        File.Copy("/bin/sleep", game);
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // It sleeps for 120 seconds, longer than the 60-second budget, so it stays alive until the
        // test kills it.
        using var gameProcess = Process.Start(game, "120");
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The Agent starts before the try block so the finally block can always cancel and await
        // it.
        var agent = SeldeVel.Agent.Program.RunAsync([], stop.Token);
        try
        {
            // Until the endpoint file exists and reports listening, ActivePort yields null and
            // polling continues.
            var port = await WaitForAsync(() => ActivePort(data), stop.Token);
            using var socket = new ClientWebSocket();
            socket.Options.AddSubProtocol("seldevel.agent.v1");
            await socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), stop.Token);
            using var hello = await ReceiveAsync(socket, stop.Token);
            Assert.Equal("hello", hello.RootElement.GetProperty("type").GetString());
            using var events = new ClientWebSocket();
            events.Options.AddSubProtocol("seldevel.agent.v1");
            // The first message on /events is discarded, so the next read from this socket is the
            // session-available event.
            await events.ConnectAsync(new Uri($"ws://localhost:{port}/events"), stop.Token);
            (await ReceiveAsync(events, stop.Token)).Dispose();

            // The car leaves once the Agent has found the game and listens on the game's telemetry port.
            await WaitForAsync(() => UdpPortTaken(20777) ? true : (bool?)null, stop.Token);
            // The assertions below expect three laps from this car, each about two seconds long.
            var car = new F1Car(3, TimeSpan.FromSeconds(2));
            var drive = car.DriveAsync(new IPEndPoint(IPAddress.Loopback, 20777), stop.Token);
            // The first frame after driving starts must name the simulator and the track.
            using var frame = await ReceiveAsync(socket, stop.Token);
            Assert.Equal((int)SimulatorId.F125, frame.RootElement.GetProperty("SimulatorId").GetInt32());
            Assert.Equal("Monaco", frame.RootElement.GetProperty("TrackName").GetString());
            await drive;
            // The game closes once the Agent has seen its last lap completed, however late it reads the packets.
            while (true)
            {
                // Frames can lag behind the sender, so reading continues until one reports three
                // laps; only then is the game process killed.
                using var live = await ReceiveAsync(socket, stop.Token);
                if (live.RootElement.GetProperty("LapCount").GetInt32() >= 3) break;
            }
            gameProcess!.Kill();

            // WaitAsync bounds this wait by the same 60-second token.
            using var summary = await backend.Session.Task.WaitAsync(stop.Token);
            var sessionId = summary.RootElement.GetProperty("clientSessionId").GetGuid();
            var laps = summary.RootElement.GetProperty("laps").EnumerateArray().ToList();
            Assert.Equal([1, 2, 3], laps.Select(lap => lap.GetProperty("lapNumber").GetInt32()));
            // Each lap time must fall within 100 ms either side of 2000 ms.
            Assert.All(laps, lap => Assert.InRange(lap.GetProperty("lapTimeMs").GetInt32(), 1900, 2100));
            Assert.Equal($"Bearer {Jwt(account)}", backend.Authorization);
            // The events socket then announces the same client session id that the summary
            // carried.
            using var available = await ReceiveAsync(events, stop.Token);
            Assert.Equal("session-available", available.RootElement.GetProperty("Type").GetString());
            Assert.Equal(sessionId, available.RootElement.GetProperty("SessionId").GetGuid());

            // Pooling=false closes the file handle when the connection is disposed, so the
            // directory can be deleted at the end.
            await using var db = new SqliteConnection($"Data Source={Path.Combine(data, "telemetry.db")};Pooling=false");
            await db.OpenAsync();
            var command = db.CreateCommand();
            // COLLATE NOCASE matches the id in whatever case it was stored; Guid.ToString gives
            // lowercase.
            command.CommandText = "SELECT COUNT(*) FROM Sessions WHERE SessionId = $id COLLATE NOCASE";
            command.Parameters.AddWithValue("$id", sessionId.ToString());
            Assert.Equal(1L, (long)(await command.ExecuteScalarAsync())!);
            var parquet = Directory.GetFiles(Path.Combine(data, "laps"), "*.parquet", SearchOption.AllDirectories);
            // At least one parquet file per lap is required, searched in every subfolder of laps.
            Assert.True(parquet.Length >= laps.Count);
        }
        finally
        {
            // The game process is also killed here when an assertion failed before the kill, so it
            // does not outlive the test.
            if (!gameProcess!.HasExited) gameProcess.Kill();
            stop.Cancel();
            // Awaiting the Agent after cancelling lets it finish shutting down before the
            // environment variable is put back.
            await agent;
            Environment.SetEnvironmentVariable("SELDEVEL_DATA_DIR", previousDataDir);
        }

        // After it stops, the Agent must leave no endpoint file behind.
        Assert.False(File.Exists(Path.Combine(data, "agent-endpoint.json")));
        Directory.Delete(data, recursive: true);
    }

    /// <summary>
    /// Returns the port only when the file exists, parses and says listening. A missing file, a
    /// half-written file, an absent property or a value of the wrong JSON kind all count as not
    /// ready.
    /// </summary>
    private static int? ActivePort(string data)
    {
        try
        {
            using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "agent-endpoint.json")));
            return state.RootElement.GetProperty("listening").GetBoolean()
                ? state.RootElement.GetProperty("activePort").GetInt32()
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A FileShare.None handle is exclusive for as long as the caller keeps the stream, so another
    /// opener gets an IOException. Tries repeat every 200 ms; after 600 failures, about 120
    /// seconds, the filter stops matching and the IOException propagates.
    /// </summary>
    private static async Task<FileStream> MachineLockAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "seldevel-agent-f1-tests.lock");
        for (var waited = 0; ; waited++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (waited < 600)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>
    /// Binding on all addresses succeeds only when no other socket holds the port; the probe is
    /// disposed at once, so a free port stays free.
    /// </summary>
    private static bool UdpPortTaken(int port)
    {
        try
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    /// <summary>
    /// The probe is called before each 100 ms delay and the first non-null value is returned;
    /// cancelling the token ends the wait by throwing from Task.Delay.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> probe, CancellationToken token) where T : struct
    {
        while (true)
        {
            if (probe() is { } value) return value;
            await Task.Delay(100, token);
        }
    }

    /// <summary>
    /// Frames are appended until EndOfMessage, so a message split across frames or larger than the
    /// 64 KiB buffer still parses whole.
    /// </summary>
    private static async Task<JsonDocument> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray());
    }

    /// <summary>
    /// Builds header.payload.sig: the header says alg none, the payload's sub is the account id,
    /// and the signature is the literal text sig.
    /// </summary>
    private static string Jwt(Guid account)
    {
        // Base64url: standard Base64 with the padding trimmed and + and / replaced by - and _.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{Part("""{"alg":"none"}""")}.{Part($$"""{"sub":"{{account}}"}""")}.sig";
    }

    /// <summary>The service's POST /api/sessions on loopback: keeps the first summary it receives.</summary>
    private sealed class RecordingBackend : IDisposable
    {
        private readonly HttpListener _listener = new();

        public RecordingBackend()
        {
            // Port 0 lets the system pick a free loopback port, which the probe releases so
            // HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Origin = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Origin + "/");
            _listener.Start();
            _ = ServeAsync();
        }

        public string Origin { get; }
        public string? Authorization { get; private set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        /// serving loop when the result is set.
        /// </summary>
        public TaskCompletionSource<JsonDocument> Session { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes the pending GetContextAsync throw, which
                // ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = context.Request;
                if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/api/sessions")
                {
                    // Authorization takes the header of every matching POST, not only the first.
                    Authorization = request.Headers["Authorization"];
                    Session.TrySetResult(await JsonDocument.ParseAsync(request.InputStream));
                    context.Response.StatusCode = 201;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
