/*
 * Runs one loopback HTTP listener per instance and publishes a descriptor file with the endpoint,
 * token header, random token, session nonce and combined limits. A background loop authenticates
 * each POST, bounds its size and JSON shape, tracks sequence numbers per app epoch, and queues
 * accepted envelopes under _gate for a consumer draining TryRead. Rejections and sequence
 * anomalies become capped diagnostics, and queue overflow is counted as dropped. Disposal closes
 * the listener, waits for the loop, and deletes the descriptor only while it still carries this
 * session's nonce.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// The Agent's end of the CSP capture channel. It listens on a loopback HTTP endpoint, announces it to the
/// SeldeVelCapture Lua app through the descriptor file (endpoint, token header and token, nonce, limits), and
/// queues each accepted envelope <c>{type, appEpochId, sequence, payload}</c> the app POSTs, within the limits.
/// </summary>
public sealed class CspCompetitionReceiver : IAsyncDisposable
{
    public const string CompetitionKind = "seldevel-csp-competition-endpoint";
    public const string PersonalKind = "seldevel-csp-personal-endpoint";
    public const int DescriptorVersion = 1;
    public const int ProtocolVersion = 1;
    public const string TokenHeader = "X-SeldeVel-Capture-Token";

    private static readonly JsonSerializerOptions DescriptorJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Guards the queue, the queued byte total, the diagnostics and the epoch and sequence
    /// tracking.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<CspCompetitionObservation> _queue = new();
    private readonly List<CspCompetitionGap> _diagnostics = [];
    private HttpListener? _listener;
    private Task? _loop;
    private BootstrapProtocolLimitsV1? _limits;
    /// <summary>
    /// ASCII bytes of the base64 token text published in the descriptor; empty until started.
    /// </summary>
    private byte[] _token = [];
    private string? _descriptorPath;
    private string? _nonce;
    /// <summary>
    /// Sum of the envelope lengths currently queued, checked against MaxQueuedBytes.
    /// </summary>
    private long _queuedBytes;
    private long _dropped;
    private string? _epoch;
    /// <summary>
    /// Zero means no message has been accepted yet in the current epoch.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// 0 or 1, switched once by Interlocked.Exchange in DisposeAsync.
    /// </summary>
    private int _disposed;

    public IReadOnlyList<CspCompetitionGap> Diagnostics
    {
        get { lock (_gate) return _diagnostics.ToArray(); }
    }

    public long DroppedMessageCount => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Competition sessions carry the attempt and profile ids with an empty capture session id;
    /// personal sessions are the reverse.
    /// </summary>
    public Task<CspCompetitionDescriptorV1> StartAsync(CspCompetitionSessionOptions options, CancellationToken cancellationToken = default) =>
        StartCoreAsync(CompetitionKind, options.AttemptId, options.ProfileId, Guid.Empty, options.DescriptorPath,
            options.BootstrapLimits, options.ProfileLimits, cancellationToken);

    public Task<CspCompetitionDescriptorV1> StartPersonalAsync(CspPersonalSessionOptions options, CancellationToken cancellationToken = default) =>
        StartCoreAsync(PersonalKind, Guid.Empty, Guid.Empty, options.CaptureSessionId, options.DescriptorPath,
            options.BootstrapLimits, options.ProfileLimits, cancellationToken);

    public bool TryRead(out CspCompetitionObservation? observation)
    {
        lock (_gate)
        {
            if (!_queue.TryDequeue(out observation)) return false;
            // Dequeuing frees byte room, so later envelopes can be queued.
            _queuedBytes -= observation.Utf8Envelope.Length;
            return true;
        }
    }

    private async Task<CspCompetitionDescriptorV1> StartCoreAsync(string kind, Guid attemptId, Guid profileId, Guid captureSessionId,
        string descriptorPath, BootstrapProtocolLimitsV1 bootstrap, BootstrapProtocolLimitsV1 profile, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // A receiver starts at most once; a second start throws.
        if (_listener is not null) throw new InvalidOperationException("The CSP receiver is already listening.");
        if (string.IsNullOrWhiteSpace(descriptorPath) || !Path.IsPathFullyQualified(descriptorPath))
            throw new ArgumentException("The descriptor path must be absolute.", nameof(descriptorPath));
        bootstrap.Validate(nameof(bootstrap));
        profile.Validate(nameof(profile));
        cancellationToken.ThrowIfCancellationRequested();

        // The published and enforced limits come from combining both sets with
        // BootstrapProtocolLimitsV1.Min.
        var limits = BootstrapProtocolLimitsV1.Min(bootstrap, profile);
        // Binding to port 0 lets the OS pick a free loopback port, which is then released and
        // reused for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        // 32 random bytes form the token, sent as base64; the nonce is 16 random bytes written as
        // 32 lowercase hex characters.
        var token = RandomNumberGenerator.GetBytes(32);
        var descriptor = new CspCompetitionDescriptorV1(
            kind, DescriptorVersion, ProtocolVersion, attemptId, profileId,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            $"http://127.0.0.1:{port}/", TokenHeader, Convert.ToBase64String(token), limits, captureSessionId);
        try
        {
            var directory = Path.GetDirectoryName(descriptorPath)!;
            Directory.CreateDirectory(directory);
            // The descriptor is written to a uniquely named sibling file and moved over the
            // target, so readers see either the old file or the complete new one. The finally
            // block removes the temporary file if the move did not happen.
            var temporary = descriptorPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(descriptor, DescriptorJson), cancellationToken).ConfigureAwait(false);
                File.Move(temporary, descriptorPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        catch
        {
            // On a write failure the listener is closed and the fields stay unset, so the instance
            // remains unstarted.
            listener.Close();
            throw;
        }

        // State is assigned only after the descriptor is in place, and _limits is set before the
        // loop starts because HandleAsync reads it.
        _limits = limits;
        _token = Encoding.ASCII.GetBytes(descriptor.Token);
        _descriptorPath = descriptorPath;
        _nonce = descriptor.SessionNonce;
        _listener = listener;
        _loop = Task.Run(() => ReceiveLoopAsync(listener));
        return descriptor;
    }

    private async Task ReceiveLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw one of these exceptions, which ends
            // the loop.
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // A failed response to one client is ignored so the loop keeps serving later requests.
            try
            {
                context.Response.StatusCode = await HandleAsync(context.Request).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Wrong methods and bad tokens are answered without a diagnostic. FixedTimeEquals returns
    /// false when the lengths differ, so a missing header never matches.
    /// </summary>
    private async Task<int> HandleAsync(HttpListenerRequest request)
    {
        var limits = _limits!;
        if (request.HttpMethod != "POST") return 405;
        var presented = Encoding.ASCII.GetBytes(request.Headers[TokenHeader] ?? string.Empty);
        if (!CryptographicOperations.FixedTimeEquals(presented, _token)) return 401;

        var body = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        // The body is read in 8 KiB chunks and rejected as soon as it passes MaxEnvelopeBytes, so
        // at most one chunk beyond the limit is buffered.
        while ((read = await request.InputStream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            body.Write(buffer, 0, read);
            if (body.Length > limits.MaxEnvelopeBytes) return Reject("envelope_too_large", 413);
        }
        var envelope = body.ToArray();

        string type, epoch;
        long sequence;
        try
        {
            // Nesting deeper than MaxJsonDepth raises a JsonException. A non-string type or
            // appEpochId makes GetString throw InvalidOperationException; both end as
            // envelope_invalid.
            using var document = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = limits.MaxJsonDepth });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var typeElement) || typeElement.GetString() is not { Length: > 0 } typeText
                || !root.TryGetProperty("appEpochId", out var epochElement) || epochElement.GetString() is not { Length: > 0 } epochText
                || !root.TryGetProperty("sequence", out var sequenceElement) || !sequenceElement.TryGetInt64(out sequence) || sequence <= 0
                || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
                return Reject("envelope_invalid", 400);
            type = typeText;
            epoch = epochText;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return Reject("envelope_invalid", 400);
        }

        // hello and setup_snapshot envelopes also have their own size caps on top of the general
        // envelope limit.
        if (type == "hello" && envelope.Length > limits.MaxHelloBytes) return Reject("hello_too_large", 413);
        if (type == "setup_snapshot" && envelope.Length > limits.MaxSetupBytes) return Reject("setup_too_large", 413);

        lock (_gate)
        {
            // A new app epoch resets the sequence to 0, so a restarted app beginning at 1 is
            // accepted.
            if (epoch != _epoch)
            {
                _epoch = epoch;
                _lastSequence = 0;
            }
            // If the last sequence is 5, a 5 or a 3 is noted as a regression and refused with 409.
            // An 8 is noted as a gap from 5 to 8 but still accepted.
            if (sequence <= _lastSequence)
            {
                Note(new CspCompetitionGap("sequence_regression", _lastSequence, sequence));
                return 409;
            }
            if (_lastSequence > 0 && sequence != _lastSequence + 1)
                Note(new CspCompetitionGap("sequence_gap", _lastSequence, sequence));
            // The sequence advances before the queue check, so a message dropped with 503 still
            // counts and resending it is then a regression.
            _lastSequence = sequence;

            if (_queue.Count >= limits.MaxQueuedMessages || _queuedBytes + envelope.Length > limits.MaxQueuedBytes)
            {
                Interlocked.Increment(ref _dropped);
                return 503;
            }
            // Each observation is stamped with the Stopwatch timestamp at which it was accepted.
            _queue.Enqueue(new CspCompetitionObservation(type, epoch, sequence, Stopwatch.GetTimestamp(), envelope));
            _queuedBytes += envelope.Length;
        }
        return 202;
    }

    /// <summary>
    /// Rejection diagnostics carry no sequence values.
    /// </summary>
    private int Reject(string code, int status)
    {
        lock (_gate) Note(new CspCompetitionGap(code, null, null));
        return status;
    }

    /// <summary>
    /// Callers hold _gate. Before start _limits is null, so the cap is 0 and nothing is recorded.
    /// </summary>
    private void Note(CspCompetitionGap gap)
    {
        if (_diagnostics.Count < (_limits?.MaxDiagnosticsPerAttempt ?? 0)) _diagnostics.Add(gap);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var listener = _listener;
        _listener = null;
        listener?.Close();
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { }
        }
        if (_descriptorPath is not null && _nonce is not null) DeleteOwnDescriptor(_descriptorPath, _nonce);
    }

    /// <summary>
    /// Deletes the file only while its sessionNonce is this session's, so a descriptor written
    /// later by another receiver at the same path is left alone. Read and parse errors are
    /// swallowed, and the document is closed before deleting.
    /// </summary>
    private static void DeleteOwnDescriptor(string path, string nonce)
    {
        try
        {
            if (!File.Exists(path)) return;
            using (var document = JsonDocument.Parse(File.ReadAllBytes(path)))
            {
                if (!document.RootElement.TryGetProperty("sessionNonce", out var value) || value.GetString() != nonce) return;
            }
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }
}
