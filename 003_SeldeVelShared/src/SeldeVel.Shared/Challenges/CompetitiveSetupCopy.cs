/*
 * Packages a lap's public Assetto Corsa setup text into a serialized setup artifact. Build decodes
 * and parses the INI, wraps it in a portable payload and a competitive-copy record, serializes it,
 * and returns the bytes with their digest. Derive supplies the export id from the lap id, so
 * repeated builds for one lap share that id.
 */
using System.Security.Cryptography;
using System.Text;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Shared.Challenges;

public static class CompetitiveSetupCopy
{
    public const string PayloadName = "challenge-initial";

    /// <summary>
    /// The label is part of the hashed text, so a different label over the same lap id would give a
    /// different id.
    /// </summary>
    public static Guid ExportIdFor(Guid lapId) =>
        Derive("seldevel.competitive-setup-export.v1", lapId);

    public static Guid SourceIdFor(Guid lapId) => lapId;

    public static CompetitiveSetupCopyBytes Build(
        Guid lapId,
        string carId,
        string trackId,
        byte[] publicIni,
        string historyCoverage,
        int omittedChanges,
        IReadOnlyList<CompetitiveSetupChangeDto> changes)
    {
        if (lapId == Guid.Empty || publicIni is null || publicIni.Length <= 0)
            throw new ArgumentException("A lap and a non-empty public copy are required.");

        // The decoder throws on invalid UTF-8 instead of substituting replacement characters.
        var raw = new UTF8Encoding(false, true).GetString(publicIni);
        var snapshot = AssettoCorsaSetupIO.ParseIni(raw, PayloadName);
        // CreatedAt is fixed to the Unix epoch rather than the current time, so the payload does
        // not depend on when Build runs.
        var payload = new SetupPortablePayload
        {
            SimulatorId = "assetto_corsa",
            CarId = carId,
            TrackId = trackId,
            Name = PayloadName,
            Visibility = "Private",
            CreatedAt = DateTime.UnixEpoch,
            Sections = snapshot.Sections,
            RawText = raw,
            ContentHash = SetupContentHasher.Compute(
                new SetupSnapshot { Sections = snapshot.Sections }, raw)
        };
        // TotalChanges counts listed and omitted changes together: 3 listed with 2 omitted gives
        // 5.
        var artifact = new SetupArtifactDto
        {
            Format = "mpw-setup-v1",
            SchemaVersion = 1,
            ExportId = ExportIdFor(lapId),
            SourceVersionId = SourceIdFor(lapId),
            NativeRepresentation = SetupArtifactCodec.DescribeNativeRepresentation(payload),
            Payload = payload,
            CompetitiveSetup = new CompetitiveSetupCopyDto
            {
                Schema = "seldevel.competitive-setup-copy.v1",
                Kind = "initial",
                LapId = lapId,
                HistoryCoverage = historyCoverage,
                OmittedChanges = omittedChanges,
                TotalChanges = changes.Count + omittedChanges,
                Changes = changes.ToList()
            }
        };
        // The serialized bytes are copied into a new array and returned with the serializer's
        // SHA-256 digest and the export id.
        var serialized = SetupArtifactCodec.Serialize(artifact);
        return new CompetitiveSetupCopyBytes(
            serialized.OriginalBytes.ToArray(), serialized.DigestSha256, artifact.ExportId);
    }

    private static Guid Derive(string label, Guid lapId)
    {
        // Hashes "label:lapId", with the id in hyphenated D form, and keeps the first 16 of the 32
        // digest bytes.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(label + ":" + lapId.ToString("D")));
        Span<byte> id = stackalloc byte[16];
        bytes.AsSpan(0, 16).CopyTo(id);
        // Sets the version nibble to 5 and the top two bits of byte 8 to 10; for example, 0xAB
        // becomes 0x5B and 0xFF becomes 0xBF.
        id[6] = unchecked((byte)((id[6] & 0x0f) | 0x50));
        id[8] = unchecked((byte)((id[8] & 0x3f) | 0x80));
        // With bigEndian, the GUID's text form begins with the hash bytes in their hashed order.
        return new Guid(id, bigEndian: true);
    }
}
