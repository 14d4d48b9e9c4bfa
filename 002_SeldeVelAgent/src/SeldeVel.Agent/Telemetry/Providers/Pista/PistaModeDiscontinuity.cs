/*
 * Carries the context, selection and interruption identifiers of a mode discontinuity, with its
 * reason and a session capture.
 */
namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed record PistaModeDiscontinuity(
    Guid ContextId,
    Guid SelectionId,
    Guid InterruptionId,
    PistaModeDiscontinuityReason Reason,
    SeldeVel.Shared.DTOs.SessionCaptureDto Capture);
