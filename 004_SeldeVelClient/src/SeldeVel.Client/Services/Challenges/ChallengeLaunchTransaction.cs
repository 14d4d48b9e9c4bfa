/*
 * Defines the data carried through a challenge launch: a request listing the files to prepare
 * under a root directory, a per-file journal holding paths, existence flag and SHA-256 values, a
 * conflict exception, and a transaction record that groups the journals with a status and process
 * binding.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengeLaunchRequest(
    Guid LaunchId,
    Guid AttemptId,
    Guid OwnerUserId,
    string RootDirectory,
    IReadOnlyList<ChallengePreparedFile> Files,
    CompetitiveAuthorizationDocument Authorization = null);

/// <summary>
/// Fields set at creation are init-only; only RestoreComplete, ConflictCode and Resolution can
/// change afterwards.
/// </summary>
public sealed class ChallengeLaunchFileJournal
{
    public required string TargetPath { get; init; }

    public required string OriginalBackupPath { get; init; }

    public required string PreparedBackupPath { get; init; }

    public required bool OriginalExisted { get; init; }

    public required string OriginalSha256 { get; init; }

    public required string PreparedSha256 { get; init; }

    public bool RestoreComplete { get; set; }

    public string ConflictCode { get; set; }

    public string Resolution { get; set; }
}

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
/// </summary>
public sealed class ChallengeLaunchConflictException(string message) : InvalidOperationException(message);

public sealed class ChallengeLaunchTransaction
{
    public required Guid LaunchId { get; init; }

    public required Guid AttemptId { get; init; }

    public required Guid OwnerUserId { get; init; }

    public required string RootDirectory { get; init; }

    public required string RequestDigest { get; init; }

    public required DateTimeOffset CreatedAtDiagnostic { get; init; }

    public required ChallengeLaunchStatus Status { get; set; }

    /// <summary>
    /// Only the list reference is init-only; entries can still be added or removed.
    /// </summary>
    public required List<ChallengeLaunchFileJournal> Files { get; init; }

    public ChallengeProcessBinding ProcessBinding { get; set; }

    public string AbortReason { get; set; }

    /// <summary>
    /// Unlike RequestDigest it is not required, so it stays null when not set.
    /// </summary>
    public string AuthorizationDigest { get; init; }
}
