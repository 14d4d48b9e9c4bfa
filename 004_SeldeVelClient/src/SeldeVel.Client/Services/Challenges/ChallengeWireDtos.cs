/*
 * Bundles the attempt request, per-entry integrity results, a source epoch id, a QPC window and
 * raw JSON observation coverage into one record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengePreflightBundle(
    ChallengeAttemptRequestDto AttemptRequest,
    IReadOnlyList<IntegrityReportEntryResultDto> EntryResults,
    Guid SourceEpochId,
    PreflightQpcWindowDto QpcWindow,
    JsonElement ObservationCoverage);
