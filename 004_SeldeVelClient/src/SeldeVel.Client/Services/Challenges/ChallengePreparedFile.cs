/*
 * Pairs a target path with the prepared bytes meant for it.
 */
namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengePreparedFile(
    string TargetPath,
    ReadOnlyMemory<byte> PreparedBytes);
