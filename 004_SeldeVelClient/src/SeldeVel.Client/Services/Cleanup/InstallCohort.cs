using System.IO;
using System.Linq;
using System.Text.Json;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>Startup evidence used to classify the install cohort.</summary>
public sealed record InstallEvidence(bool VelopackFirstRun, bool PriorDataBeforeStart);

/// <summary>
/// Conservative cohort classification. Without evidence of a first run the cohort stays Unknown,
/// so an existing user is never classified as a fresh install.
/// </summary>
public static class InstallCohortProbe
{
    /// <summary>Prior-data markers looked for in the legacy directory: app-settings, session.txt,
    /// telemetry.db, laps/setups, api caches, pending-sessions, agent-endpoint.json, agent.log.</summary>
    public static readonly string[] PriorDataMarkers =
        ["app-settings.json", "session.txt", "telemetry.db", "laps", "setups", "api",
         "pending-sessions", "agent-endpoint.json", "agent.log"];

    public static InstallCohort Classify(InstallEvidence evidence)
    {
        // Prior data outranks the first-run flag, so a reinstall over existing data stays
        // ExistingInstall.
        if (evidence.PriorDataBeforeStart) return InstallCohort.ExistingInstall;
        if (!evidence.VelopackFirstRun) return InstallCohort.Unknown;
        return InstallCohort.FreshInstall;
    }

    /// <summary>True when the root contains any entry, or the legacy directory contains a prior-data
    /// marker. Legacy markers are matched case-insensitively on their top-level name. Presence-only:
    /// an unexpected probe failure returns true and never deletes or renames prior data.</summary>
    public static bool HasPriorData(string dataRoot, string? legacyRoot = null)
    {
        try
        {
            try
            {
                // Any entry at all in the data root counts; a missing root falls through to the
                // legacy check.
                if (Directory.EnumerateFileSystemEntries(dataRoot).Any()) return true;
            }
            catch (DirectoryNotFoundException)
            {
            }
            if (legacyRoot is null) return false;
            try
            {
                // Only top-level names are compared, so markers nested in subfolders are not seen.
                return Directory.EnumerateFileSystemEntries(legacyRoot)
                    .Any(path => PriorDataMarkers.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase));
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }
        catch (Exception)
        {
            // Access denials and other I/O errors count as prior data.
            return true; // unexpected probe failure: never claim fresh
        }
    }
}

/// <summary>Durable cohort marker in the profile root. The cohort is resolved once and persisted
/// here, so update/downgrade cycles keep their original classification.</summary>
public sealed class InstallCohortStore
{
    private sealed record Record(string Cohort);

    private readonly string _root;

    public InstallCohortStore(string rootDirectory) => _root = rootDirectory;

    private string FilePath => Path.Combine(_root, "install-cohort.json");

    public InstallCohort? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            Record? record = JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // An unrecognised cohort name yields null, so the caller re-probes instead of
            // guessing.
            return record is not null && Enum.TryParse(record.Cohort, true, out InstallCohort cohort) ? cohort : null;
        }
        catch (Exception)
        {
            return null; // unreadable marker falls back to re-probe, never to a guessed cohort
        }
    }

    public InstallCohort ResolveAndRecord(InstallEvidence evidence)
    {
        // A recorded cohort wins over new evidence, keeping the first classification.
        if (Read() is { } existing) return existing;

        InstallCohort resolved = InstallCohortProbe.Classify(evidence);
        try
        {
            Directory.CreateDirectory(_root);
            // Temp file plus move keeps a crash from leaving a half-written marker.
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Record(resolved.ToString()), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // The marker is best-effort; a write failure must never block startup.
        }
        // Returned even when the write failed; the next start then classifies again.
        return resolved;
    }
}

/// <summary>The resolved cohort, visible to first-access cleanup UI.</summary>
public static class InstallCohortState
{
    /// <summary>
    /// Holds the enum's default value until Publish is called.
    /// </summary>
    public static InstallCohort Current { get; private set; }

    public static void Publish(InstallCohort cohort) => Current = cohort;
}
