using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// Constructive PISTA setup artifacts. Each simulator connector owns its own readable
/// profile; this logical artifact intentionally carries only PISTA's container identity
/// and native payload rather than aliasing a generic AC profile under a new ID.
/// </summary>
public static class PistaSetupArtifact
{
    /// <summary>
    /// Native-preserving bidirectional PISTA boundary. Payload sections deliberately drive
    /// the native PISTA round-trip so an explicit malformed payload cannot be shadowed by
    /// its derived summary's parsed sections.
    /// </summary>
    public static SetupSnapshot ReadSnapshot(SetupPortablePayload payload)
    {
        // Only the exact simulator id "pista_motorsport" is accepted. A track id must be null or
        // empty.
        if (payload.SimulatorId != "pista_motorsport" ||
            !SetupArtifactCodec.IsSafeLibraryComponent(payload.CarId) ||
            !string.IsNullOrEmpty(payload.TrackId))
            throw new InvalidDataException("PISTA setups require a native car folder and carry no track identity.");

        // The payload's own bytes take precedence over the summary's copy.
        byte[]? native = payload.RawBytes ?? payload.Summary?.RawBytes;
        var snapshot = native is null ? null : SeldeVel.Shared.Setups.PistaSetupConnector.Parse(native, payload.Summary?.SetupName ?? payload.Name);
        // Every piece of content that is present must match the parsed native bytes. Parts that
        // are absent (a null summary, RawText or NativeCarId) skip their check.
        if (snapshot is null || !SameSections(snapshot, payload.Sections) ||
            payload.Summary is not null && (!SameSections(snapshot, payload.Summary.Sections) ||
                payload.Summary.NativeCarId is not null && payload.Summary.NativeCarId != payload.CarId) ||
            payload.RawText is not null && payload.RawText != snapshot.RawText ||
            payload.Summary?.RawText is not null && payload.Summary.RawText != snapshot.RawText)
            throw new InvalidDataException("Missing or conflicting native PISTA setup content.");

        // Set after validation so the returned snapshot carries the payload's car folder.
        snapshot.NativeCarId = payload.CarId;
        snapshot.RecordedAt = payload.Summary?.RecordedAt ?? payload.CreatedAt;
        return snapshot;
    }

    /// <summary>
    /// Sections must hold exactly one section, "setupGuardados". Equal key counts plus every key
    /// matching means the key sets are identical. Values are compared ordinally.
    /// </summary>
    private static bool SameSections(SetupSnapshot native, Dictionary<string, Dictionary<string, string>>? sections) =>
        sections is not null && sections.Count == 1 &&
        sections.TryGetValue("setupGuardados", out var nativeValues) &&
        nativeValues is not null && nativeValues.Count == native.Sections["setupGuardados"].Count &&
        nativeValues.All(pair => native.Sections["setupGuardados"].TryGetValue(pair.Key, out var left) && left == pair.Value);
}
