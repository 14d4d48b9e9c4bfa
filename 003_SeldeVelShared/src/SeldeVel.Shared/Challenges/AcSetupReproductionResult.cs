/*
 * Holds one reproduction outcome: status, profile identity, the raw source and its digest, and the
 * reproduction and public-copy bytes with their digests, which stay null on failure statuses.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record AcSetupReproductionResult(
    AcSetupReproductionStatus Status,
    Guid ProfileId, string ProfileRevision, string CodecVersion, string CarId,
    byte[] RawInitialIni, string RawInitialSha256, string RawSourceSchema,
    byte[]? ReproductionIni, string? ReproductionSha256,
    byte[]? PublicCopy, string? PublicCopySha256,
    string? PublicCopyProvenance,
    bool PublicCopyByteIdenticalToRaw,
    bool RepresentableRoundtripEquivalent,
    IReadOnlyList<string> RepresentedProperties,
    IReadOnlyList<string> Limitations);
