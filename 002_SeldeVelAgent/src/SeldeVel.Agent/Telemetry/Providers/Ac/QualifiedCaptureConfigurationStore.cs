/*
 * Persists observed builds and protocol limits as an indented JSON document marked QUALIFIED under
 * a data root. Write validates its inputs and serializes the document, and skips writing when the
 * existing file already holds identical bytes. Otherwise it writes a uniquely named temporary
 * file, flushes it to disk and moves it over the target path.
 */
using System.Text.Json;
using SeldeVel.Agent.Telemetry.Competition;
namespace SeldeVel.Agent.Telemetry.Providers.Ac;
public static class QualifiedCaptureConfigurationStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private sealed record Document(
        string Status,
        string CspVersion,
        BootstrapProtocolLimitsV1 BootstrapLimits,
        BootstrapProtocolLimitsV1 ProfileLimits,
        string Source,
        Guid CapabilityProfileId,
        long CapabilityProfileRevision,
        string AcBuild,
        string CspBuild);
    public static string PathFor(string dataRoot) => System.IO.Path.Combine(dataRoot, "ac-personal-capture-profile.json");
    public static bool Write(
        string dataRoot,
        ObservedBuilds builds,
        BootstrapProtocolLimitsV1 limits,
        Guid capabilityProfileId,
        long capabilityProfileRevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(builds);
        ArgumentNullException.ThrowIfNull(limits);
        limits.Validate(nameof(limits));
        // A blank CSP version or build throws InvalidDataException("build_unobserved") before
        // anything touches disk.
        if (string.IsNullOrWhiteSpace(builds.CspVersion) ||
            string.IsNullOrWhiteSpace(builds.AcBuild) ||
            string.IsNullOrWhiteSpace(builds.CspBuild)) throw new InvalidDataException("build_unobserved");
        // The same limits object fills both the bootstrap and the profile slots.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Document(
            "QUALIFIED", builds.CspVersion, limits, limits,
            "competitive-attempt-profile", capabilityProfileId, capabilityProfileRevision,
            builds.AcBuild, builds.CspBuild), Json);
        System.IO.Directory.CreateDirectory(dataRoot);
        var path = PathFor(dataRoot);
        // Returning false for a byte-for-byte match lets callers tell a real change from a repeat
        // write.
        if (System.IO.File.Exists(path) && System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(path).AsSpan(), bytes)) return false;
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            System.IO.File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // On any failure, the temporary file is removed on a best-effort basis, ignoring I/O
            // and access errors, and the original exception is rethrown.
            try { System.IO.File.Delete(temporary); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        return true;
    }
}
