/*
 * Turns the capability profile in an agent authorization bundle into one validated set of
 * per-attempt settings: setup capture, eligibility, setup reproduction, protocol limits, clock
 * model, lap coverage, time anchors and export context. Resolve checks profile status and the
 * observed builds first. It then reads each policy section through small JSON helpers, which throw
 * InvalidDataException carrying a short code that names the failing member. Lookup tables built
 * once from the profile (setup property sources and condition requirements) go into the section
 * resolvers so each section is cross-checked against the profile. Any missing, malformed or
 * inconsistent member aborts the whole resolution, so no partial result is returned.
 */
using System.Globalization;
using System.Linq; using System.Text.Json;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Coverage;
namespace SeldeVel.Agent.Telemetry.Competition;
/// <summary>
/// Holds no state; every method reads only its arguments, so concurrent calls share nothing.
/// </summary>
public static class CompetitiveProfileResolver {
  /// <summary>
  /// localQpcFrequency must equal the coverage section's qpcFrequency, and crossingEpoch becomes
  /// the only entry in the export context's epoch list.
  /// </summary>
  public static ResolvedCompetitiveAttempt Resolve(AgentAuthorizationBundle bundle, ObservedBuilds builds, string agentVersion, Guid crossingEpoch, long localQpcFrequency) {
    ArgumentNullException.ThrowIfNull(bundle); ArgumentNullException.ThrowIfNull(builds);
    // The comparison is ordinal, so a status that differs only in letter case is also refused.
    if (!string.Equals(bundle.CapabilityProfileStatus, "QUALIFIED", StringComparison.Ordinal))
      throw new InvalidDataException("profile_not_qualified");
    var profile = bundle.CapabilityProfile; var policy = Member(profile, "observationPolicy");
    // A profile revision of 7 becomes "r7"; this label goes to the setup capture, eligibility and
    // reproduction policies.
    var revision = $"r{bundle.CapabilityProfileRevision}";
    var acBuilds = Strings(profile, "acBuilds"); var cspVersions = Strings(profile, "cspVersions"); var cspBuilds = Strings(profile, "cspBuilds");
    // The AC build must appear verbatim in the profile list, while CSP version and build matching
    // is left to CspVersionPolicy.
    if (!acBuilds.Contains(builds.AcBuild) || !CspVersionPolicy.ProfileAcceptsVersion(cspVersions, builds.CspVersion) || !CspVersionPolicy.ProfileAcceptsBuild(cspBuilds, builds.CspBuild))
      throw new InvalidDataException("build_not_accepted");
    // Both tables are keyed by id with ordinal comparison; a duplicate id makes ToDictionary throw
    // ArgumentException rather than InvalidDataException.
    var sources = Sources(profile, "requiredSetupProperties", "propertyId");
    var requirements = Requirements(profile, "conditionRules", "conditionId");
    var setupCapture = ResolveSetupCapture(Section(policy, "setupCapture", "seldevel.setup-capture-policy.v1"), bundle, revision, sources);
    var eligibility = ResolveEligibility(Section(policy, "eligibility", "seldevel.ac-eligibility.v1"), bundle, revision, profile, acBuilds, cspVersions, cspBuilds, requirements);
    var reproduction = ResolveReproduction(Section(policy, "setupReproduction", "seldevel.ac-setup-reproduction.v1"), bundle, revision, Text(profile, "setupCodecId"));
    // Each policy validates itself only after all three are built, and before the protocol limits
    // are read.
    setupCapture.Validate(); eligibility.Validate(); reproduction.Validate();
    var limits = ResolveLimits(Section(profile, "protocolLimits", "seldevel.csp-protocol-limits.v1")); limits.Validate("protocolLimits");
    // A null from TryParse, meaning the clock model id or error model was not understood, becomes
    // "clock_model".
    var clockId = Text(profile, "clockModelId"); var clock = AttemptClockModel.TryParse(clockId, Member(profile, "clockErrorModel")) ?? throw new InvalidDataException("clock_model");
    var coverage = Section(policy, "coverage", "seldevel.coverage-cadence.v1");
    // Coverage intervals below are counted in QPC ticks, so they mean the same time only if the
    // profile's tick rate equals this machine's; any difference refuses the attempt.
    if (PositiveInt64(coverage, "qpcFrequency") != localQpcFrequency) throw new InvalidDataException("qpc_frequency_mismatch");
    // Channel specs come from the bundle's rule, not from the profile; each needs channelId, unit
    // and source strings, and the last constructor argument is always 0.
    var channels = Member(bundle.Rule, "coveragePolicy").TryGetProperty("channels", out var c) && c.ValueKind == JsonValueKind.Array ? c.EnumerateArray().Select(item => new LapCoverageChannelSpec(Text(item, "channelId"), Text(item, "unit"), Text(item, "source"), 0)).ToArray() : throw new InvalidDataException("coverage_policy");
    var coverageConfig = new LapCoverageConfig(channels, PositiveInt64(coverage, "expectedSampleIntervalQpcTicks"), PositiveInt64(coverage, "gapThresholdQpcTicks")); coverageConfig.Validate();
    // The clock must be resolved first because the anchor interval is checked against its maximum
    // anchor age.
    var anchor = ResolveTimeAnchors(Section(policy, "timeAnchors", "seldevel.time-anchor-policy.v1"), clock);
    // The profile GUID is formatted with "D" (hyphenated, no braces) and joined to the numeric
    // revision by a colon, for example "<guid>:7".
    var eventId = $"{bundle.CapabilityProfileId:D}:{bundle.CapabilityProfileRevision}";
    // The CSP label joins version and build with "+", so version "V" and build "B" give "V+B"; the
    // layout id is trimmed.
    var export = new CompetitiveExportContext("assetto_corsa", Text(bundle.Manifest, "carId"), Text(bundle.Manifest, "trackId"), LayoutId(bundle.Manifest), new Dictionary<string, string> { ["content"] = Text(bundle.Manifest, "acContentVersion") }, new Dictionary<string, string> { ["manifest"] = bundle.ManifestDigest }, new Dictionary<string, string> { ["agent"] = agentVersion, ["ac"] = builds.AcBuild, ["csp"] = builds.CspVersion + "+" + builds.CspBuild }, eventId, ExportChannels(profile), new[] { crossingEpoch }, System.Array.Empty<string>());
    return new ResolvedCompetitiveAttempt(setupCapture, eligibility, reproduction, limits, coverageConfig, clock, anchor, export, eventId);
  }
  /// <summary>
  /// Every listed property must name a propertyId declared in requiredSetupProperties, and its full
  /// id becomes source plus "." plus that id.
  /// </summary>
  private static AcSetupCapturePolicy ResolveSetupCapture(JsonElement section, AgentAuthorizationBundle bundle, string revision, IReadOnlyDictionary<string,string> sources) {
    // The cap is kept within 1 to 1000, so the int cast at construction cannot overflow.
    var max = PositiveInt64(section, "maxChangesPerLap"); if (max > 1000) throw new InvalidDataException("maxChangesPerLap_invalid");
    var properties = Array(section, "properties").Select(item => {
      var id = Text(item, "propertyId"); if (!sources.TryGetValue(id, out var source)) throw new InvalidDataException("setup_property_unknown");
      // The unit is optional; a missing or non-string unit becomes null.
      string? unit = item.TryGetProperty("unit", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
      var observation = Text(item, "observationMode") switch { "QualifiedEventStream" => AcSetupObservationMode.QualifiedEventStream, "QualifiedSampled" => AcSetupObservationMode.QualifiedSampled, _ => throw new InvalidDataException("observationMode_invalid") };
      return new AcSetupPropertyRequirement(source + "." + id, source, unit, observation); }).ToList();
    // Each property must map one-to-one to the declared sources: with 3 sources and 3 properties
    // that use distinct ids the check passes, but repeating one id leaves 2 distinct ids and
    // fails.
    if (properties.Count != sources.Count || properties.Select(p => p.PropertyId).Distinct(StringComparer.Ordinal).Count() != properties.Count) throw new InvalidDataException("setup_properties_incomplete");
    // The raw INI snapshot requirement is inserted after the count check, so it never counts
    // against the sources and always comes first; the final list has sources.Count + 1 entries.
    properties.Insert(0, new AcSetupPropertyRequirement("csp.setup_snapshot.raw_ini", "csp.setup_snapshot", null, AcSetupObservationMode.QualifiedEventStream));
    return new AcSetupCapturePolicy(bundle.CapabilityProfileId, revision, true, (int)max, properties);
  }
  private static AcEligibilityProfile ResolveEligibility(JsonElement section, AgentAuthorizationBundle bundle, string revision, JsonElement profile, string[] acBuilds, string[] cspVersions, string[] cspBuilds, IReadOnlyDictionary<string, (string Unit, string Source)> requirements) {
    var signals = Array(section, "validityRules").Select(item => {
      // Enum.TryParse is called without ignoreCase, so letter case must match; it also accepts
      // numeric text.
      var id = Text(item, "signalId"); if (!Enum.TryParse<AcValiditySignalSource>(Text(item, "source"), out var source)) throw new InvalidDataException("validity_source_invalid");
      // Valid and invalid values are normalised through ScalarValue, so numbers are compared in
      // canonical form.
      return new AcValiditySignalRule(id, source, Boolean(item, "required"), Array(item, "validValues").Select(ScalarValue).ToArray(), Array(item, "invalidValues").Select(ScalarValue).ToArray()); }).ToArray();
    var conditions = new Dictionary<string, FixedDecimal>(StringComparer.Ordinal);
    // A rule without a "conditions" object produces no condition rules at all.
    if (bundle.Rule.TryGetProperty("conditions", out var conditionObject) && conditionObject.ValueKind == JsonValueKind.Object) {
      // When a conditionId appears twice, the later value overwrites the earlier one.
      foreach (var item in Array(conditionObject, "values")) { if (!item.TryGetProperty("value", out var v) || !FixedDecimal.TryParseCanonical(v, out var number)) throw new InvalidDataException("rule_condition_value_invalid"); conditions[Text(item, "conditionId")] = number; }
    }
    var thresholds = Array(section, "conditionRules").ToDictionary(item => Text(item, "conditionId"), StringComparer.Ordinal);
    // An equal count together with every threshold key being a requirement key means the two key
    // sets are identical.
    if (thresholds.Count != requirements.Count || !thresholds.Keys.All(requirements.ContainsKey)) throw new InvalidDataException("condition_rules_incomplete");
    var rules = new List<AcConditionRule>();
    // Only conditions the rule sets become condition rules. A threshold with no rule value is
    // skipped, and a rule value with no threshold throws.
    foreach (var kvp in conditions) {
      if (!thresholds.TryGetValue(kvp.Key, out var item)) throw new InvalidDataException("rule_condition_not_judged");
      // A tolerance of zero is allowed. GetProperty throws KeyNotFoundException when "tolerance"
      // is absent.
      if (!FixedDecimal.TryParseCanonical(item.GetProperty("tolerance"), out var tolerance) || tolerance.IsNegative) throw new InvalidDataException("tolerance_invalid");
      var phases = Array(item, "requiredPhases").Select(item => Enum.TryParse<AcConditionPhase>(item.GetString(), out var value) ? value : throw new InvalidDataException("phase_invalid")).ToArray();
      var requirement = requirements[kvp.Key];
      // The fixed decimal is written as plain text and parsed back as a JSON number. Clone keeps
      // the element usable after the document is disposed.
      using var json = JsonDocument.Parse(kvp.Value.ToPlainString());
      rules.Add(new AcConditionRule(kvp.Key, requirement.Source, requirement.Unit, AcConditionValueType.Number, json.RootElement.Clone(), tolerance, phases, Boolean(item, "requiresExhaustiveHistory")));
    }
    return new AcEligibilityProfile(bundle.CapabilityProfileId, revision, Text(profile, "validityAdapterId"), true, acBuilds, cspVersions, cspBuilds, signals, rules);
  }
  /// <summary>
  /// The section's codecVersion must equal the profile's setupCodecId exactly.
  /// </summary>
  private static AcSetupReproductionProfile ResolveReproduction(JsonElement section, AgentAuthorizationBundle bundle, string revision, string setupCodecId) {
    if (!string.Equals(Text(section, "codecVersion"), setupCodecId, StringComparison.Ordinal)) throw new InvalidDataException("setup_codec_mismatch");
    var mappings = Array(section, "mappings").Select(item => {
      var encoding = Text(item, "encoding") switch { "string" => AcSetupValueEncoding.String, "boolean-01" => AcSetupValueEncoding.BooleanZeroOne, "integer" => AcSetupValueEncoding.Integer, "linear-number" => AcSetupValueEncoding.LinearNumber, _ => throw new InvalidDataException("setup_encoding_invalid") };
      FixedDecimal? scale = null, offset = null; int? decimals = null;
      // Only linear-number mappings carry scale, offset and decimal places; the other encodings
      // leave all three null.
      if (encoding == AcSetupValueEncoding.LinearNumber) {
        if (!FixedDecimal.TryParseCanonical(item.GetProperty("scale"), out var s) || !FixedDecimal.TryParseCanonical(item.GetProperty("offset"), out var o) || !item.TryGetProperty("decimalPlaces", out var d) || !d.TryGetInt32(out var n)) throw new InvalidDataException("setup_linear_invalid");
        scale = s; offset = o; decimals = n;
      }
      return new AcSetupPropertyMapping(Text(item, "propertyId"), Text(item, "iniSection"), Text(item, "iniKey"), encoding, scale, offset, decimals); }).ToArray();
    var exclusions = Array(section, "publicCopyExclusions").Select(item => new AcSetupPublicExclusion(Text(item, "iniSection"), Text(item, "iniKey"))).ToArray();
    // carIds entries are read with GetString, which throws InvalidOperationException for a
    // non-string entry.
    return new AcSetupReproductionProfile(bundle.CapabilityProfileId, revision, setupCodecId, true, Array(section, "carIds").Select(item => item.GetString()!).ToArray(), mappings, exclusions);
  }
  private static BootstrapProtocolLimitsV1 ResolveLimits(JsonElement section) {
    // Each limit must be a JSON number that fits in an int and is above zero; otherwise the error
    // code is the member name plus "_invalid", for example "maxHelloBytes_invalid".
    int Int(string name) => section.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) && x > 0 ? x : throw new InvalidDataException(name + "_invalid");
    return new(Int("maxHelloBytes"), Int("maxEnvelopeBytes"), Int("maxJsonDepth"), Int("maxQueuedBytes"), Int("maxQueuedMessages"), Int("maxSetupBytes"), Int("maxDiagnosticsPerAttempt"));
  }
  private static TimeAnchorPolicy ResolveTimeAnchors(JsonElement section, AttemptClockModel clock) {
    var interval = PositiveInt64(section, "intervalMs"); var minimum = PositiveInt64(section, "retryMinimumMs"); var maximum = PositiveInt64(section, "retryMaximumMs"); var timeout = PositiveInt64(section, "requestTimeoutMs");
    // With a maximum anchor age of 10000, interval 5000 and timeout 1000 pass. A timeout of 5000
    // fails, as does a retry minimum above the retry maximum.
    if (minimum > maximum || interval >= clock.MaxAnchorAgeMs || timeout >= interval) throw new InvalidDataException("time_anchor_policy_inconsistent");
    return new(interval, minimum, maximum, timeout, Boolean(section,"anchorOnAttemptStart"),Boolean(section,"anchorOnSourceEpochChange"),Boolean(section,"anchorOnResume"),Boolean(section,"anchorOnReconnect"),Boolean(section,"anchorBeforeCandidateCommitWhenStale"));
  }
  /// <summary>
  /// The section's "schema" string must match the expected tag exactly, so a different schema
  /// version is refused.
  /// </summary>
  private static JsonElement Section(JsonElement parent, string name, string schema) { var value = Member(parent, name); return value.TryGetProperty("schema", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() == schema ? value : throw new InvalidDataException(name + "_schema"); }
  private static JsonElement Member(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : throw new InvalidDataException(name + "_missing");
  /// <summary>
  /// The array is copied with ToArray, so callers can enumerate the result more than once.
  /// </summary>
  private static IEnumerable<JsonElement> Array(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : throw new InvalidDataException(name + "_missing");
  /// <summary>
  /// Unlike Text, an empty or whitespace layout id is accepted and trims to "".
  /// </summary>
  private static string LayoutId(JsonElement manifest) => manifest.ValueKind == JsonValueKind.Object && manifest.TryGetProperty("layoutId", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : throw new InvalidDataException("layoutId_missing");
  private static string Text(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : throw new InvalidDataException(name + "_missing");
  private static bool Boolean(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw new InvalidDataException(name + "_missing");
  /// <summary>
  /// The number is read from a JSON string of ASCII digits only: "123" gives 123, "0123" is refused
  /// for its leading zero, and "0" fails the positive check. Signs, spaces and values above long's
  /// range are refused too.
  /// </summary>
  private static long PositiveInt64(JsonElement parent, string name) { var raw = Text(parent,name); return raw.All(char.IsAsciiDigit) && (raw.Length == 1 || raw[0] != '0') && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : throw new InvalidDataException(name + "_invalid"); }
  /// <summary>
  /// Booleans pass through unchanged, while numbers are re-emitted in FixedDecimal's canonical
  /// plain form; any other kind is refused.
  /// </summary>
  private static JsonElement ScalarValue(JsonElement value) { if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.Clone(); if (!FixedDecimal.TryParseCanonical(value, out var number)) throw new InvalidDataException("validity_value_invalid"); using var json = JsonDocument.Parse(number.ToPlainString()); return json.RootElement.Clone(); }
  /// <summary>
  /// Requires a non-empty array whose entries are all strings.
  /// </summary>
  private static string[] Strings(JsonElement parent, string name) => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0 && value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String) ? value.EnumerateArray().Select(item => item.GetString()!).ToArray() : throw new InvalidDataException(name + "_missing");
  private static IReadOnlyDictionary<string,string> Sources(JsonElement profile, string list, string idMember) => Array(profile, list).ToDictionary(item => Text(item,idMember), item => Text(item,"source"), StringComparer.Ordinal);
  private static IReadOnlyDictionary<string,(string Unit,string Source)> Requirements(JsonElement profile, string list, string idMember) => Array(profile, list).ToDictionary(item => Text(item,idMember), item => (Text(item,"unit"),Text(item,"source")), StringComparer.Ordinal);
  private static string[] Channels(JsonElement profile) => Array(profile, "requiredChannels").Select(item => Text(item,"channelId")).ToArray();
  /// <summary>
  /// Profile channels come first and catalog ids follow; duplicates are dropped and the first
  /// occurrence keeps its place.
  /// </summary>
  internal static string[] ExportChannels(JsonElement profile) => Channels(profile).Concat(LapExportChannelCatalog.Ids).Distinct(StringComparer.Ordinal).ToArray();
}
