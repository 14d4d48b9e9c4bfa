using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>
/// What the Client can tell about its link to the local Agent from the Agent's process and its published endpoint
/// state: the kind of link, the port in use, the last port change the Agent handled and, when that change did not
/// apply, the failure.
/// </summary>
public sealed record LocalAgentLinkSnapshot(
    LocalAgentLinkKind Kind,
    int? ActivePort,
    bool VersionMismatch,
    AgentEndpointChange? LastChange,
    AgentEndpointChange? Failure);

public static class LocalAgentLink
{
    /// <summary>How long a freshly started Agent may take to publish a listening endpoint before it counts as unavailable.</summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    public static LocalAgentLinkSnapshot Evaluate(
        AgentEndpointInspection inspection,
        bool agentRunning,
        bool versionMismatch,
        TimeSpan? runningAge,
        string clientVersion)
    {
        var state = inspection.State;
        var lastChange = state?.LastChange;
        // Failure is the last change only when that change did not succeed. A successful last
        // change leaves it null.
        var failure = lastChange is not null && !AgentChangeOutcome.IsSuccess(lastChange.Outcome) ? lastChange : null;

        // A stopped Agent overrides whatever the endpoint record says. No port is reported and no
        // failure is shown.
        if (!agentRunning)
            return new(LocalAgentLinkKind.AgentOff, null, versionMismatch, lastChange, null);

        switch (inspection.Result)
        {
            case AgentEndpointInspectionResult.Usable:
                // A missing Agent version in the record compares as the empty string against the
                // Client version.
                var mixed = !AgentCompatibility.IsCompatible(state!.AgentVersion ?? string.Empty, clientVersion);
                return new(mixed ? LocalAgentLinkKind.MixedVersions : LocalAgentLinkKind.Active,
                    state.ActivePort, versionMismatch || mixed, lastChange, failure);
            case AgentEndpointInspectionResult.Corrupt:
            case AgentEndpointInspectionResult.UnsupportedFormat:
            case AgentEndpointInspectionResult.WrongRoot:
                return new(LocalAgentLinkKind.RecordUnavailable, null, versionMismatch, lastChange, failure);
        }

        // Missing, stale or not listening: a young Agent is still starting, unless it already reported a failure.
        var starting = runningAge is { } age && age < StartupGrace;
        // With no known age, the Agent is never treated as still starting.
        return new(starting && failure is null ? LocalAgentLinkKind.Waiting : LocalAgentLinkKind.Unavailable,
            null, versionMismatch, lastChange, failure);
    }

    /// <summary>Evaluates the link now, from the Agent process and the endpoint state in the data directory.</summary>
    public static LocalAgentLinkSnapshot Current()
    {
        // RunningAge is null exactly when no Agent process is running, and that also drives
        // agentRunning.
        var age = AgentManager.RunningAge;
        var inspection = AgentEndpointStateFile.Inspect(LocalAppSettings.DirectoryPath);
        return Evaluate(inspection, age.HasValue, ClientVersionStatus.Current.AgentMismatch, age,
            ClientVersionStatus.Current.Version.ToString());
    }

    /// <summary>
    /// Waits until the Agent has handled the port change of <paramref name="revision"/> (or a later one) and returns
    /// the link at that point; null when the Agent did not report it within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<LocalAgentLinkSnapshot?> WaitForRevisionAsync(long revision, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The deadline is checked after each read, so even a zero timeout reads the state once.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // Task.Run keeps the process and file inspection off the calling thread.
            var snapshot = await Task.Run(Current, cancellationToken);
            // A later revision also ends the wait, since it includes the requested change.
            if (snapshot.LastChange is { } change && change.Revision >= revision) return snapshot;
            if (DateTime.UtcNow >= deadline) return null;
            // Cancellation surfaces as an exception from Task.Run or Task.Delay rather than a null
            // result.
            await Task.Delay(PollInterval, cancellationToken);
        }
    }
}
