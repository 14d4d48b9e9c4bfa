/*
 * Declares two immutable records: one gathering a correlated lap with its setup, eligibility,
 * coverage, clock-crossing and journal-segment evidence for a competitive submission, and one
 * holding a submission draft.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Telemetry.Coverage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Positional record with value equality, but the list-typed members compare by reference, so two
/// inputs with equal sector times in separate lists are unequal.
/// </summary>
public sealed record CompetitiveSubmissionInput(
    AcCorrelatedLap Lap,
    long ParticipantGeneration,
    string CaptureProfileVersion,
    IReadOnlyList<int> SectorTimesMs,
    AcSetupLapEvidence Setup,
    AcSetupReproductionResult Reproduction,
    AcEligibilityEvaluation Eligibility,
    LapCoverageSummary Coverage,
    string ClockModelId,
    string CrossingEpochId,
    IReadOnlyList<ServiceTimeAnchor> Anchors,
    CrossingQpcInterval Crossing,
    LapTimeEvidence TimeEvidence,
    long MaxAbsRateErrorPpm,
    long ResolutionMarginUtcTicks,
    string SegmentLocalEpochId,
    string SegmentProcessIdentity,
    int SegmentSequence,
    JsonElement SegmentOpenedAtEvidence,
    string JournalDigest,
    bool SegmentContinuous,
    CompetitiveExportContext ExportContext);

/// <summary>
/// Body is a mutable JsonObject, so a copy made with a with-expression shares the same body, and
/// edits through either draft show in both.
/// </summary>
public sealed record CompetitiveSubmissionDraft(
    Guid ClientSubmissionId,
    JsonObject Body,
    JsonElement CommitEvidence);
