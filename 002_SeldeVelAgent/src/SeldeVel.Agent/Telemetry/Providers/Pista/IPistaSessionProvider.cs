using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>A PISTA provider: besides frames it hands the recorder the manual session, capture metadata and mode breaks.</summary>
internal interface IPistaSessionProvider : ISimulatorProvider, IDisposable
{
    SessionCaptureDto Capture { get; }
    PistaManualSelection? Selection { get; }
    PistaManualSelection? TakeManualBoundary();
    SessionCaptureDto? TakeCaptureUpdate();
    PistaModeDiscontinuity? TakeModeDiscontinuity();
}
