using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Outcome tokens of the last endpoint-control operation retained in the Agent's endpoint state.
/// </summary>
public static class AgentChangeOutcome
{
    /// <summary>Change was applied.</summary>
    public const string Applied = "applied";
    /// <summary>Requested port conflicted with another listener.</summary>
    public const string Conflict = "conflict";
    /// <summary>Binding the requested port was not permitted.</summary>
    public const string Permission = "permission";
    /// <summary>Requested value was invalid.</summary>
    public const string Invalid = "invalid";
    /// <summary>Change failed.</summary>
    public const string Failed = "failed";

    /// <summary>True if the outcome is <see cref="Applied"/>.</summary>
    public static bool IsSuccess(string outcome) => outcome == Applied;
}

/// <summary>
/// Last endpoint-control operation retained in the Agent's endpoint state. Use <see cref="AgentChangeOutcome"/> with
/// the <see cref="Outcome"/> string.
/// </summary>
public sealed class AgentEndpointChange
{
    /// <summary>Revision of this change.</summary>
    public long Revision { get; set; }

    /// <summary>Port requested for this change, if any.</summary>
    public int? RequestedPort { get; set; }

    /// <summary>Port actually listening after this change, if any.</summary>
    public int? ActivePort { get; set; }

    /// <summary>Outcome token: applied, conflict, permission, invalid, failed. Default is failed.</summary>
    public string Outcome { get; set; } = AgentChangeOutcome.Failed;

    /// <summary>Optional description of the outcome.</summary>
    public string? Detail { get; set; }

    /// <summary>UTC timestamp when this change was recorded.</summary>
    public DateTime AtUtc { get; set; }
}

/// <summary>
/// Private local-agent WebSocket protocol (<c>seldevel.agent.v1</c>) shared by the agent endpoint and the client,
/// so both use the same path-to-channel mapping.
/// </summary>
public static class AgentLocalProtocol
{
    /// <summary>WebSocket sub-protocol identifier for the private local-agent protocol.</summary>
    public const string SubProtocol = "seldevel.agent.v1";

    /// <summary>
    /// Maps a WebSocket path to an internal channel name. Returns <c>"telemetry"</c> for <c>/</c>,
    /// <c>"events"</c> for <c>/events</c>, or null for an unrecognised path. Trailing slashes are ignored;
    /// matching is ordinal and case-sensitive.
    /// </summary>
    public static string? ChannelForPath(string? absolutePath) => (absolutePath ?? "/").TrimEnd('/') switch
    {
        "" => "telemetry",
        "/events" => "events",
        _ => null,
    };

    /// <summary>
    /// Returns the agent-local WebSocket path for the given channel name: <c>"/events"</c> for <c>"events"</c>,
    /// otherwise <c>"/"</c>.
    /// </summary>
    public static string PathForChannel(string channel) => channel == "events" ? "/events" : "/";
}

/// <summary>
/// Client/agent version compatibility check. Build metadata after <c>+</c> is ignored. Unparseable or empty input
/// is accepted.
/// </summary>
public static class AgentCompatibility
{
    /// <summary>
    /// True if both versions parse and are equal, or if either cannot be parsed.
    /// </summary>
    public static bool IsCompatible(string agentVersion, string clientVersion)
        => TryParse(agentVersion, out var agent) && TryParse(clientVersion, out var client)
            ? agent.Equals(client)
            : true;

    /// <summary>
    /// Only the part before the first '+' is parsed, so "1.4.0+abc123" and "1.4.0+def456" compare
    /// as the same version. If either side fails to parse, IsCompatible returns true.
    /// </summary>
    private static bool TryParse(string? text, out SeldeVel.Shared.Versioning.ProductVersion version)
        => SeldeVel.Shared.Versioning.ProductVersion.TryParse(
            text?.Split('+')[0].Trim(),
            out version);
}

/// <summary>
/// Control metadata for the local agent endpoint, persisted in the agent workspace. It carries no telemetry.
/// </summary>
/// <remarks>
/// The file's presence is never proof of a live agent: <see cref="AgentEndpointStateFile.Inspect"/> also checks the
/// format version, the root, that the process is alive with a matching <see cref="StartedAtUtc"/>, and that the
/// agent is listening.
/// </remarks>
public sealed class AgentEndpointState
{
    /// <summary>Current on-disk format revision.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>The filename (no directory) of the endpoint state file inside the agent workspace.</summary>
    public const string FileName = "agent-endpoint.json";

    /// <summary>On-disk format revision; unknown values are rejected on inspection.</summary>
    [JsonRequired]
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>Process ID of the agent host that owns this state.</summary>
    [JsonRequired]
    public int Pid { get; set; }

    /// <summary>UTC timestamp when the agent process started; used to detect stale state and PID reuse.</summary>
    [JsonRequired]
    public DateTime StartedAtUtc { get; set; }

    /// <summary>Unique identifier for this agent process instance.</summary>
    [JsonRequired]
    public string RunId { get; set; } = string.Empty;

    /// <summary>Workspace root the state belongs to.</summary>
    [JsonRequired]
    public string Root { get; set; } = string.Empty;

    /// <summary>Binding mode text; defaults to <c>"auto"</c>.</summary>
    public string Mode { get; set; } = "auto";

    /// <summary>Version of the agent build.</summary>
    public string? AgentVersion { get; set; }

    /// <summary>Requested port, if any.</summary>
    public int? RequestedPort { get; set; }

    /// <summary>Port the agent listens on, if any.</summary>
    public int? ActivePort { get; set; }

    /// <summary>True if the agent HTTP listener is currently bound to <see cref="ActivePort"/>.</summary>
    public bool Listening { get; set; }

    /// <summary>Configuration revision applied by this agent process.</summary>
    public long AppliedRevision { get; set; }

    /// <summary>Latest change request and its outcome.</summary>
    public AgentEndpointChange? LastChange { get; set; }

    /// <summary>UTC timestamp of the last state write.</summary>
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// First frame sent on a channel WebSocket, identifying the agent process and root. Clients compare it with
/// the persisted <see cref="AgentEndpointState"/> to verify they are still connected to the same agent process.
/// </summary>
public sealed class AgentHello
{
    /// <summary>Frame type of the hello frame.</summary>
    public const string HelloType = "hello";
    /// <summary>Telemetry WebSocket channel name.</summary>
    public const string TelemetryChannel = "telemetry";
    /// <summary>Event-stream WebSocket channel name.</summary>
    public const string EventsChannel = "events";
    /// <summary>Frame type; must equal <see cref="HelloType"/>.</summary>
    [JsonRequired]
    public string Type { get; set; } = HelloType;
    /// <summary>Frame schema revision; must equal the current format version.</summary>
    [JsonRequired] public int FormatVersion { get; set; } = AgentEndpointState.CurrentFormatVersion;
    /// <summary>Channel name; matched against the channel the client expects.</summary>
    [JsonRequired] public string Channel { get; set; } = TelemetryChannel;
    /// <summary>Agent run identifier; matched against the persisted state.</summary>
    [JsonRequired] public string RunId { get; set; } = string.Empty;
    /// <summary>Agent process PID; matched against the persisted state.</summary>
    [JsonRequired] public int Pid { get; set; }
    /// <summary>Agent process start time in UTC; matched against the persisted state exactly.</summary>
    [JsonRequired] public DateTime StartedAtUtc { get; set; }
    /// <summary>Agent workspace root; compared with the client's expected root.</summary>
    [JsonRequired] public string Root { get; set; } = string.Empty;

    /// <summary>
    /// True when this frame identifies the same agent process, channel and root as the persisted state.
    /// </summary>
    public bool Matches(AgentEndpointState state, string expectedRoot, string expectedChannel)
        => string.Equals(Type, HelloType, StringComparison.Ordinal)
            && FormatVersion == AgentEndpointState.CurrentFormatVersion
            && string.Equals(Channel, expectedChannel, StringComparison.Ordinal)
            && string.Equals(RunId, state.RunId, StringComparison.Ordinal)
            && Pid == state.Pid
            && StartedAtUtc.ToUniversalTime().Ticks == state.StartedAtUtc.ToUniversalTime().Ticks
            && AgentEndpointStateFile.SameRoot(Root, expectedRoot);
}

/// <summary>Result of reading one process-qualified endpoint state file.</summary>
public sealed record AgentEndpointInspection(
    AgentEndpointInspectionResult Result,
    AgentEndpointState? State)
{
    /// <summary>True if <see cref="Result"/> is <see cref="AgentEndpointInspectionResult.Usable"/>.</summary>
    public bool IsUsable => Result == AgentEndpointInspectionResult.Usable;
}

/// <summary>
/// Crash-safe atomic writer and tolerant reader for the Agent's endpoint state file. Call <see cref="Read"/> for raw
/// access or <see cref="Inspect"/> for verified discovery usable by clients.
/// </summary>
public static class AgentEndpointStateFile
{
    /// <summary>Returns the path to the endpoint state file for <paramref name="root"/>.</summary>
    public static string PathFor(string root) => Path.Combine(root, AgentEndpointState.FileName);

    /// <summary>
    /// Normalizes a root path for comparison by computing its absolute form and stripping any trailing directory
    /// separators.
    /// </summary>
    public static string NormalizeRoot(string root)
        => Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// True when both roots resolve to the same normalized absolute path, compared case-insensitively.
    /// Returns false for null/blank inputs or when normalization throws.
    /// </summary>
    public static bool SameRoot(string? a, string? b)
    {
        // Blank roots never match, not even each other, so a state file with an empty Root is
        // reported as WrongRoot.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // GetFullPath can throw on malformed paths, which counts as a mismatch. The comparison
        // ignores case and trailing separators, so "C:\Work\" and "c:\work" match.
        try { return string.Equals(NormalizeRoot(a), NormalizeRoot(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>Returns the UTC start time of the process identified by <paramref name="pid"/>, or null if the process has exited or cannot be queried.</summary>
    public static DateTime? LookupProcessStartUtc(int pid)
    {
        // GetProcessById throws when no such PID exists, and StartTime can throw when access is
        // denied. Either way the result is null, and the caller treats the state as stale.
        try
        {
            using var process = Process.GetProcessById(pid);
            // StartTime is local time, so it is converted here to line up with the UTC value
            // stored in the state.
            return process.HasExited ? null : process.StartTime.ToUniversalTime();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Nulls are always
    /// written. A missing JsonRequired member makes deserialization throw, and Read reports that as
    /// Corrupt.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Atomically replaces the state file (temp write + overwrite move) and retries transient lock/access errors for a short bounded window.
    /// </summary>
    public static void Write(string root, AgentEndpointState state)
    {
        Directory.CreateDirectory(root);
        var path = PathFor(root);
        // The pid and a GUID in the temp name keep concurrent writers from sharing a temp file.
        // Keeping it in the same directory makes the move a rename on one volume, so readers see
        // either the old file or the whole new one.
        var temporary = Path.Combine(root, $"{AgentEndpointState.FileName}.{state.Pid}.{Guid.NewGuid():N}.tmp");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // Attempts 0 to 4 swallow the error and sleep 20 ms. The move at attempt 5 rethrows,
            // so there are at most six moves and about 100 ms of waiting.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.Move(temporary, path, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 5) { Thread.Sleep(20); }
                catch (UnauthorizedAccessException) when (attempt < 5) { Thread.Sleep(20); }
            }
        }
        finally
        {
            // The temp file only survives here if the move never succeeded. Cleanup errors are
            // swallowed so they cannot replace an exception from the write or move.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Tolerant reader that parses the state file and classifies the result as missing, corrupt or readable.
    /// Use <see cref="Inspect"/> instead for inspection usable by clients.
    /// </summary>
    public static AgentEndpointInspection Read(string root)
    {
        var path = PathFor(root);
        try
        {
            if (!File.Exists(path)) return new(AgentEndpointInspectionResult.Missing, null);
            // Write and Delete sharing let a writer's replace-by-move or a DeleteIfOwned go ahead
            // while this read is open.
            using var stream = new FileStream(path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var state = JsonSerializer.Deserialize<AgentEndpointState>(stream, Json);
            // A blank RunId is treated as Corrupt, because ownership checks and hello matching
            // both key on RunId.
            return state is null || string.IsNullOrWhiteSpace(state.RunId)
                ? new(AgentEndpointInspectionResult.Corrupt, null)
                : new(AgentEndpointInspectionResult.Usable, state);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // This also covers a file that is valid JSON but lacks a JsonRequired property.
            return new(AgentEndpointInspectionResult.Corrupt, null);
        }
    }

    /// <summary>
    /// Verified inspection usable by clients. Steps:
    /// <list type="number">
    /// <item>Read the raw state (see <see cref="Read"/>): <see cref="AgentEndpointInspectionResult.Missing"/> /
    /// <see cref="AgentEndpointInspectionResult.Corrupt"/>.</item>
    /// <item>Reject unsupported format versions: <see cref="AgentEndpointInspectionResult.UnsupportedFormat"/>.</item>
    /// <item>Reject roots that don't match the expected root: <see cref="AgentEndpointInspectionResult.WrongRoot"/>.</item>
    /// <item>Reject processes that are gone or whose start-time mismatches:
    /// <see cref="AgentEndpointInspectionResult.StaleProcess"/>.</item>
    /// <item>Reject when <see cref="AgentEndpointState.Listening"/> is false or <see cref="AgentEndpointState.ActivePort"/> is
    /// outside 1-65535: <see cref="AgentEndpointInspectionResult.NotListening"/>.</item>
    /// <item>Otherwise: <see cref="AgentEndpointInspectionResult.Usable"/>.</item>
    /// </list>
    /// </summary>
    public static AgentEndpointInspection Inspect(string root, Func<int, DateTime?>? processStartLookup = null)
    {
        // Missing and Corrupt come straight from Read with a null State. Every later result
        // carries the parsed state so callers can report why it was rejected.
        var raw = Read(root);
        var state = raw.State;
        if (state is null) return raw;
        if (state.FormatVersion != AgentEndpointState.CurrentFormatVersion)
            return new(AgentEndpointInspectionResult.UnsupportedFormat, state);
        // The root is checked before liveness, so a copied or moved state file is reported as
        // WrongRoot even when its process is alive.
        if (!SameRoot(state.Root, root))
            return new(AgentEndpointInspectionResult.WrongRoot, state);
        // A null processStartLookup falls back to querying the real process table.
        if (!IsLiveProcess(state, processStartLookup))
            return new(AgentEndpointInspectionResult.StaleProcess, state);
        // A live process is still unusable until its listener is bound. Example: Listening true
        // with ActivePort 0 gives NotListening.
        if (!state.Listening || state.ActivePort is null or < 1 or > 65535)
            return new(AgentEndpointInspectionResult.NotListening, state);
        return new(AgentEndpointInspectionResult.Usable, state);
    }

    /// <summary>
    /// Removes the state file only if its run id matches <paramref name="runId"/>, so a stale host shutting down
    /// does not delete a successor's file.
    /// </summary>
    /// <returns>True if the file was deleted; false if the file was missing, had a different run id, or could not be deleted.</returns>
    public static bool DeleteIfOwned(string root, string runId)
    {
        // A missing, corrupt or blank-RunId file is never treated as owned, so nothing is deleted.
        var current = Read(root).State;
        if (current is null || !string.Equals(current.RunId, runId, StringComparison.Ordinal)) return false;
        try
        {
            File.Delete(PathFor(root));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns true when the process identified by the state's PID exists and has the same start time as recorded
    /// in the state (within 50ms, normalized to UTC).
    /// </summary>
    /// <param name="processStartLookup">Injected lookup function. Defaults to <see cref="LookupProcessStartUtc"/>.</param>
    public static bool IsLiveProcess(AgentEndpointState state, Func<int, DateTime?>? processStartLookup = null)
    {
        // Tests can inject a lookup to avoid depending on real processes.
        var lookup = processStartLookup ?? LookupProcessStartUtc;
        var started = lookup(state.Pid);
        // A reused PID with a different start time fails this check. Example: a recorded start of
        // 12:00:00.000 passes against 12:00:00.030 and fails against 12:00:00.060. Hello matching
        // uses exact ticks instead.
        return started is not null
               && Math.Abs((started.Value.ToUniversalTime() - state.StartedAtUtc.ToUniversalTime()).TotalMilliseconds) < 50;
    }
}

/// <summary>
/// Exclusive per-root Agent lease, held as an unshared lock file. If the holder crashes, the lock is released with its process.
/// </summary>
public sealed class AgentEndpointLease : IDisposable
{
    /// <summary>File name of the lease inside the workspace root.</summary>
    public const string FileName = "agent-endpoint.lock";

    /// <summary>
    /// This stays null after Dispose. The open handle is the lease itself.
    /// </summary>
    private FileStream? _handle;

    private AgentEndpointLease(FileStream handle) => _handle = handle;

    /// <summary>
    /// Tries to acquire the lease for <paramref name="root"/> with <see cref="FileShare.None"/>.
    /// Returns null if the file cannot be opened (e.g. locked by another process).
    /// </summary>
    public static AgentEndpointLease? TryAcquire(string root)
    {
        try
        {
            Directory.CreateDirectory(root);
            // FileShare.None makes a second open fail while any handle exists. OpenOrCreate leaves
            // the file in place, so the open handle holds the lock, not whether the file exists.
            // The OS closes the handle when the holder's process ends.
            var handle = new FileStream(
                Path.Combine(root, FileName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // Ownership of the handle passes to the lease, and disposing the lease releases it.
            return new AgentEndpointLease(handle);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Idempotent: closing the file releases the lock.</summary>
    public void Dispose() => Interlocked.Exchange(ref _handle, null)?.Dispose();
}

/// <summary>
/// Advisory cross-process synchronization and atomic writes for small local files. The lock is a named mutex
/// derived from a hash of the file's full path.
/// </summary>
public static class SharedFileAccess
{
    /// <summary>
    /// Runs <paramref name="action"/> under an exclusive named mutex derived from <paramref name="path"/>.
    /// Throws <see cref="IOException"/> if the mutex cannot be acquired within <paramref name="timeoutMs"/>.
    /// </summary>
    public static T WithExclusive<T>(string path, Func<T> action, int timeoutMs = 5000)
    {
        // Uppercasing maps different-case spellings of one path to the same mutex.
        var full = Path.GetFullPath(path).ToUpperInvariant();
        // Hashing keeps separators and arbitrary path length out of the mutex name. 24 hex
        // characters are the first 12 bytes of the SHA-256 digest.
        var suffix = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(full))).Substring(0, 24);
        // The Local\ prefix scopes the mutex to the current session, so only processes in that
        // session exclude one another.
        using var mutex = new Mutex(initiallyOwned: false, @"Local\SeldeVel-file-" + suffix);
        var acquired = false;
        try
        {
            // An abandoned mutex means its previous holder exited while owning it. Ownership still
            // passes to this thread, so the wait counts as acquired.
            try { acquired = mutex.WaitOne(timeoutMs); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("Timed out waiting for exclusive access to " + Path.GetFileName(path));
            return action();
        }
        finally
        {
            // ReleaseMutex throws when the thread does not own the mutex, so it is only called
            // after a successful wait.
            if (acquired) mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Void convenience overload of <see cref="WithExclusive{T}"/>.
    /// </summary>
    public static void WithExclusive(string path, Action action, int timeoutMs = 5000)
        => WithExclusive<int>(path, () => { action(); return 0; }, timeoutMs);

    /// <summary>
    /// Atomically writes <paramref name="content"/> to <paramref name="path"/> (temp write + overwrite move) and retries transient errors for a short window.
    /// </summary>
    public static void WriteAtomically(string path, string content)
    {
        // The temp file sits beside the target so the move stays a rename on one volume.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, content);
            // Up to six moves with 20 ms sleeps between them, after which the last error
            // propagates.
            for (var attempt = 0; ; attempt++)
            {
                try { File.Move(temporary, path, overwrite: true); break; }
                catch (IOException) when (attempt < 5) { Thread.Sleep(20); }
                catch (UnauthorizedAccessException) when (attempt < 5) { Thread.Sleep(20); }
            }
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

/// <summary>
/// Inter-process shutdown signal for a detached Agent host, backed by a named manual-reset event.
/// </summary>
public sealed class AgentShutdownSignal : IDisposable
{
    private const string EventName = @"Local\SeldeVel.Agent.Shutdown";
    /// <summary>
    /// Every process in the session opens the same kernel event. initialState false only applies to
    /// whichever process creates it first. Manual reset keeps it signalled until Reset, so every
    /// waiter and poller sees the request.
    /// </summary>
    private readonly EventWaitHandle _event = new(false, EventResetMode.ManualReset, EventName);
    /// <summary>True if a shutdown has been requested.</summary>
    public bool IsRequested => _event.WaitOne(0);
    /// <summary>Requests shutdown.</summary>
    public void Request() => _event.Set();
    /// <summary>Clears any pending request.</summary>
    public void Reset() => _event.Reset();
    /// <summary>Releases the event handle.</summary>
    public void Dispose() => _event.Dispose();
}

/// <summary>
/// Validation and normalization of the remote service origin: an absolute HTTP(S) URL without credentials,
/// path, query or fragment.
/// </summary>
public static class ApiServiceOrigin
{
    public static bool TryNormalize(string? value, out string origin)
    {
        // On any failure, origin is left as an empty string.
        origin = "";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0
            || uri.AbsolutePath != "/"
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || !LocalAppSettings.TryNormalizeBackendUrl(value, out var normalized))
        {
            return false;
        }
        origin = normalized;
        return true;
    }

    /// <summary>
    /// This throws ArgumentException wherever TryNormalize would return false.
    /// </summary>
    public static string Normalize(string? value)
        => TryNormalize(value, out var origin)
            ? origin
            : throw new ArgumentException("An HTTP(S) service origin without credentials, path, query or fragment is required.", nameof(value));
}

/// <summary>
/// Path computations for the local competition data under a root folder.
/// </summary>
public static class CompetitionPaths
{
    /// <summary>
    /// Example: root "D:\data" gives "D:\data\competition\outbox.db" and
    /// "D:\data\competition\exports".
    /// </summary>
    public static string Directory(string root) => Path.Combine(root, "competition");
    public static string OutboxDatabase(string root) => Path.Combine(Directory(root), "outbox.db");
    public static string ExportDirectory(string root) => Path.Combine(Directory(root), "exports");
}
