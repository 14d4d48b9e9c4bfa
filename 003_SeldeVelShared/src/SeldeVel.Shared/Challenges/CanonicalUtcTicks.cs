/*
 * Parses, validates and formats UTC tick counts as plain decimal strings, with no leading zeros
 * and at most Max. Parse, IsCanonical and OrderKey all rely on TryParse. OrderKey zero-pads to a
 * fixed width, so ordinal string comparison gives numeric order.
 */
using System.Globalization;
using System.Numerics;

namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Exact wire representation for UTC tick durations. Do not parse these through
/// double, long, or host DateTime APIs.
/// </summary>
public static class CanonicalUtcTicks
{
    public const string Max = "3155378975999999999";
    public const int OrderKeyWidth = 19;

    private static readonly BigInteger MaxValue =
        BigInteger.Parse(Max, CultureInfo.InvariantCulture);

    public static bool IsCanonical(string? value)
    {
        return TryParse(value, out _);
    }

    public static bool TryParse(string? value, out BigInteger ticks)
    {
        ticks = BigInteger.Zero;
        if (value is null) return false;
        // Rejects empty input, more than 19 characters, non-ASCII digits, and a leading zero,
        // except for "0" itself. This leaves exactly one spelling per value.
        if (value.Length == 0 || value.Length > OrderKeyWidth
            || !value.All(char.IsAsciiDigit)
            || (value.Length > 1 && value[0] == '0')) return false;

        ticks = BigInteger.Parse(value, CultureInfo.InvariantCulture);
        return ticks <= MaxValue;
    }

    public static BigInteger Parse(string? value)
    {
        if (!TryParse(value, out var ticks))
        {
            throw new ArgumentOutOfRangeException(nameof(value),
                "UTC ticks must be a canonical decimal inside the DateTime range.");
        }
        return ticks;
    }

    public static string Format(BigInteger ticks)
    {
        if (ticks.Sign < 0 || ticks > MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }
        // Invariant formatting of a non-negative BigInteger yields plain digits with no leading
        // zeros, so the result passes TryParse.
        return ticks.ToString(CultureInfo.InvariantCulture);
    }

    public static string OrderKey(string? value)
    {
        Parse(value);
        // Padding "5" gives eighteen zeros followed by 5.
        return value!.PadLeft(OrderKeyWidth, '0');
    }
}
