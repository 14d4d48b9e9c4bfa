/*
 * Launch contracts: synchronous preparation from an authorization bundle, an async launch that
 * yields a transaction, and setup application alongside a connector-availability flag. The status
 * enum names the launch stages.
 */
using System.Security.Cryptography;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

public enum ChallengeLaunchStatus
{
    Prepared,
    ConfigApplied,
    ProcessStarted,
    RestorePending,
    Restored,
    Conflict,
    Aborted
}

public interface IChallengeLaunchPreparer
{
    ChallengeLaunchPreparation Prepare(AgentAuthorizationBundle bundle);
}

public interface IChallengeLauncher
{
    Task<ChallengeLaunchTransaction> LaunchAsync(
        ChallengeLaunchRequest request,
        CancellationToken cancellationToken = default);
}

public interface IChallengeSetupApplier
{
    bool IsConnectorAvailable { get; }
    ChallengeReferenceResult<bool> Apply(Guid setupId, Guid versionId);
}
