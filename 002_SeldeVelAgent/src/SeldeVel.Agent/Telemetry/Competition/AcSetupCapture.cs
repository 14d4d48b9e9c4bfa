/*
 * Tracks the latest observed value of each setup property from CSP competition observations. For
 * one open lap at a time, it records the values at open, the changes during the lap and the values
 * at close. Observations are parsed from JSON envelopes and keyed as property ids with a source
 * lane. Each is stored with a SHA-256 digest of either the raw INI bytes or the scalar JSON text,
 * and an unchanged digest from the same source and epoch only refreshes the stored copy. Coverage
 * gaps, epoch changes and malformed input are noted as gap codes on the open lap, and continuity
 * breaks also clear the current state. One lock guards all shared state, and CloseLap must name
 * the lap opened by the preceding OpenLap.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Builds profile-coded pre-start/close setup identities and exact observed-value transitions.</summary>
public sealed class AcSetupCapture
{
    public const string RawIniPropertyId = "csp.setup_snapshot.raw_ini";
    private const string SetupSnapshotSource = "csp.setup_snapshot";
    private const string EffectiveControlsSource = "csp.effective_controls";
    private const string SnapshotControlsPrefix = "csp.setup_snapshot.controls.";
    /// <summary>
    /// Control names under the effective-controls or snapshot-controls prefixes whose changes are
    /// kept out of lap history unless the policy requires that property.
    /// </summary>
    private static readonly HashSet<string> LapBookkeepingControls = new(StringComparer.Ordinal)
    {
        "lapCount", "lapTimeMs", "previousLapTimeMs", "resetCounter", "isLapValid", "isLastLapValid", "physicsAvailable"
    };

    private readonly AcSetupCapturePolicy _policy;
    /// <summary>
    /// Required properties keyed by property id; ToDictionary throws if two requirements share an
    /// id.
    /// </summary>
    private readonly Dictionary<string, AcSetupPropertyRequirement> _requirements;
    private readonly object _gate = new();
    /// <summary>
    /// Latest value per property id, kept across laps and cleared only by continuity breaks; copied
    /// into the lap at open and at close.
    /// </summary>
    private readonly Dictionary<string, AcSetupObservedValue> _current = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one lap is open; OpenLap throws while this is set.
    /// </summary>
    private ActiveLap? _active;
    /// <summary>
    /// Epoch of the last accepted observation; null until the first one, so the first epoch never
    /// counts as a change.
    /// </summary>
    private string? _currentEpoch;

    public AcSetupCapture(AcSetupCapturePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        policy.Validate();
        _policy = policy;
        _requirements = policy.RequiredProperties.ToDictionary(item => item.PropertyId, StringComparer.Ordinal);
    }

    public bool HasObservedState
    {
        get { lock (_gate) return _current.Count > 0; }
    }

    /// <summary>
    /// Reads only the policy, not the lock-guarded state: it returns empty maps, no changes and
    /// Incomplete coverage carrying the single gap setup_window_missing.
    /// </summary>
    public AcSetupLapEvidence MissingLap(Guid segmentId, Guid lapId, long openedQpc, long closedQpc) => new(
        segmentId, lapId, openedQpc, closedQpc,
        new Dictionary<string, AcSetupObservedValue>(), new Dictionary<string, AcSetupObservedValue>(),
        [], new AcSetupCoverageEvidence(_policy.CapabilityProfileId, _policy.CapabilityProfileRevision,
            _policy.ProfileQualified, AcSetupCoverageState.Incomplete, [], [], ["setup_window_missing"]));

    public void OpenLap(Guid segmentId, Guid lapId, long openedQpc)
    {
        if (segmentId == Guid.Empty || lapId == Guid.Empty || openedQpc < 0)
            throw new ArgumentException("Valid segment, lap and QPC identities are required.");
        lock (_gate)
        {
            if (_active is not null) throw new InvalidOperationException("A setup capture lap is already open.");
            // The opening snapshot is a deep copy, so later observations cannot alter what the lap
            // saw at open.
            _active = new(segmentId, lapId, openedQpc, CloneMap(_current));
        }
    }

    /// <returns>True only for a valid conserved setup/coverage observation.</returns>
    public bool Observe(CspCompetitionObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Other message types return false without being parsed, so the caller can tell the
        // observation was not consumed here.
        if (observation.MessageType is not ("setup_snapshot" or "effective_controls" or "coverage_gap")) return false;
        try
        {
            using var document = JsonDocument.Parse(observation.Utf8Envelope);
            var payload = document.RootElement.GetProperty("payload");
            lock (_gate)
            {
                // Runs before every branch, so even a coverage gap records its epoch, and a
                // changed epoch clears state before the new values land. An empty epoch throws
                // InvalidDataException here, which the catch below turns into a gap.
                EnsureEpochLocked(observation.AppEpochId);
                if (observation.MessageType == "coverage_gap")
                {
                    // A missing or non-string code falls back to csp_coverage_gap.
                    var code = payload.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? "csp_coverage_gap" : "csp_coverage_gap";
                    BreakContinuityLocked(code);
                    return true;
                }
                if (observation.MessageType == "effective_controls")
                {
                    if (!payload.TryGetProperty("observed", out var observed) || observed.ValueKind != JsonValueKind.Object)
                    {
                        // Only notes a gap; unlike a continuity break, the current values are
                        // kept.
                        NoteGapLocked("effective_controls_invalid");
                        return true;
                    }
                    ObserveObjectLocked(EffectiveControlsSource, EffectiveControlsSource, observed, observation);
                    return true;
                }
                ObserveSetupSnapshotLocked(payload, observation);
                return true;
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or FormatException)
        {
            // The lock is taken again because the exception has already left the earlier lock
            // block; true is still returned because the message type was one of the setup types.
            lock (_gate) NoteGapLocked("setup_observation_invalid");
            return true;
        }
    }

    public void BreakContinuity(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("A continuity code is required.", nameof(code));
        lock (_gate) BreakContinuityLocked(code);
    }

    public AcSetupLapEvidence CloseLap(Guid lapId, long closedQpc)
    {
        lock (_gate)
        {
            var lap = _active ?? throw new InvalidOperationException("No setup capture lap is open.");
            // On a wrong lap id or a close time earlier than the open time, the lap stays open and
            // nothing is emitted.
            if (lap.LapId != lapId || closedQpc < lap.OpenedQpc)
                throw new InvalidOperationException("The setup capture close does not match the open lap.");
            // Captures the final snapshot before building coverage, and the evidence receives
            // clones, so the returned maps share nothing with live state.
            var final = CloneMap(_current);
            var coverage = BuildCoverage(lap, final);
            var evidence = new AcSetupLapEvidence(lap.SegmentId, lap.LapId, lap.OpenedQpc, closedQpc,
                CloneMap(lap.Initial), final, lap.Changes.Select(CloneChange).ToArray(), coverage);
            _active = null;
            return evidence;
        }
    }

    private void ObserveSetupSnapshotLocked(JsonElement payload, CspCompetitionObservation observation)
    {
        // The raw INI is stored as UTF-8 bytes only when iniStatus is "observed" and rawIni is a
        // non-empty string. A missing iniStatus leaves a default element whose kind is Undefined,
        // so the too_large branch below also stays false.
        if (payload.TryGetProperty("iniStatus", out var iniStatus) && iniStatus.ValueKind == JsonValueKind.String &&
            iniStatus.GetString() == "observed" && payload.TryGetProperty("rawIni", out var rawIni) &&
            rawIni.ValueKind == JsonValueKind.String && rawIni.GetString() is { Length: > 0 } raw)
        {
            var rawBytes = Encoding.UTF8.GetBytes(raw);
            ObserveValueLocked(RawIniPropertyId, SetupSnapshotSource, rawBytes, null, observation);
        }
        else if (iniStatus.ValueKind == JsonValueKind.String && iniStatus.GetString() == "too_large")
            NoteGapLocked("setup_snapshot_too_large");

        // Controls become "csp.setup_snapshot.controls.<name>", which is why
        // SnapshotControlsPrefix ends with a dot.
        if (payload.TryGetProperty("controls", out var controls) && controls.ValueKind == JsonValueKind.Object)
            ObserveObjectLocked(SetupSnapshotSource, "csp.setup_snapshot.controls", controls, observation);
        if (payload.TryGetProperty("spinners", out var spinners) && spinners.ValueKind == JsonValueKind.Array)
        {
            foreach (var spinner in spinners.EnumerateArray())
            {
                if (spinner.ValueKind != JsonValueKind.Object ||
                    !spinner.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) continue;
                var key = name.GetString();
                // Spinners without a non-empty name or a scalar value are skipped without noting a
                // gap. A null spinner value counts as scalar and is recorded, unlike nulls in
                // control objects.
                if (key is not { Length: > 0 } || !spinner.TryGetProperty("value", out var value) || !IsScalar(value)) continue;
                var propertyId = "csp.setup_snapshot.spinner." + key;
                ObserveValueLocked(propertyId, SetupSnapshotSource, null, value, observation);
            }
        }
    }

    private void ObserveObjectLocked(
        string source,
        string prefix,
        JsonElement value,
        CspCompetitionObservation observation)
    {
        foreach (var property in value.EnumerateObject())
        {
            // Platform bookkeeping and extraction status are not setup truth.
            if (property.Name is "status" or "unavailable") continue;
            if (!IsScalar(property.Value)) continue;
            if (property.Value.ValueKind == JsonValueKind.Null) continue;
            // For example, effective_controls with {"gear":3} yields property
            // "csp.effective_controls.gear" from source "csp.effective_controls".
            ObserveValueLocked(prefix + "." + property.Name, source, null, property.Value, observation);
        }
    }

    private void ObserveValueLocked(
        string propertyId,
        string source,
        byte[]? rawBytes,
        JsonElement? value,
        CspCompetitionObservation observation)
    {
        // Properties the policy does not require get a null unit and DiagnosticPolling mode.
        _requirements.TryGetValue(propertyId, out var requirement);
        var unit = requirement?.Unit;
        var mode = requirement?.ObservationMode ?? AcSetupObservationMode.DiagnosticPolling;
        var retainedRaw = rawBytes?.ToArray();
        // Cloned because the JsonDocument behind value is disposed when Observe returns.
        JsonElement? retainedValue = value?.Clone();
        // Scalars are hashed from their raw JSON text, so 1 and 1.0 give different digests and
        // count as a change.
        var identity = retainedRaw is null ? Digest(retainedValue!.Value) : Convert.ToHexString(SHA256.HashData(retainedRaw)).ToLowerInvariant();
        var observed = new AcSetupObservedValue(
            propertyId,
            source,
            unit,
            retainedRaw is null ? "json-scalar-v1" : "ac-native-ini-utf8-v1",
            identity,
            retainedValue,
            retainedRaw,
            observation.AppEpochId,
            observation.Sequence,
            observation.ReceivedQpc,
            mode);

        // Same digest, source and epoch: only the stored sequence and timestamp move forward, and
        // no change entry is made.
        if (_current.TryGetValue(propertyId, out var previous) && previous.DigestSha256 == identity &&
            previous.Source == source && previous.AppEpochId == observation.AppEpochId)
        {
            // Timestamp refresh only; compare stable lane, value and digest.
            _current[propertyId] = CloneValue(observed);
            return;
        }

        // A first sighting, a new value, or a different source or epoch replaces the stored value
        // and may become a change entry.
        _current[propertyId] = CloneValue(observed);
        var lap = _active;
        if (lap is null) return;

        // Do not spend the bounded history on lap bookkeeping.
        if (requirement is null && IsLapBookkeeping(propertyId)) return;
        // When history is full, _current still updates, but the lap only gains a
        // setup_history_limit gap (added once). That gap keeps coverage Incomplete.
        if (lap.Changes.Count >= _policy.MaxChangesPerLap)
        {
            NoteGapLocked("setup_history_limit");
            return;
        }
        // Sequence numbers start at 1 per lap. The interval starts at the previous value's receive
        // time, which can fall before the lap opened, or at the lap's open time for a first
        // sighting.
        lap.Changes.Add(new AcSetupChangeOccurrence(
            ++lap.ChangeSequence,
            propertyId,
            source,
            previous?.ReceivedQpc ?? lap.OpenedQpc,
            observation.ReceivedQpc,
            previous is null ? null : CloneValue(previous),
            CloneValue(observed)));
    }

    private void EnsureEpochLocked(string epoch)
    {
        if (string.IsNullOrWhiteSpace(epoch)) throw new InvalidDataException("CSP epoch is required.");
        // The break is noted against the old state before _currentEpoch moves to the new epoch.
        if (_currentEpoch is not null && !string.Equals(_currentEpoch, epoch, StringComparison.Ordinal))
            BreakContinuityLocked("source_epoch_changed");
        _currentEpoch = epoch;
        _active?.SourceEpochs.Add(epoch);
    }

    private void BreakContinuityLocked(string code)
    {
        // Clearing means the next value of every property is recorded as a change with no previous
        // value.
        NoteGapLocked(code);
        _current.Clear();
    }

    private void NoteGapLocked(string code)
    {
        // Gaps are kept once each in first-seen order, and are dropped when no lap is open.
        if (_active is not null && !_active.Gaps.Contains(code, StringComparer.Ordinal)) _active.Gaps.Add(code);
    }

    private AcSetupCoverageEvidence BuildCoverage(
        ActiveLap lap,
        IReadOnlyDictionary<string, AcSetupObservedValue> final)
    {
        var properties = _policy.RequiredProperties.Select(requirement =>
        {
            var atOpen = lap.Initial.ContainsKey(requirement.PropertyId);
            var atClose = final.ContainsKey(requirement.PropertyId);
            // History counts as exhaustive only for a qualified profile, an event-stream
            // requirement and a lap without gaps.
            var exhaustive = _policy.ProfileQualified &&
                             requirement.ObservationMode == AcSetupObservationMode.QualifiedEventStream &&
                             lap.Gaps.Count == 0;
            return new AcSetupPropertyCoverage(requirement.PropertyId, requirement.Source, requirement.Unit,
                requirement.ObservationMode, atOpen, atClose, exhaustive);
        }).ToArray();
        // Every required property must be present at both ends with exhaustive history. With no
        // required properties, All is true and completeness rests on qualification and gaps alone.
        var complete = _policy.ProfileQualified && lap.Gaps.Count == 0 && properties.All(item =>
            item.ObservedAtOpen && item.ObservedAtClose && item.HistoryExhaustive);
        // Epochs are sorted ordinally, so output order does not depend on arrival order.
        return new AcSetupCoverageEvidence(_policy.CapabilityProfileId, _policy.CapabilityProfileRevision,
            _policy.ProfileQualified, complete ? AcSetupCoverageState.Complete : AcSetupCoverageState.Incomplete,
            properties, lap.SourceEpochs.Order(StringComparer.Ordinal).ToArray(), lap.Gaps.ToArray());
    }

    private static bool IsLapBookkeeping(string propertyId)
    {
        // For example, "csp.effective_controls.lapCount" gives suffix "lapCount" and true, while
        // "csp.setup_snapshot.spinner.lapCount" gives null and false.
        var suffix = propertyId.StartsWith("csp.effective_controls.", StringComparison.Ordinal)
            ? propertyId["csp.effective_controls.".Length..]
            : propertyId.StartsWith(SnapshotControlsPrefix, StringComparison.Ordinal)
                ? propertyId[SnapshotControlsPrefix.Length..]
                : null;
        return suffix is not null && LapBookkeepingControls.Contains(suffix);
    }

    private static bool IsScalar(JsonElement value) => value.ValueKind is JsonValueKind.String or JsonValueKind.Number
        or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;

    private static string Digest(JsonElement value)
    {
        var bytes = Encoding.UTF8.GetBytes(value.GetRawText());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Deep-copies the JSON element and byte array so stored, snapshotted and returned records
    /// never share a buffer.
    /// </summary>
    private static AcSetupObservedValue CloneValue(AcSetupObservedValue value)
    {
        return value with
        {
            Value = value.Value?.Clone(),
            RawBytes = value.RawBytes?.ToArray()
        };
    }

    private static Dictionary<string, AcSetupObservedValue> CloneMap(
        IReadOnlyDictionary<string, AcSetupObservedValue> source) =>
        source.ToDictionary(item => item.Key, item => CloneValue(item.Value), StringComparer.Ordinal);

    private static AcSetupChangeOccurrence CloneChange(AcSetupChangeOccurrence value) => value with
    {
        Previous = value.Previous is null ? null : CloneValue(value.Previous),
        Current = CloneValue(value.Current)
    };

    private sealed class ActiveLap(Guid segmentId, Guid lapId, long openedQpc,
        Dictionary<string, AcSetupObservedValue> initial)
    {
        public Guid SegmentId { get; } = segmentId;
        public Guid LapId { get; } = lapId;
        public long OpenedQpc { get; } = openedQpc;
        public Dictionary<string, AcSetupObservedValue> Initial { get; } = initial;
        public List<AcSetupChangeOccurrence> Changes { get; } = [];
        /// <summary>
        /// Seeded with the epochs of the values present at open, then extended by each epoch seen
        /// while the lap is open.
        /// </summary>
        public HashSet<string> SourceEpochs { get; } = new(initial.Values.Select(item => item.AppEpochId), StringComparer.Ordinal);
        public List<string> Gaps { get; } = [];
        public long ChangeSequence { get; set; }
    }
}
