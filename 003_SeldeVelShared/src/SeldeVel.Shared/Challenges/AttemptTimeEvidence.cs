/*
 * Builds a service-time window for one attempt and classifies it against a closing deadline, doing
 * all arithmetic in BigInteger. CalculateCandidateWindow checks the input ordering, turns counter
 * differences into UTC ticks, and bounds them by the allowed rate error. It also computes a
 * midpoint-based estimate and throws unless earliest ≤ estimate ≤ latest, all within the DateTime
 * tick range. ClassifyCandidateDeadline takes an earliest/latest pair, such as a Window's bounds,
 * and compares it with a closing tick.
 */
namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Calculates the service-time evidence window for one attempt. All UTC ticks
/// are read once, converted by deterministic integer arithmetic, and returned
/// as arbitrary-precision values so far-future back-dated browser clocks cannot
/// overflow the persisted state.
/// </summary>
public static class AttemptTimeEvidence
{
    /// <summary>
    /// DateTime ticks are 100 ns, so one second is 10^7 ticks; PpmBase stands for an exact counter
    /// rate, with the error in parts per million added to or taken from it.
    /// </summary>
    private const int TicksPerSecond = 10_000_000;
    private const int PpmBase = 1_000_000;

    public readonly record struct Inputs(
        System.Numerics.BigInteger ReceivedUtcTicks,
        System.Numerics.BigInteger SentUtcTicks,
        System.Numerics.BigInteger RequestQpc,
        System.Numerics.BigInteger ResponseQpc,
        System.Numerics.BigInteger FinishQpcLow,
        System.Numerics.BigInteger FinishQpcHigh,
        System.Numerics.BigInteger QpcFrequency,
        System.Numerics.BigInteger MaxAbsRateErrorPpm,
        System.Numerics.BigInteger ResolutionMarginUtcTicks);

    public readonly record struct Window(
        System.Numerics.BigInteger EarliestUtcTicks,
        System.Numerics.BigInteger LatestUtcTicks,
        System.Numerics.BigInteger EstimatedUtcTicks);

    public enum DeadlineClassification
    {
        BeforeClose,
        AfterClose,
        Ambiguous
    }

    private static readonly System.Numerics.BigInteger MaxUtcTicks =
        new(System.DateTime.MaxValue.Ticks);

    public static Window CalculateCandidateWindow(
        Inputs input,
        System.Numerics.BigInteger? nominalFinishQpc = null)
    {
        var (
            receivedUtcTicks,
            sentUtcTicks,
            requestQpc,
            responseQpc,
            finishQpcLow,
            finishQpcHigh,
            qpcFrequency,
            maxAbsRateErrorPpm,
            resolutionMarginUtcTicks) = input;

        // Requires request ≤ response ≤ finishLow ≤ finishHigh and received ≤ sent. The rate error
        // must stay below 10^6 so that the fast denominator below stays positive.
        if (receivedUtcTicks < 0
            || sentUtcTicks < receivedUtcTicks
            || sentUtcTicks > MaxUtcTicks
            || qpcFrequency <= 0
            || maxAbsRateErrorPpm < 0
            || maxAbsRateErrorPpm >= PpmBase
            || resolutionMarginUtcTicks < 0
            || responseQpc < requestQpc
            || finishQpcLow < responseQpc
            || finishQpcHigh < finishQpcLow)
        {
            throw new System.ArgumentOutOfRangeException(nameof(input));
        }

        // Shortest elapsed time assumes the counter ran fast, truncated toward zero. For example,
        // with frequency 10^7, error 100 ppm and 10^7 counts, 10^20 / (10^7 × 1,000,100) gives
        // 9,999,000 ticks.
        var earliest = sentUtcTicks
            + (finishQpcLow - responseQpc)
                * TicksPerSecond
                * PpmBase
            / (qpcFrequency * (PpmBase + maxAbsRateErrorPpm))
            - resolutionMarginUtcTicks;

        var qpcSpan = (finishQpcHigh - requestQpc)
            * TicksPerSecond
            * PpmBase;
        // Longest elapsed time assumes the counter ran slow, measured from request to finishHigh.
        // Adding denominator − 1 rounds up: the same numbers give 10,001,000.1, which becomes
        // 10,001,001 ticks.
        var fastDenominator = qpcFrequency * (PpmBase - maxAbsRateErrorPpm);
        var latest = receivedUtcTicks
            + (qpcSpan + fastDenominator - 1) / fastDenominator
            + resolutionMarginUtcTicks;

        // Halving each difference keeps the midpoint between its endpoints. The estimate applies
        // the nominal frequency without the ppm correction and uses truncating division.
        var midpointUtc = receivedUtcTicks + (sentUtcTicks - receivedUtcTicks) / 2;
        var midpointQpc = requestQpc + (responseQpc - requestQpc) / 2;
        var nominalQpc = nominalFinishQpc ?? finishQpcLow + (finishQpcHigh - finishQpcLow) / 2;
        var estimated = midpointUtc
            + (nominalQpc - midpointQpc)
                * TicksPerSecond
                / qpcFrequency;

        // A nominalFinishQpc outside the finish range, or a large margin, can push the estimate
        // outside the window or the window outside the DateTime range, and either case throws.
        if (earliest < 0
            || latest > MaxUtcTicks
            || earliest > latest
            || estimated < earliest
            || estimated > latest)
        {
            throw new System.ArgumentOutOfRangeException(nameof(input));
        }

        return new Window(earliest, latest, estimated);
    }

    public static DeadlineClassification ClassifyCandidateDeadline(
        System.Numerics.BigInteger earliest,
        System.Numerics.BigInteger latest,
        System.Numerics.BigInteger closesAt)
    {
        if (earliest < 0
            || latest < earliest
            || latest > MaxUtcTicks
            || closesAt < 0
            || closesAt > MaxUtcTicks)
        {
            throw new System.ArgumentOutOfRangeException(nameof(earliest));
        }

        // The comparisons are strict, so a window touching closesAt is Ambiguous. For example,
        // earliest 100, latest 200 and closesAt 200 gives Ambiguous.
        if (latest < closesAt) return DeadlineClassification.BeforeClose;
        if (earliest > closesAt) return DeadlineClassification.AfterClose;
        return DeadlineClassification.Ambiguous;
    }
}
