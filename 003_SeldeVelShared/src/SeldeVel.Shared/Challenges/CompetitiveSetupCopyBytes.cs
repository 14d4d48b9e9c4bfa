/*
 * Holds exported setup bytes alongside a SHA-256 digest string and an export id.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record CompetitiveSetupCopyBytes(
    byte[] Bytes,
    string DigestSha256,
    Guid ExportId);
