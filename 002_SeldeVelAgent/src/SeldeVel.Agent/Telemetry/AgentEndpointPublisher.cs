/*
 * Publishes this agent run's endpoint state to a state file under a local root directory, but only
 * while the run holds a lease on that root. The in-memory state starts with a fresh run id, the
 * process id, the start time, the root and the entry assembly's version. Later changes go through
 * PublishAsync, which applies the caller's mutation to a copy and adopts the copy only after the
 * file write succeeds. The lease is taken lazily and kept until Retire or Dispose releases it. At
 * that point the file is removed if it still matches this run. Lease and state changes are
 * serialized by one lock.
 */
using System.Diagnostics;
using System.Reflection;
using SeldeVel.Shared.LocalApp;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry;

public sealed class AgentEndpointPublisher : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _root;
    private readonly object _gate = new();
    private AgentEndpointLease? _lease;
    private AgentEndpointState _state;

    /// <summary>
    /// pid and startedAtUtc replace the current process's values when they are given. root defaults
    /// to the local app settings directory.
    /// </summary>
    public AgentEndpointPublisher(ILogger logger, string? root = null, int? pid = null, DateTime? startedAtUtc = null)
    {
        _logger = logger;
        _root = root ?? LocalAppSettings.DirectoryPath;
        // The Process object is needed only for its start time and is disposed at the end of the
        // constructor.
        using var exactProcess = Process.GetCurrentProcess();
        _state = new()
        {
            RunId = Guid.NewGuid().ToString("N"),
            Pid = pid ?? Environment.ProcessId,
            StartedAtUtc = startedAtUtc ?? exactProcess.StartTime.ToUniversalTime(),
            Root = _root,
            AgentVersion = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        };
    }

    public string RunId => _state.RunId;
    public string Root => _root;

    public bool OwnsRoot
    {
        get
        {
            // Becomes true once a lease is held and returns to false only after Retire.
            lock (_gate) return _lease is not null;
        }
    }

    public AgentHello CreateHello(string channel) => new()
    {
        Channel = channel,
        RunId = _state.RunId,
        Pid = _state.Pid,
        StartedAtUtc = _state.StartedAtUtc,
        Root = _root
    };

    public AgentEndpointState Snapshot()
    {
        // Returns a copy, so callers cannot change the published state in place.
        lock (_gate) return Clone(_state);
    }

    public bool TryAcquireOwnership()
    {
        lock (_gate)
        {
            // ??= keeps an existing lease and retries acquisition only while none is held. A null
            // result leaves ownership with another holder or an unavailable root.
            _lease ??= AgentEndpointLease.TryAcquire(_root);
            return _lease is not null;
        }
    }

    /// <summary>
    /// With the defaults there are up to five tries separated by 50 ms waits, so at most four
    /// waits, about 200 ms, before a warning is logged and false is returned. No wait follows the
    /// last try.
    /// </summary>
    public async Task<bool> PublishAsync(Action<AgentEndpointState> mutate, int attempts = 5, int delayMs = 50)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (TryPublishOnce(mutate)) return true;
            if (attempt + 1 < attempts) await Task.Delay(delayMs);
        }
        _logger.LogWarning("The local endpoint state could not be published (owner={Owner}).",
            OwnsRoot ? "this run" : "another process or unavailable");
        return false;
    }

    private bool TryPublishOnce(Action<AgentEndpointState> mutate)
    {
        lock (_gate)
        {
            _lease ??= AgentEndpointLease.TryAcquire(_root);
            if (_lease is null) return false;
            // The mutation runs on a clone, so a failed write leaves _state exactly as last
            // published. UpdatedAtUtc is stamped after the mutation and overwrites any value the
            // mutation set.
            var next = Clone(_state);
            mutate(next);
            next.UpdatedAtUtc = DateTime.UtcNow;
            try
            {
                AgentEndpointStateFile.Write(_root, next);
                _state = next;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // I/O and access errors count as a failed attempt that PublishAsync may retry, and
                // the lease is kept.
                return false;
            }
        }
    }

    public void Retire()
    {
        lock (_gate)
        {
            try
            {
                // The file is deleted only when this run holds the lease, and DeleteIfOwned is
                // given the run id to match against.
                if (_lease is not null) AgentEndpointStateFile.DeleteIfOwned(_root, _state.RunId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not retire the local endpoint state.");
            }
            finally
            {
                // The lease is released even when deletion fails. Clearing it means repeated
                // Retire or Dispose calls do nothing further.
                _lease?.Dispose();
                _lease = null;
            }
        }
    }

    public void Dispose() => Retire();

    /// <summary>
    /// Copies property by property, so only the properties listed here carry over from one
    /// published state to the next.
    /// </summary>
    private static AgentEndpointState Clone(AgentEndpointState source) => new()
    {
        FormatVersion = source.FormatVersion,
        RunId = source.RunId,
        Pid = source.Pid,
        StartedAtUtc = source.StartedAtUtc,
        Root = source.Root,
        AgentVersion = source.AgentVersion,
        Mode = source.Mode,
        RequestedPort = source.RequestedPort,
        ActivePort = source.ActivePort,
        Listening = source.Listening,
        AppliedRevision = source.AppliedRevision,
        LastChange = source.LastChange,
        UpdatedAtUtc = source.UpdatedAtUtc
    };
}
