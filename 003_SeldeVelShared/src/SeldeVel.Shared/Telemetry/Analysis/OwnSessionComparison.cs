using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>
/// Saved-session selection is a context pin, not an advanced Lap Compare access control. Exact
/// component matching limits candidates to the same simulator/car/track/layout (by stable identity
/// when proven, otherwise by display name); fully-versioned identities must already agree, while an
/// explicit contradiction of legacy observed-layout labels still forbids attaching incomparable runs
/// that happen to share otherwise compatible simulator/car/track labels.
/// </summary>
public static class OwnSessionComparison
{
    public static bool Matches(
        SessionSummaryDto primary,
        SessionSummaryDto candidate,
        SessionIdentity? primaryIdentity = null,
        SessionIdentity? candidateIdentity = null)
    {
        // A session never matches itself. A blank simulator, car or track on either side rejects
        // the pair.
        if (primary.Id == candidate.Id
            || !SameKnown(SimulatorIdMap.ToCatalogId(primary.SimulatorId), SimulatorIdMap.ToCatalogId(candidate.SimulatorId))
            || !SameKnown(primary.CarModel, candidate.CarModel)
            || !SameKnown(primary.TrackName, candidate.TrackName))
            return false;

        // When either identity is missing, the name match alone decides.
        if (primaryIdentity is null || candidateIdentity is null)
            return true;

        // Ids are compared only when both sides have one, and then by exact ordinal equality.
        if (!string.IsNullOrWhiteSpace(primaryIdentity.CarId) && !string.IsNullOrWhiteSpace(candidateIdentity.CarId)
            && !string.Equals(primaryIdentity.CarId, candidateIdentity.CarId, StringComparison.Ordinal))
            return false;
        if (!string.IsNullOrWhiteSpace(primaryIdentity.TrackId) && !string.IsNullOrWhiteSpace(candidateIdentity.TrackId)
            && !string.Equals(primaryIdentity.TrackId, candidateIdentity.TrackId, StringComparison.Ordinal))
            return false;
        // Stable loop/pit-lane ids are meaningful only when both have a known layout kind. The common
        // cold-cache null path remains compatible until a producer proves otherwise.
        return !SessionIdentity.IsExactLayout(primaryIdentity.LayoutKind, primaryIdentity.LayoutId)
            || !SessionIdentity.IsExactLayout(candidateIdentity.LayoutKind, candidateIdentity.LayoutId)
            || (primaryIdentity.LayoutKind == candidateIdentity.LayoutKind && primaryIdentity.LayoutId == candidateIdentity.LayoutId);
    }

    /// <summary>
    /// Values are trimmed and compared case-insensitively, so " Monza " equals "monza". Blank or
    /// null never matches, not even another blank.
    /// </summary>
    internal static bool SameKnown(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
