/*
 * Records describing a setup capture policy, single observed property values, changes between two
 * observations and per-property coverage flags; only the policy has logic, a Validate check that
 * rejects incomplete or ambiguous requirement lists.
 */
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcSetupCapturePolicy(
    Guid CapabilityProfileId,
    string CapabilityProfileRevision,
    bool ProfileQualified,
    int MaxChangesPerLap,
    IReadOnlyList<AcSetupPropertyRequirement> RequiredProperties)
{
    /// <summary>
    /// Throws ArgumentException when a check fails and returns normally otherwise; the null test
    /// runs before Count, so a null list throws rather than dereferencing.
    /// </summary>
    public void Validate()
    {
        if (CapabilityProfileId == Guid.Empty ||
            string.IsNullOrWhiteSpace(CapabilityProfileRevision) ||
            MaxChangesPerLap <= 0 ||
            RequiredProperties == null ||
            RequiredProperties.Count == 0)
        {
            throw new ArgumentException(
                "A complete AC setup capture policy is required.");
        }

        // Identifiers are compared ordinally, so "Toe" and "toe" both pass, while two "toe"
        // entries give 1 distinct of 2 and throw.
        if (RequiredProperties.Any(item =>
                string.IsNullOrWhiteSpace(item.PropertyId) ||
                string.IsNullOrWhiteSpace(item.Source)) ||
            RequiredProperties.Select(item => item.PropertyId).Distinct(
                StringComparer.Ordinal).Count() != RequiredProperties.Count)
        {
            throw new ArgumentException(
                "AC setup property requirements must have unique non-empty identifiers.");
        }
    }
}

public sealed record AcSetupObservedValue(
    string PropertyId,
    string Source,
    string Unit,
    string Schema,
    string DigestSha256,
    JsonElement? Value,
    byte[] RawBytes,
    string AppEpochId,
    long SourceSequence,
    long ReceivedQpc,
    AcSetupObservationMode ObservationMode);

/// <summary>
/// Pairs the previous and current observed values of one property with a QPC interval.
/// </summary>
public sealed record AcSetupChangeOccurrence(
    long ChangeSequence,
    string PropertyId,
    string Source,
    long IntervalStartQpc,
    long IntervalEndQpc,
    AcSetupObservedValue Previous,
    AcSetupObservedValue Current);

public sealed record AcSetupPropertyCoverage(
    string PropertyId,
    string Source,
    string Unit,
    AcSetupObservationMode ObservationMode,
    bool ObservedAtOpen,
    bool ObservedAtClose,
    bool HistoryExhaustive);
