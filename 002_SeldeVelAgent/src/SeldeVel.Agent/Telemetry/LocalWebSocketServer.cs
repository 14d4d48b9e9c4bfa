using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Serves the agent's local WebSocket endpoint. The endpoint can be restarted on
/// another port at runtime: a settings poller detects the intent, opens a candidate
/// listener, and only swaps it in once the new state has been persisted. A port
/// cannot be moved in place — an <see cref="HttpListener"/>'s prefixes are fixed once
/// it starts — so a change starts a fresh listener and retires the old one, which
/// drains only its own clients.
/// </summary>
public class LocalWebSocketServer
{
    /// <summary>
    /// Upper bound for a client's hello send. Fixed and independent of the telemetry
    /// stall threshold, so a small stall threshold cannot abort the hello itself.
    /// </summary>
    private const int HandshakeTimeoutMs = 3000;

    /// <summary>Attempts made by the Automatic strategy while the Recommended port is occupied.</summary>
    private const int AutoCandidateAttempts = 8;

    private static readonly TimeSpan SettingsPollInterval = TimeSpan.FromSeconds(1);
    private static readonly JsonSerializerOptions HelloJson = new(JsonSerializerDefaults.Web);

    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<Guid, ClientEntry> _telemetryClients = new();
    private readonly ConcurrentDictionary<Guid, ClientEntry> _eventClients = new();
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private readonly AgentEndpointPublisher _publisher;
    private readonly Func<AgentPortPreference?> _readPreference;
    private readonly string _settingsPath;

    private ListenerInstance? _current;
    private AgentPortMode _currentMode;
    private Timer? _pollTimer;
    private int _polling;
    private int _stopped;
    private (DateTime, long)? _lastSettingsStamp;
    private AgentPortPreference? _lastRequested;
    private volatile bool _needsRetry;
    private bool _unreadablePublished;

    /// <summary>
    /// A destination that has been accepting nothing for this long is treated as dead
    /// and dropped. Generous enough to ride out a debugger pause or a busy machine;
    /// short enough that a wedged dashboard cannot hold a sender task open forever.
    /// </summary>
    internal TimeSpan SendStallTimeout { get; init; } = TimeSpan.FromSeconds(5);

    internal AgentEndpointPublisher Publisher => _publisher;

    /// <summary>The port clients must use while the endpoint is listening.</summary>
    public int? ActivePort => Volatile.Read(ref _current)?.Port;

    public LocalWebSocketServer(ILogger logger)
        : this(logger, new AgentEndpointPublisher(logger), null, null)
    {
    }

    internal LocalWebSocketServer(ILogger logger, AgentEndpointPublisher publisher,
        Func<AgentPortPreference?>? readPreference, string? settingsPath)
    {
        _logger = logger;
        _publisher = publisher;
        _settingsPath = settingsPath ?? LocalAppSettings.AppSettingsFilePath;
        _readPreference = readPreference ?? (() =>
        {
            return AgentPortPreference.TryRead(_settingsPath, out var p) ? p : null;
        });
    }

    public async Task StartAsync()
    {
        Interlocked.Exchange(ref _stopped, 0);
        _lastSettingsStamp = ReadStamp();

        // Honest state even if the initial apply below takes a while.
        await _publisher.PublishAsync(s =>
        {
            s.Listening = false;
            s.ActivePort = null;
        });

        try
        {
            var preference = _readPreference();
            if (preference is null)
            {
                _needsRetry = true;
                _logger.LogWarning(
                    "The local port preference could not be read at startup; retrying.");
            }
            else
            {
                await ApplyAsync(preference);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start local WebSocket server");
        }

        _pollTimer = new Timer(_ =>
        {
            PollSettings();
            WatchSenders();
        }, null, SettingsPollInterval, SettingsPollInterval);
    }

    public async Task StopAsync()
    {
        Interlocked.Exchange(ref _stopped, 1);

        var timer = Interlocked.Exchange(ref _pollTimer, null);
        if (timer != null)
        {
            await timer.DisposeAsync();
        }

        await _applyGate.WaitAsync();
        try
        {
            var active = Interlocked.Exchange(ref _current, null);
            if (active != null)
            {
                await RetireAsync(active);
            }
        }
        finally
        {
            _applyGate.Release();
        }

        _publisher.Retire();
        _logger.LogInformation("WebSocket Server stopped.");
    }

    /// <summary>
    /// Applies the preference with all-or-nothing semantics: the candidate listener is
    /// only promoted once the state has been persisted, so a reported <c>applied</c> is
    /// never contradicted by an old port. Safe to call concurrently with <see cref="StartAsync"/>.
    /// </summary>
    public async Task<AgentEndpointChange> ApplyAsync(AgentPortPreference preference,
        CancellationToken cancellationToken = default)
    {
        await _applyGate.WaitAsync(cancellationToken);
        try
        {
            return await ApplyCoreAsync(preference);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    private async Task<AgentEndpointChange> ApplyCoreAsync(AgentPortPreference preference)
    {
        _lastRequested = preference;
        _needsRetry = false;
        var current = _current;
        var requested = preference.Mode == AgentPortMode.Custom ? preference.CustomPort : null;
        var change = new AgentEndpointChange { Revision = preference.Revision, RequestedPort = requested, AtUtc = DateTime.UtcNow };

        if (Volatile.Read(ref _stopped) == 1)
        {
            change.Outcome = "failed";
            change.Detail = "stopped";
            return change;
        }

        if (!preference.IsValid)
        {
            change.Outcome = "invalid";
            change.Detail = preference.InvalidReason;
            _logger.LogWarning("Local port preference rejected: custom port is invalid ({Reason}); keeping port {Active}.",
                preference.InvalidReason, current?.Port);
            await PublishStateAsync(preference, change, current);
            return change;
        }

        if (!_publisher.TryAcquireOwnership())
        {
            change.Outcome = "failed";
            change.Detail = "root-owned";
            change.ActivePort = current?.Port;
            _needsRetry = true;
            return change;
        }

        // Already on the requested endpoint: nothing to move, but the newer revision
        // must still be published so the state converges.
        if (current != null && preference.Mode == AgentPortMode.Custom && current.Port == preference.CustomPort)
        {
            _currentMode = preference.Mode;
            change.Outcome = "applied";
            return await PublishStateAsync(preference, change, current);
        }

        if (current != null && preference.Mode == AgentPortMode.Auto &&
            (_currentMode == AgentPortMode.Auto || current.Port == 8080))
        {
            _currentMode = preference.Mode;
            change.Outcome = "applied";
            return await PublishStateAsync(preference, change, current);
        }

        var outcome = preference.Mode == AgentPortMode.Custom
            ? TryOpen(preference.CustomPort!.Value)
            : OpenAutomatic();

        if (outcome.Instance == null)
        {
            change.Outcome = outcome.Outcome;
            change.Detail = outcome.Detail;
            _logger.LogWarning(
                "Local port change failed: mode={Mode} requested={Requested} outcome={Outcome} detail={Detail}; active={Active}.",
                AgentPortPreference.ModeToText(preference.Mode), change.RequestedPort?.ToString() ?? "auto",
                outcome.Outcome, outcome.Detail, current?.Port);
            await PublishStateAsync(preference, change, current);
            return change;
        }

        var next = outcome.Instance;
        change.Outcome = "applied";
        change.ActivePort = next.Port;

        // Candidate→persist→swap: persist before promoting. The previous listener
        // keeps accepting until the new state is on disk, so a crash in between at
        // worst restarts the agent on its last recorded state rather than splitting
        // client and agent across two ports.
        var persisted = await _publisher.PublishAsync(s => FillState(s, preference, change, next));
        if (!persisted)
        {
            // The change was not applied and no client can have learned the endpoint:
            // drop the candidate and retry later.
            CloseUnstarted(next);
            change.Outcome = "failed";
            change.Detail = "state-not-persisted";
            change.ActivePort = current?.Port;
            _needsRetry = true;
            _logger.LogWarning(
                "Candidate port {Port} closed: the endpoint state could not be persisted; active={Active}.",
                next.Port, current?.Port);
            return change;
        }

        // The accept loop starts only once the candidate won: a closed candidate must
        // never serve, even briefly. Task.Run keeps GetContextAsync off the apply thread —
        // inline, a completed call would run the accept loop synchronously on the caller.
        next.AcceptTask = Task.Run(() => AcceptLoopAsync(next));

        _currentMode = preference.Mode;
        Interlocked.Exchange(ref _current, next);
        _logger.LogInformation("WebSocket Server listening on ws://localhost:{Port}/ (mode={Mode}, requested={Requested}).",
            next.Port, AgentPortPreference.ModeToText(preference.Mode), change.RequestedPort?.ToString() ?? "auto");

        if (current != null)
        {
            await RetireAsync(current);
        }

        return change;
    }

    /// <summary>
    /// Copies the preference, the change and the active listener into the published
    /// endpoint state.
    /// </summary>
    private static void FillState(AgentEndpointState s, AgentPortPreference preference, AgentEndpointChange change, ListenerInstance? active)
    {
        s.Mode = AgentPortPreference.ModeToText(preference.Mode);
        s.RequestedPort = change.RequestedPort;
        s.ActivePort = active?.Port;
        s.Listening = active != null;
        s.AppliedRevision = preference.Revision;
        s.LastChange = change;
    }

    private async Task<AgentEndpointChange> PublishStateAsync(AgentPortPreference preference,
        AgentEndpointChange change, ListenerInstance? active)
    {
        change.ActivePort = active?.Port;
        if (!await _publisher.PublishAsync(s => FillState(s, preference, change, active)))
        {
            _needsRetry = true;
        }
        return change;
    }

    /// <summary>Releases a candidate listener that never accepted a connection.</summary>
    private static void CloseUnstarted(ListenerInstance instance)
    {
        try { instance.Cts.Cancel(); } catch { }
        try { instance.Listener.Close(); } catch { }
    }

    private void PollSettings()
    {
        if (Volatile.Read(ref _stopped) == 1) return;
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;

        try
        {
            var stamp = ReadStamp();
            var retry = _needsRetry;
            // A transient read failure must not strand the agent on a stale endpoint
            // until the file happens to change again: keep retrying it.
            if (!retry && stamp == _lastSettingsStamp)
            {
                return;
            }

            var preference = _readPreference();
            if (preference is null)
            {
                _needsRetry = true;
                if (!_unreadablePublished)
                {
                    // Visible in diagnose and in the panel, which must never read an
                    // unreadable settings state as a successful transition.
                    _unreadablePublished = true;
                    var active = _current;
                    var cause = new AgentEndpointChange
                    {
                        Revision = _lastRequested?.Revision ?? 0,
                        Outcome = "failed",
                        Detail = "settings-unreadable",
                        ActivePort = active?.Port,
                        AtUtc = DateTime.UtcNow
                    };
                    _ = _publisher.PublishAsync(s => s.LastChange = cause);
                    _logger.LogWarning(
                        "The settings file exists but cannot be read; keeping the previous local port state and retrying.");
                }
                return;
            }

            _unreadablePublished = false;
            _lastSettingsStamp = stamp;

            var requested = _lastRequested;
            if (!retry && requested is not null && requested.Mode == preference.Mode &&
                requested.CustomPort == preference.CustomPort && requested.Revision == preference.Revision &&
                requested.InvalidReason == preference.InvalidReason)
            {
                return;
            }

            ApplyAsync(preference).ContinueWith(t =>
                _logger.LogWarning(t.Exception, "Applying the local port preference failed."),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            // Agent settings are local preferences; a corrupt local file must not
            // stop the server.
            _logger.LogWarning(ex, "Reading the local port preference failed.");
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>(LastWriteTimeUtc, Length) of the settings file, or null when absent.</summary>
    private (DateTime, long)? ReadStamp()
    {
        try
        {
            var file = new FileInfo(_settingsPath);
            return file.Exists ? (file.LastWriteTimeUtc, file.Length) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal sealed record OpenResult(ListenerInstance? Instance, string Outcome, string? Detail);

    /// <summary>
    /// Automatic: tries port 8080 first, then fresh free ports; a range that stays
    /// occupied ends as "conflict", and any other failure ends the search with its
    /// own outcome.
    /// </summary>
    private OpenResult OpenAutomatic()
    {
        var attempt = TryOpen(8080);
        if (attempt.Instance != null) return attempt;

        for (var i = 0; i < AutoCandidateAttempts; i++)
        {
            int port;
            try
            {
                // Bind-to-zero asks the stack for a current free port; there is no
                // authoritative OS free-port list for a not-yet-created listener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            catch (Exception ex)
            {
                return new OpenResult(null, "failed", ex.GetType().Name + ": " + ex.Message);
            }

            attempt = TryOpen(port);
            if (attempt.Instance != null || attempt.Outcome != "conflict") return attempt;
        }

        return attempt; // "conflict": every candidate was taken
    }

    /// <summary>Opens a listener on one port, classifying access denial apart from occupancy.</summary>
    internal static OpenResult TryOpen(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
            return new OpenResult(new ListenerInstance(listener, port), "applied", null);
        }
        catch (HttpListenerException ex)
        {
            try { listener.Close(); } catch { }
            // 5: access denied; 32: sharing violation; 183: already exists.
            var outcome = ex.ErrorCode switch
            {
                5 => "permission",
                32 or 183 => "conflict",
                _ => "failed",
            };
            return new OpenResult(null, outcome, $"http {ex.ErrorCode}");
        }
        catch (Exception ex)
        {
            try { listener.Close(); } catch { }
            return new OpenResult(null, "failed", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Stops a listener, drains its accept loop, and aborts whatever is left.</summary>
    private async Task RetireAsync(ListenerInstance instance)
    {
        try { instance.Cts.Cancel(); } catch { }
        try { instance.Listener.Close(); } catch (Exception ex) { _logger.LogWarning("Error stopping HTTP listener: " + ex.Message); }

        if (instance.AcceptTask != null)
        {
            try { await instance.AcceptTask; } catch (Exception ex) { _logger.LogWarning("Error in WebSocket listening thread: " + ex.Message); }
        }

        // Graceful drain: only this instance's clients, observably flushed — a sender
        // disposes once its queue completes, so an empty registry means flushed.
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (DateTime.UtcNow < deadline && OwnedBy(instance).Any())
        {
            await Task.Delay(25);
        }

        foreach (var entry in OwnedBy(instance))
        {
            try { entry.Socket.Abort(); } catch { }
        }
    }

    private IEnumerable<ClientEntry> OwnedBy(ListenerInstance instance) =>
        _telemetryClients.Values.Concat(_eventClients.Values).Where(e => ReferenceEquals(e.Owner, instance));

    private async Task AcceptLoopAsync(ListenerInstance instance)
    {
        var token = instance.Cts.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var context = await instance.Listener.GetContextAsync();

                // 1. Security: reject everything that is not local.
                if (!context.Request.IsLocal)
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    continue;
                }

                // 2. Decline a non-WebSocket request with a proper HTTP response; the
                //    context is closed either way (no persistent connection established).
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                var passOneChannel = AgentLocalProtocol.ChannelForPath(context.Request.Url?.AbsolutePath);
                if (passOneChannel is null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                // 3. Require our subprotocol at arrival, before the handshake or a
                //    hello is sent or a client is registered — a browser that does
                //    not negotiate one must fail here, not look like a connection.
                if (!RequestsProtocol(context.Request.Headers["Sec-WebSocket-Protocol"]))
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                // Accepted connections must not serialize behind one another's handshake.
                _ = ProcessWebSocketRequestAsync(context, passOneChannel == "events", instance);
            }
            catch (Exception) when (token.IsCancellationRequested || !instance.Listener.IsListening)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error accepting WebSocket connection");
                try
                {
                    await Task.Delay(50, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Pass 1: the endpoint serves exactly one subprotocol, and a client that does not
    /// negotiate it has nothing to speak. Checked on the request, before the handshake,
    /// because once a WebSocket is accepted the response is already committed.
    /// </summary>
    internal static bool RequestsProtocol(string? header) =>
        header != null && header.Split(',').Any(p => string.Equals(p.Trim(), AgentLocalProtocol.SubProtocol, StringComparison.Ordinal));

    private async Task ProcessWebSocketRequestAsync(HttpListenerContext context, bool eventChannel, ListenerInstance instance)
    {
        var token = instance.Cts.Token;
        var clientId = Guid.NewGuid();
        WebSocket? webSocket = null;
        ClientEntry? entry = null;
        var clients = eventChannel ? _eventClients : _telemetryClients;

        try
        {
            var wsContext = await context.AcceptWebSocketAsync(AgentLocalProtocol.SubProtocol);
            webSocket = wsContext.WebSocket;
            if (!string.Equals(webSocket.SubProtocol, AgentLocalProtocol.SubProtocol, StringComparison.Ordinal))
            {
                // Guards against a handshake that completed without our subprotocol.
                throw new InvalidOperationException("Subprotocol was not negotiated.");
            }

            // Pass 2: the hello is the first frame, proof this is the local protocol
            // rather than merely a WebSocket. It carries no telemetry or event content.
            var hello = _publisher.CreateHello(eventChannel ? "events" : "telemetry");

            // The hello gets its own bound, not the stall threshold: a small
            // SendStallTimeout must never abort a healthy client that is still
            // within the few-second handshake window.
            using (var helloCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                helloCts.CancelAfter(HandshakeTimeoutMs);
                await webSocket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(hello, HelloJson)),
                    WebSocketMessageType.Text, endOfMessage: true, cancellationToken: helloCts.Token);
            }

            // Only telemetry is unbounded in rate. The channel is bounded to ONE
            // frame with DropOldest — never FullMode.Wait (which would block the tick loop on
            // a slow or non-reading receiver) and never Unbounded (a local peer that stops
            // reading would otherwise retain frames forever). The event channel is rare and
            // its events are its content, so it gets no queue and is sent to directly.
            entry = new ClientEntry(webSocket, instance, eventChannel ? null : Channel.CreateBounded<byte[]>(
                new BoundedChannelOptions(1)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = false,
                }));
            // Registered only once the hello is sent, so the hello always precedes any
            // telemetry frame in the stream.
            clients.TryAdd(clientId, entry);
            // A sender per client takes its send off the tick timer: one non-reading
            // client can no longer stall telemetry delivery to the others.
            if (entry.Latest != null)
            {
                _ = RunSenderAsync(entry, token);
            }

            _logger.LogInformation("Client connected: {ClientId} ({Channel}, port {Port})", clientId,
                eventChannel ? "events" : "telemetry", instance.Port);

            var buffer = new byte[1024];
            while (webSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                var received = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Client {clientId} connection closed: {ex.Message}");
        }
        finally
        {
            if (webSocket != null)
            {
                clients.TryRemove(clientId, out _);

                // Wakes the sender so its pending queue drains and it exits.
                entry?.Latest?.Writer.TryComplete();

                try
                {
                    if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

                        await webSocket.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Closing",
                            cts.Token);
                    }
                }
                catch
                {
                    // Ignore closure errors (client may have already disconnected)
                }

                webSocket.Dispose();

                _logger.LogInformation($"Client disconnected: {clientId}");
            }
        }
    }

    /// <summary>Queues a telemetry frame for every connected telemetry client.</summary>
    /// <remarks>
    /// Telemetry path: fire-and-forget and non-blocking even on failure. It returns a
    /// completed task — the tick timer must never await it, because awaiting the write
    /// (or the send queue) is exactly the stall a wedged dashboard used to cause.
    /// </remarks>
    public Task BroadcastAsync(object data)
    {
        if (_telemetryClients.IsEmpty)
        {
            return Task.CompletedTask;
        }

        byte[] payload;
        try
        {
            // Encoded once and shared read-only by every client.
            payload = SerializeToUtf8(data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during WebSocket broadcast");
            return Task.CompletedTask;
        }

        // A full queue evicts the stale unsent frame (DropOldest).
        foreach (var pair in _telemetryClients)
        {
            pair.Value.Latest?.Writer.TryWrite(payload);
        }

        return Task.CompletedTask;
    }

    /// <summary>Drains one client's telemetry queue onto its socket.</summary>
    /// <remarks>
    /// The start tick of each send is published for the watchdog
    /// (<see cref="WatchSenders"/>): a stall over the threshold closes the client
    /// instead of holding the sender open until agent shutdown.
    /// </remarks>
    private async Task RunSenderAsync(ClientEntry entry, CancellationToken token)
    {
        try
        {
            await foreach (var payload in entry.Latest!.Reader.ReadAllAsync(token))
            {
                if (entry.Socket.State != WebSocketState.Open)
                {
                    break;
                }
                Volatile.Write(ref entry.SendStartedMs, Environment.TickCount64);
                try
                {
                    await entry.Socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text,
                        endOfMessage: true, token);
                }
                finally
                {
                    Volatile.Write(ref entry.SendStartedMs, 0);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Telemetry sender stopped: " + ex.Message);
            // An unknown outcome (failed SendAsync, half-open socket) must not
            // leave the entry registered: Abort discards it so a fresh client
            // can reconnect immediately.
            try { entry.Socket.Abort(); } catch { }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Closes any telemetry client whose send has not progressed for
    /// <see cref="SendStallTimeout"/>. Closing — not merely abandoning — lets the
    /// client reconnect. Driven from the poll timer rather than per client, so a
    /// healthy agent starts no extra watchdog task.
    /// </summary>
    internal void WatchSenders()
    {
        var now = Environment.TickCount64;
        foreach (var pair in _telemetryClients)
        {
            var started = Volatile.Read(ref pair.Value.SendStartedMs);
            if (started != 0 && now - started > (long)SendStallTimeout.TotalMilliseconds)
            {
                _logger.LogWarning(
                    $"Client {pair.Key} stalled for over {SendStallTimeout.TotalSeconds:F0}s; closing it.");
                try { pair.Value.Socket.Abort(); } catch { }
            }
        }
    }

    /// <summary>
    /// Tells every connected Events client that coach guidance for
    /// <paramref name="sessionId"/> just became available.
    /// </summary>
    public async Task BroadcastSessionAvailableAsync(Guid sessionId) =>
        await BroadcastToAsync(_eventClients, LocalAgentEvent.SessionAvailable(sessionId));

    /// <summary>
    /// Serializes a payload exactly as it is sent to clients.
    /// </summary>
    internal static byte[] SerializeToUtf8(object data) => JsonSerializer.SerializeToUtf8Bytes(data);

    private async Task BroadcastToAsync(ConcurrentDictionary<Guid, ClientEntry> clients, object data)
    {
        if (clients.IsEmpty)
        {
            return;
        }

        try
        {
            var payload = SerializeToUtf8(data);
            // Encoded once, shared read-only across clients: nothing retains the segment.
            var buffer = new ArraySegment<byte>(payload);

            foreach (var clientPair in clients)
            {
                var socket = clientPair.Value.Socket;

                if (socket.State == WebSocketState.Open)
                {
                    try
                    {
                        await socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed to send message to client {clientPair.Key}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during WebSocket broadcast");
        }
    }

    /// <summary>
    /// One accepted local connection. A telemetry client buffers at most one frame,
    /// its newest one (<see cref="Latest"/>); an event client has no queue and is sent
    /// to directly. Per-client queues and non-blocking broadcast keep one
    /// backpressured client from stalling the tick loop or the other clients.
    /// </summary>
    /// <remarks>
    /// <see cref="SendStartedMs"/> is the stall watchdog's probe
    /// (<see cref="WatchSenders"/>): the tick of the send in flight, 0 while idle.
    /// It is cleared by that same send when it returns, so only a wedged send is
    /// observable.
    /// </remarks>
    private sealed class ClientEntry
    {
        public long SendStartedMs;

        public ClientEntry(WebSocket socket, ListenerInstance owner, Channel<byte[]>? latest)
        {
            Socket = socket;
            Owner = owner;
            Latest = latest;
        }

        public WebSocket Socket { get; }
        public ListenerInstance Owner { get; }
        public Channel<byte[]>? Latest { get; }
    }

    /// <summary>
    /// One bound endpoint: its listener, its accept loop's cancellation, and the accept
    /// task. Port changes replace the whole instance.
    /// </summary>
    internal sealed class ListenerInstance
    {
        public ListenerInstance(HttpListener listener, int port)
        {
            Listener = listener;
            Port = port;
        }

        public HttpListener Listener { get; }
        public int Port { get; }
        public CancellationTokenSource Cts { get; } = new();
        public Task? AcceptTask { get; set; }
    }
}
