/*
 * Declares the shared types for Assetto Corsa competitive capture. They cover segment boundaries,
 * validity signals and their sources, setup observation and coverage, condition checks and lap
 * correlation outcomes, plus the contract for a source of closed competitive laps.
 */
using SeldeVel.Shared.Telemetry.Coverage;

namespace SeldeVel.Agent.Telemetry.Competition;

public enum AcSegmentBoundaryKind { SessionStart, Restart, Teleport, ProcessChanged, ContextChanged }
public enum AcSportValidity { Valid, Invalid, Unknown, Conflict }
public enum AcSetupObservationMode { QualifiedEventStream, QualifiedSampled, DiagnosticPolling }
public enum AcSetupCoverageState { Complete, Incomplete, Conflict }
public enum AcConditionPhase { Open, During, Close }
public enum AcConditionValueType { Number, Boolean, String }
public enum AcConditionState { Satisfied, Mismatch, Unknown, Conflict }
public enum AcLapCorrelationOutcome { Pending, Correlated, Duplicate, Conflict, Rejected }
public enum AcValidityInterpretation { Valid, Invalid }
public enum AcValiditySignalSource
{
    CallbackValidRaw,
    CallbackCutsRaw,
    ObservedIsLastLapValid,
    ObservedPhysicsAvailable
}
public enum AcAttemptEligibilityDisposition { Unchanged, InvalidateAttempt }

/// <summary>
/// Implementers raise CompetitiveLapClosed with a ClosedLapCapture for each closed lap and take
/// their coverage settings through ConfigureCompetitiveCoverage.
/// </summary>
public interface IClosedLapSource
{
    event Action<ClosedLapCapture>? CompetitiveLapClosed;
    void ConfigureCompetitiveCoverage(LapCoverageConfig config);
}
