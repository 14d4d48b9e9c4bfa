/*
 * Declares immutable records that carry the inputs to an eligibility check (builds, versions,
 * condition evidence) and its outcome: per-signal raw validity readings, per-condition states with
 * observations and codes, and an overall lap and attempt verdict.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcEligibilityContext(
    string? AcBuild,
    string? CspVersion,
    string? CspBuild,
    AcConditionEvidence Conditions);

/// <summary>
/// RawValue and Interpretation are both nullable, so an entry can hold only its signal, source and
/// Code.
/// </summary>
public sealed record AcRawValidityInterpretation(
    string SignalId,
    AcValiditySignalSource Source,
    JsonElement? RawValue,
    AcValidityInterpretation? Interpretation,
    string Code);

public sealed record AcConditionEvaluation(
    string ConditionId,
    AcConditionState State,
    IReadOnlyList<AcConditionObservation> Observations,
    IReadOnlyList<string> Codes);

/// <summary>
/// Record equality compares the list members by reference, so two evaluations whose lists hold
/// equal contents in separate instances are not equal.
/// </summary>
public sealed record AcEligibilityEvaluation(
    Guid ProfileId,
    string ProfileRevision,
    string ValidityAdapterId,
    AcSportValidity SportValidity,
    AcConditionState ConditionState,
    bool LapEligible,
    AcAttemptEligibilityDisposition AttemptDisposition,
    IReadOnlyList<AcRawValidityInterpretation> RawValidity,
    IReadOnlyList<AcConditionEvaluation> Conditions,
    IReadOnlyList<string> Codes);
