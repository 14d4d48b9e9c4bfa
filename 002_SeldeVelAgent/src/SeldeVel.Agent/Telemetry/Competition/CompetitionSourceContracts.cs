/*
 * Declares the dependencies that competition capture works through: attaching a competition and
 * streaming its observations, reading the local session, storing time anchors and posting them to
 * the service.
 */
using SeldeVel.Shared.Telemetry.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeVel.Agent.Telemetry.Competition;

public interface ICompetitionCaptureSource
{
    event Action<CspCompetitionObservation>? CompetitionObservation;
    Task<CspCompetitionDescriptorV1> AttachCompetitionAsync(
        Guid attemptId, Guid profileId, BootstrapProtocolLimitsV1 profileLimits,
        CancellationToken cancellationToken = default);
    Task DetachCompetitionAsync();
}

/// <summary>
/// TimeAnchorService treats a null Read as no session and compares AccountId with the attempt owner
/// before using BearerToken.
/// </summary>
public interface ILocalSessionSource
{
    LocalSession? Read();
}

public interface IAnchorStore
{
    Task AppendAsync(AttemptTimeAnchorRecord record);
}

public interface IAnchorTransport
{
    Task<AnchorTransportResult> PostAsync(
        string serviceOrigin, Guid attemptId, string bearerToken, AnchorWireRequest request,
        TimeSpan timeout, CancellationToken cancellationToken);
}
