/*
 * Turns one lap's timing, eligibility, coverage and setup inputs into a submission body and a
 * larger pending evidence record, and refuses laps whose time evidence is not qualified. Assemble
 * checks the input, converts condition evaluations into coverage results, and optionally builds a
 * public setup copy together with its setup evidence. It then nests everything into a JSON body,
 * which is also embedded in the pending record alongside local diagnostics and the setup copy's
 * bytes. Complete is called later with artifact identifiers to finish the body through
 * CompetitiveSubmissionBody. PilotChanges and ProfilePropertyIds normalize capture property IDs
 * and are shared by the setup-copy and setup-evidence paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Coverage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Builds the exact intent body that will be persisted before transmission.
/// Final artifact identity is deliberately absent until retained snapshot evidence exists.
/// </summary>
public static class CompetitiveSubmissionAssembler
{
    /// <summary>
    /// Written into the pending record's schema field so readers can recognize its layout.
    /// </summary>
    public const string CommitEvidenceSchema = "seldevel.competitive-lap-evidence.v1";
    /// <summary>
    /// Written into the schema field of the setup evidence element, which appears both in the body
    /// and in the pending record.
    /// </summary>
    public const string SetupEvidenceSchema = "seldevel.lap-setup-evidence.v1";
    /// <summary>
    /// ProfilePropertyIds strips these prefixes so the same control captured through different
    /// paths gets one ID; csp.effective_controls.X and csp.setup_snapshot.controls.X both become X.
    /// </summary>
    private static readonly string[] SourcePrefixes =
    [
        "csp.effective_controls.",
        "csp.setup_snapshot.controls.",
        "csp.setup_snapshot.spinner.",
    ];

    /// <summary>
    /// Produces the derived client submission ID, the body that Complete later extends, and the
    /// pending record. The pending record is serialized into a JsonElement here, so later changes
    /// that Complete makes to the body do not appear inside it.
    /// </summary>
    public static CompetitiveSubmissionDraft Assemble(CompetitiveSubmissionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The property pattern both rejects a null canonical anchor and binds anchorId, which
        // becomes time.canonicalAnchorId; the finish ticks must be present because they are copied
        // into both the body and the pending record.
        if (input.TimeEvidence.Status != LapTimeEvidenceStatus.Qualified ||
            input.TimeEvidence.CanonicalAnchorId is not { } anchorId || input.TimeEvidence.ComputedFinishUtcTicks is null)
        {
            throw new InvalidOperationException("A lap without qualified time evidence is not submittable.");
        }
        // The crossing epoch is rewritten in "D" format in the body, but the segment epoch is only
        // validated here and the body carries the caller's original string.
        if (!Guid.TryParse(input.CrossingEpochId, out var crossingEpochId) ||
            !Guid.TryParse(input.SegmentLocalEpochId, out var segmentEpochId))
        {
            throw new InvalidOperationException("Epoch identifiers must be GUIDs.");
        }
        // An empty sector list passes this check, because Any returns false, and produces an empty
        // sectors array.
        if (input.Lap.OfficialLapTimeMs <= 0 || input.SectorTimesMs.Any(item => item <= 0))
            throw new InvalidOperationException("Lap and sector times must be positive.");

        // Only an InvalidateAttempt disposition counts as a trusted mismatch; ConditionResult then
        // flags only the conditions whose state is Mismatch.
        var trustedMismatch = input.Eligibility.AttemptDisposition == AcAttemptEligibilityDisposition.InvalidateAttempt;
        var conditions = input.Eligibility.Conditions.Select(item => ConditionResult(item, trustedMismatch)).ToArray();
        // The same coverage element is placed in lap.coverage of the body and in the pending
        // record's coverage field.
        var coverageEvidence = input.Coverage.ToEvidence(conditions);
        // A null result means the body gets no setupArtifactDigestSha256 and the pending record's
        // setupArtifactContent is null.
        var publicCopy = BuildPublicSetupCopy(input);
        var setupEvidence = SetupEvidence(input.Setup, input.Reproduction, publicCopy);
        // The sport validity enum name is written in upper case, so it does not depend on the
        // enum's casing.
        var validityObservations = JsonSerializer.SerializeToElement(
            new { sportValidity = input.Eligibility.SportValidity.ToString().ToUpperInvariant() });
        // captureSequence is written as a decimal string, in the same way as the QPC values in the
        // time section.
        var crossingEvidence = JsonSerializer.SerializeToElement(new
        {
            closeKind = input.Lap.CloseKind,
            providerLapCount = input.Lap.ProviderLapCount,
            captureSequence = input.Lap.CaptureSequence.ToString(),
            officialLapTimeMs = input.Lap.OfficialLapTimeMs,
        });
        // clientSubmissionId must be stable across processes so a durable work item in a
        // competition state reclaimed after restart re-derives the same identifier.
        var clientSubmissionId = ChallengeSubmissionCoordinator.DeriveId("submission",
            new ChallengeSubmissionCandidate(
                input.Lap.AttemptId,
                input.Lap.SegmentId,
                input.Lap.LapId,
                input.Lap.CaptureSequence,
                input.Lap.OfficialLapTimeMs,
                input.TimeEvidence.ComputedFinishUtcTicks,
                new string('0', 64),
                new string('0', 64),
                "x",
                DateTimeOffset.UnixEpoch));
        // Each existing JsonElement is turned into a fresh JsonNode through JsonNode.Parse of its
        // raw text, because a JsonObject can only hold nodes. Anchors are filtered to those listed
        // in the time evidence and keep their input order. The units object is built from channel
        // ID keys, so two channels with the same ID would make its constructor throw.
        var body = new JsonObject
        {
            ["clientSubmissionId"] = clientSubmissionId.ToString("D"),
            ["segment"] = new JsonObject
            {
                ["segmentId"] = input.Lap.SegmentId.ToString("D"),
                ["localEpochId"] = input.SegmentLocalEpochId,
                ["processIdentity"] = input.SegmentProcessIdentity,
                ["segmentSequence"] = input.SegmentSequence,
                ["openedAtEvidence"] = JsonNode.Parse(input.SegmentOpenedAtEvidence.GetRawText()),
                ["journalDigest"] = input.JournalDigest,
                ["continuityStatus"] = input.SegmentContinuous ? "continuous" : "broken",
            },
            ["lap"] = new JsonObject
            {
                ["lapId"] = input.Lap.LapId.ToString("D"),
                ["lapNumber"] = input.Lap.ProviderLapCount,
                ["lapTimeMs"] = input.Lap.OfficialLapTimeMs,
                ["sectors"] = new JsonArray(input.SectorTimesMs.Select(item => (JsonNode)JsonValue.Create(item)!).ToArray()),
                ["captureProfileVersion"] = input.CaptureProfileVersion,
                ["coverage"] = JsonNode.Parse(coverageEvidence.GetRawText()),
                ["channels"] = new JsonArray(input.Coverage.Channels.Select(
                    item => (JsonNode)JsonValue.Create(item.ChannelId)!).ToArray()),
                ["units"] = new JsonObject(input.Coverage.Channels.Select(
                    item => KeyValuePair.Create<string, JsonNode?>(item.ChannelId, JsonValue.Create(item.Unit)))),
                ["setupEvidence"] = JsonNode.Parse(setupEvidence.GetRawText()),
                ["validityEvidence"] = JsonNode.Parse(validityObservations.GetRawText()),
                ["crossingEvidence"] = JsonNode.Parse(crossingEvidence.GetRawText()),
            },
            ["time"] = new JsonObject
            {
                ["clockModelId"] = input.ClockModelId,
                ["crossingEpochId"] = crossingEpochId.ToString("D"),
                ["canonicalAnchorId"] = anchorId.ToString("D"),
                ["anchors"] = new JsonArray(input.Anchors
                    .Where(item => input.TimeEvidence.AnchorIds.Contains(item.AnchorId))
                    .Select(Anchor)
                    .ToArray()),
                ["finishQpcLow"] = input.Crossing.Low.ToString(),
                ["finishQpcHigh"] = input.Crossing.High.ToString(),
                ["maxAbsRateErrorPpm"] = input.MaxAbsRateErrorPpm.ToString(),
                ["resolutionMarginUtcTicks"] = input.ResolutionMarginUtcTicks.ToString(),
                ["computedFinishUtcTicks"] = input.TimeEvidence.ComputedFinishUtcTicks,
            },
        };
        // The digest key is added only when a public setup copy was built; otherwise the key is
        // absent rather than set to null.
        if (publicCopy is not null)
            body["setupArtifactDigestSha256"] = publicCopy.DigestSha256;

        // The pending record repeats the body and adds data that is not part of the body: local
        // diagnostics, the export audit context, and the setup copy as base64 together with its
        // length and digest.
        var pending = JsonSerializer.SerializeToElement(new
        {
            schema = CommitEvidenceSchema,
            attemptId = input.Lap.AttemptId,
            segmentId = input.Lap.SegmentId,
            lapId = input.Lap.LapId,
            captureSequence = input.Lap.CaptureSequence.ToString(),
            coverage = coverageEvidence,
            localDiagnostics = input.Coverage.ToLocalDiagnostics(),
            setupEvidence,
            validityObservations,
            crossingEvidence,
            trustedValidation = new
            {
                lapTimeMs = input.Lap.OfficialLapTimeMs,
                qpcFinishUtcTicks = input.TimeEvidence.ComputedFinishUtcTicks,
            },
            exportAudit = input.ExportContext,
            setupArtifactContent = publicCopy is null ? null : new
            {
                sha256 = publicCopy.DigestSha256,
                byteLength = publicCopy.Bytes.Length,
                bytesBase64 = Convert.ToBase64String(publicCopy.Bytes),
            },
            body,
        });
        return new CompetitiveSubmissionDraft(clientSubmissionId, body, pending);
    }

    /// <summary>
    /// Finishes a draft's body by delegating to CompetitiveSubmissionBody; setupArtifactId is
    /// optional for laps where no public setup copy exists.
    /// </summary>
    public static JsonObject Complete(
        CompetitiveSubmissionDraft draft, Guid artifactId, string artifactDigestSha256, Guid? setupArtifactId = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return CompetitiveSubmissionBody.Complete(draft.Body, artifactId, artifactDigestSha256, setupArtifactId);
    }

    /// <summary>
    /// Anchor QPC counters and frequency become decimal strings, while epochId and qualified are
    /// copied unchanged.
    /// </summary>
    private static JsonNode Anchor(ServiceTimeAnchor item) => new JsonObject
    {
        ["anchorId"] = item.AnchorId.ToString("D"),
        ["epochId"] = item.EpochId,
        ["requestQpc"] = item.RequestQpc.ToString(),
        ["responseQpc"] = item.ResponseQpc.ToString(),
        ["qpcFrequency"] = item.QpcFrequency.ToString(),
        ["qualified"] = item.Qualified,
    };

    /// <summary>
    /// Only the first observation supplies the unit and source, and "unobserved" fills both when
    /// there are none. The final flag is true only for a Mismatch state on an invalidated attempt.
    /// </summary>
    private static LapCoverageConditionResult ConditionResult(
        AcConditionEvaluation evaluation, bool attemptInvalidated)
    {
        var observation = evaluation.Observations.FirstOrDefault();
        return new LapCoverageConditionResult(
            evaluation.ConditionId,
            observation?.Unit ?? "unobserved",
            observation?.Source ?? "unobserved",
            evaluation.State.ToString(),
            evaluation.State == AcConditionState.Mismatch && attemptInvalidated);
    }

    // The exact INI is a different bounded artifact and may expose additional
    // non-competitive controls, so it is created only when it is byte-identical
    // to the representable/canonical triple. Otherwise the mandatory lossless
    // setup artifact remains intentionally absent rather than locally invented.
    private static CompetitiveSetupCopyBytes? BuildPublicSetupCopy(
        CompetitiveSubmissionInput input)
    {
        var reproduction = input.Reproduction;
        if (reproduction.Status != AcSetupReproductionStatus.EquivalentForProfile ||
            reproduction.PublicCopy is not { Length: > 0 } bytes ||
            reproduction.PublicCopyByteIdenticalToRaw)
        {
            return null;
        }

        // Ordinal matching against the reproduction's represented properties decides which pilot
        // changes are kept in the public copy.
        var represented = reproduction.RepresentedProperties.ToHashSet(StringComparer.Ordinal);
        var changes = new List<CompetitiveSetupChangeDto>();
        // A measurement repair supersedes its earlier parse diagnostic, but
        // differing on-disk/parse readings remain separate pilot changes and
        // are never collapsed by field path or observed value alone.
        var pilotChanges = PilotChanges(input.Setup.Changes);
        // The change sequence is renumbered densely from 1 over the kept changes only, so skipped
        // changes leave no gaps.
        foreach (var change in pilotChanges)
        {
            // The raw INI ID maps to no profile ID and an ID that is not represented fails the set
            // check; both are skipped and counted as omitted.
            var ids = ProfilePropertyIds([change.PropertyId]);
            if (ids.Length != 1 || !represented.Contains(ids[0]))
                continue;
            changes.Add(new CompetitiveSetupChangeDto
            {
                Sequence = changes.Count + 1,
                PropertyId = ids[0],
                Source = change.Source,
                Previous = change.Previous?.Value,
                Current = change.Current.Value ?? throw new InvalidOperationException(
                    "A mapped setup change has no typed value."),
            });
        }
        // The omitted count is the number of pilot changes minus the kept ones; for example, 5
        // pilot changes with 3 kept pass 2.
        return CompetitiveSetupCopy.Build(
            input.Lap.LapId,
            input.ExportContext.CarId,
            input.ExportContext.TrackId,
            bytes,
            input.Setup.Coverage.State.ToString(),
            pilotChanges.Count - changes.Count,
            changes);
    }

    // Public setup versions intentionally collapse capture paths that describe
    // the same pilot-visible value. Keep the value ambiguity visible within
    // that profile instead of accidentally merging an observed controversy.
    internal static IReadOnlyList<AcSetupChangeOccurrence> PilotChanges(
        IReadOnlyList<AcSetupChangeOccurrence> observed)
    {
        // Changes are grouped by profile ID, falling back to the raw property ID, and within each
        // group only the source with the most occurrences survives, with all of that source's
        // entries kept. Ties prefer csp.effective_controls and then the ordinal source name; for
        // example, two entries from one source beat a single entry from csp.effective_controls.
        var changes = observed
            .Where(change => change.PropertyId != "csp.setup_snapshot.raw_ini")
            .GroupBy(change => ProfilePropertyIds([change.PropertyId]).FirstOrDefault() ?? change.PropertyId, StringComparer.Ordinal)
            .SelectMany(group => group
                .GroupBy(change => change.Source, StringComparer.Ordinal)
                .OrderByDescending(source => source.Count())
                .ThenBy(source => source.Key == "csp.effective_controls" ? 0 : 1)
                .ThenBy(source => source.Key, StringComparer.Ordinal)
                .First())
            .ToList();
        // When no property change remains, the first raw INI occurrence is kept alone, so a lap
        // whose setup changed only as a whole file still reports one change.
        if (changes.Count == 0 &&
            observed.FirstOrDefault(change => change.PropertyId == "csp.setup_snapshot.raw_ini") is { } raw)
        {
            changes.Add(raw);
        }
        // The final order follows ChangeSequence and not the order of the groups.
        return changes.OrderBy(change => change.ChangeSequence).ToArray();
    }

    // Capture-layer setup evidence stays losslessly inside the segment artifact;
    // this bounded export record contains only profile-version property IDs.
    private static JsonElement SetupEvidence(
        AcSetupLapEvidence setup,
        AcSetupReproductionResult reproduction,
        CompetitiveSetupCopyBytes? copy) => JsonSerializer.SerializeToElement(new
    {
        schema = SetupEvidenceSchema,
        reproduction = new
        {
            status = reproduction.Status.ToString(),
            exact = reproduction.RepresentableRoundtripEquivalent,
            representedProperties = reproduction.RepresentedProperties,
            rawSha256 = reproduction.RawInitialSha256,
        },
        initial = new
        {
            hasRawIni = setup.Initial.ContainsKey("csp.setup_snapshot.raw_ini"),
            properties = ProfilePropertyIds(setup.Initial.Keys),
        },
        coverage = new
        {
            state = setup.Coverage.State.ToString(),
            gaps = setup.Coverage.Gaps,
            correctedGaps = PilotChanges(setup.Changes).Count,
        },
        final = new
        {
            hasRawIni = setup.Final.ContainsKey("csp.setup_snapshot.raw_ini"),
            properties = ProfilePropertyIds(setup.Final.Keys),
        },
        publicArtifact = copy is null ? null : new
        {
            digest = copy.DigestSha256,
            provenance = reproduction.PublicCopyProvenance ?? string.Empty,
            localRawDigest = reproduction.RawInitialSha256,
            usedSeparateProvenanceArtifact = !reproduction.PublicCopyByteIdenticalToRaw,
        },
    });

    /// <summary>
    /// Drops the raw INI ID, strips the first matching source prefix, removes duplicates and sorts
    /// ordinally. For example, csp.effective_controls.B, csp.setup_snapshot.controls.B and A give
    /// [A, B], and empty input gives an empty array.
    /// </summary>
    public static string[] ProfilePropertyIds(IEnumerable<string> captureIds) => captureIds
        .Where(id => id != "csp.setup_snapshot.raw_ini")
        .Select(id => SourcePrefixes.FirstOrDefault(prefix => id.StartsWith(prefix, StringComparison.Ordinal)) is { } prefix
            ? id[prefix.Length..]
            : id)
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToArray();
}
