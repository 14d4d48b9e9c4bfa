/*
 * Finds the agent executable next to the client and starts it hidden, unless a live process
 * already runs from that same path. It stops agents by raising a shutdown signal, waiting, and
 * then killing the whole process tree. Each method lists agent processes by name and disposes that
 * list in a finally block; only the handle from Process.Start is kept in static state. A
 * descriptor file marks a running attempt that only an Update stop may interrupt, and StartAgent
 * and Restart back off while that protection holds.
 */
using System.Diagnostics;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>Desktop-only process management for the Agent binary bundled next to the client.</summary>
public static class AgentManager
{
    /// <summary>
    /// Handle from the last start. It is never read here; it is only disposed and cleared once a
    /// stop finds no agent or has stopped them.
    /// </summary>
    private static Process? _agentProcess;
    public static void StartAgent()
    {
        try
        {
            // With no bundled executable there is nothing to start, so the method returns quietly,
            // as it does for any exception caught below.
            var path = TryResolveAgentPath();
            if (path is null) return;

            // Compare by binary path, not process name. A stale/old binary must never make the client report a live agent.
            var existing = FindAgents();
            try
            {
                // A live agent from the same full path means there is nothing to do. Any other
                // listed process, such as a binary elsewhere, is first stopped with Restart
                // intent, and no second agent starts if a protected attempt kept it running.
                if (existing.Any(process => SameBinary(process, path))) return;
                if (existing.Length > 0)
                {
                    var stopOutcome = StopAgent(AgentStopIntent.Restart);
                    if (stopOutcome is AgentStopOutcome.CompetitiveAttemptPreserved or AgentStopOutcome.CompetitiveStopTimedOut) return;
                }
            }
            finally
            {
                // StopAgent takes and disposes its own fresh list, so this list is released
                // separately.
                Dispose(existing);
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path) ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Pass resolved data directory to the agent process.
            LocalAppSettings.ApplyDataDirectoryTo(startInfo);
            _agentProcess = Process.Start(startInfo);
        }
        catch
        {
        }
    }

    public static AgentStopOutcome PrepareForClientStartup() => StopAgent(AgentStopIntent.ClientStartup);

    /// <summary>
    /// No processes gives NotRunning. A protected attempt with any intent but Update is kept
    /// without a signal. Otherwise the signal is sent and the code waits up to the timeout (default
    /// 15 s); protected attempts that outlast it are left running, and others are killed with their
    /// trees and given 2 s more.
    /// </summary>
    public static AgentStopOutcome StopAgent(AgentStopIntent intent = AgentStopIntent.UserInterfaceExit, TimeSpan? timeout = null)
    {
        var processes = FindAgents();
        try
        {
            if (processes.Length == 0)
            {
                DisposeTrackedProcess();
                return AgentStopOutcome.NotRunning;
            }

            // This check runs before the signal, so a protected attempt never gets the shutdown
            // request unless the intent is Update.
            var competitiveAttemptOwned = IsCompetitiveAttemptOwned(processes, CompetitionDescriptorPath());
            if (competitiveAttemptOwned && intent != AgentStopIntent.Update) return AgentStopOutcome.CompetitiveAttemptPreserved;

            using (var shutdown = new AgentShutdownSignal())
                shutdown.Request();

            if (WaitForExit(processes, timeout ?? GracefulStopTimeout))
            {
                DisposeTrackedProcess();
                return AgentStopOutcome.StoppedGracefully;
            }

            if (competitiveAttemptOwned) return AgentStopOutcome.CompetitiveStopTimedOut;

            foreach (var process in processes)
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }
            // StoppedAfterTimeout is returned whether or not this second wait succeeds.
            WaitForExit(processes, TimeSpan.FromSeconds(2));
            DisposeTrackedProcess();
            return AgentStopOutcome.StoppedAfterTimeout;
        }
        finally
        {
            Dispose(processes);
        }
    }

    /// <summary>
    /// Update intent skips the early preserve branch, so false comes only from
    /// CompetitiveStopTimedOut, a protected attempt that ignored the signal.
    /// </summary>
    public static bool TryStopForUpdate()
    {
        var outcome = StopAgent(AgentStopIntent.Update);
        return outcome is AgentStopOutcome.NotRunning
            or AgentStopOutcome.StoppedGracefully
            or AgentStopOutcome.StoppedAfterTimeout;
    }
    public static string? TryResolveAgentPath()
    {
        // Only the executable in the client's base directory counts, and its full path is what
        // SameBinary compares against.
        var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeldeVel.Agent.exe");
        return File.Exists(bundled) ? Path.GetFullPath(bundled) : null;
    }
    public static bool IsRunning
    {
        get
        {
            var processes = FindAgents();
            // SafeHasExited treats an unreadable process as exited, so only processes confirmed
            // alive count.
            try { return processes.Any(process => !SafeHasExited(process)); }
            finally { Dispose(processes); }
        }
    }

    /// <summary>
    /// Running age of the longest-running live agent process, as of right now. Null if the agent is
    /// not running or no start time can be read.
    /// </summary>
    public static TimeSpan? RunningAge
    {
        get
        {
            var agents = FindAgents();
            try
            {
                TimeSpan? age = null;
                foreach (var agent in agents)
                {
                    try
                    {
                        if (agent.HasExited) continue;
                        // StartTime is local time, so it is compared with DateTime.Now. For
                        // example, agents started 5 and 2 minutes ago give 5 minutes, because the
                        // largest age is kept.
                        var processAge = DateTime.Now - agent.StartTime;
                        if (age is null || processAge > age.Value) age = processAge;
                    }
                    catch (Exception) { } // A process may exit or deny StartTime between enumeration and inspection.
                }
                return age;
            }
            finally { Dispose(agents); }
        }
    }

    public static bool Restart()
    {
        // Only a preserved attempt blocks the restart. The return value is checked right after
        // Process.Start, so it reflects whether any agent looks alive at that moment.
        if (StopAgent(AgentStopIntent.Restart) == AgentStopOutcome.CompetitiveAttemptPreserved) return false;
        StartAgent();
        return IsRunning;
    }

    internal static bool IsCompetitiveAttemptOwned(IReadOnlyCollection<Process> agents, string descriptorPath)
    {
        // This needs a live agent and an existing file. The file counts only as a JSON object with
        // the expected kind, descriptorVersion 1, a non-empty GUID attemptId and a non-blank
        // string sessionNonce, and read or parse errors yield false.
        if (!agents.Any(process => !SafeHasExited(process)) || !File.Exists(descriptorPath)) return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(descriptorPath));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("kind", out var kind)
                && kind.GetString() == CompetitionDescriptorKind
                && root.TryGetProperty("descriptorVersion", out var version)
                && version.TryGetInt32(out var descriptorVersion)
                && descriptorVersion == 1
                && root.TryGetProperty("attemptId", out var attemptId)
                && Guid.TryParse(attemptId.GetString(), out var attempt)
                && attempt != Guid.Empty
                && root.TryGetProperty("sessionNonce", out var sessionNonce)
                && sessionNonce.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(sessionNonce.GetString());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>
    /// Fixed location under the user's Documents folder where the attempt descriptor is looked for.
    /// </summary>
    internal static string CompetitionDescriptorPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Assetto Corsa", "cfg", "extension", "state", "lua", "app", "SeldeVelCapture", "endpoint.json");

    /// <summary>
    /// Matches by process name only, so same-named executables from any location are returned;
    /// callers must dispose them.
    /// </summary>
    private static Process[] FindAgents() => Process.GetProcessesByName("SeldeVel.Agent");

    /// <summary>
    /// A process that has exited, or whose main module cannot be read, counts as a different
    /// binary. Paths are compared without regard to case.
    /// </summary>
    private static bool SameBinary(Process process, string expected)
    {
        try
        {
            return !process.HasExited
                && process.MainModule?.FileName is { } file
                && Path.GetFullPath(file).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Processes are awaited one after another against a single deadline. With 15 s, if the first
    /// takes 10 s, the second gets 5 s. The method returns false at the first one still running.
    /// InvalidOperationException is treated as already exited, and the wait is capped at
    /// int.MaxValue milliseconds.
    /// </summary>
    private static bool WaitForExit(IEnumerable<Process> processes, TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();
        foreach (var process in processes)
        {
            try
            {
                var remaining = timeout - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero
                    || !process.WaitForExit((int)Math.Min(remaining.TotalMilliseconds, int.MaxValue)))
                    return false;
            }
            catch (InvalidOperationException) { }
        }
        return true;
    }

    /// <summary>
    /// Any error reading the state counts as exited.
    /// </summary>
    private static bool SafeHasExited(Process process)
    {
        try { return process.HasExited; }
        catch { return true; }
    }

    private static void Dispose(IEnumerable<Process> processes)
    {
        foreach (var process in processes) process.Dispose();
    }

    private static void DisposeTrackedProcess()
    {
        _agentProcess?.Dispose();
        _agentProcess = null;
    }

    /// <summary>
    /// Must match the "kind" value in the descriptor file.
    /// </summary>
    private const string CompetitionDescriptorKind = "seldevel-csp-competition-endpoint";
    private static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(15);
}

/// <summary>Reads the agent binary version for the UI without importing agent-only packages.</summary>
public static class AgentVersionProbe
{
    /// <summary>
    /// Prefers ProductVersion and falls back to FileVersion, both trimmed. It returns null when
    /// there is no binary, both are blank, or reading fails.
    /// </summary>
    public static string? TryReadInformationalVersion()
    {
        try
        {
            var path = AgentManager.TryResolveAgentPath();
            if (path is null) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.ProductVersion)) return info.ProductVersion.Trim();
            return string.IsNullOrWhiteSpace(info.FileVersion) ? null : info.FileVersion.Trim();
        }
        catch { return null; }
    }
}
