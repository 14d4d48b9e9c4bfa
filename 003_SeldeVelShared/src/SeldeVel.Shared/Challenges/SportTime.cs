/*
 * Defines the ranking value for an attempt. SportTimeOrder ranks a lower lap time first and breaks
 * ties by earlier computed finish tick.
 */
namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Pure ranking value for a challenge attempt.
/// </summary>
public readonly record struct SportTime(
    int LapTimeMs,
    string ComputedFinishUtcTicks);

public static class SportTimeOrder
{
    public static int Compare(SportTime left, SportTime right)
    {
        if (left.LapTimeMs < 0 || right.LapTimeMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(left),
                "Lap times must be non-negative milliseconds.");
        }

        // Both finish strings are validated here, before lap times are compared, so an invalid
        // finish throws even when the lap times differ. Math.Sign reduces the ordinal result to
        // −1, 0 or 1.
        var finishLeft = CanonicalUtcTicks.OrderKey(left.ComputedFinishUtcTicks);
        var finishRight = CanonicalUtcTicks.OrderKey(right.ComputedFinishUtcTicks);
        var lapOrder = left.LapTimeMs.CompareTo(right.LapTimeMs);
        return lapOrder == 0
            ? Math.Sign(string.CompareOrdinal(finishLeft, finishRight))
            : lapOrder;
    }
}
