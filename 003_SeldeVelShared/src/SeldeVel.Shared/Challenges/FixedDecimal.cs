/*
 * Holds exact decimal values as a BigInteger mantissa scaled down by a power of ten, with at most
 * 18 fractional places. Values come in through Create, which strips trailing zeros so each number
 * has one stored form. They can also come from two parsers: a strict JSON object with string
 * mantissa and decimalPlaces members, or plain number text with an optional exponent. Comparison,
 * addition and subtraction first rescale both operands to the larger place count through ScaledTo,
 * then normalise the result through Create.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;

/// <summary>Canonical decimal shared by score, cost and equivalence computation.</summary>
public readonly record struct FixedDecimal
{
    /// <summary>
    /// Upper bound on fractional digits; Create, both parsers, Multiply and TryRenderExact each
    /// enforce it.
    /// </summary>
    public const int MaxDecimalPlaces = 18;

    /// <summary>
    /// The value is Mantissa divided by 10^DecimalPlaces, e.g. mantissa 125 with 2 places is 1.25.
    /// </summary>
    public BigInteger Mantissa { get; }
    public int DecimalPlaces { get; }

    /// <summary>
    /// Private, so outside code must go through Create and cannot build a value that still has
    /// trailing zeros; default(FixedDecimal) is still mantissa 0 with 0 places.
    /// </summary>
    private FixedDecimal(BigInteger mantissa, int decimalPlaces)
    {
        Mantissa = mantissa;
        DecimalPlaces = decimalPlaces;
    }

    public static FixedDecimal Zero => new(BigInteger.Zero, 0);
    public bool IsNegative => Mantissa.Sign < 0;
    public bool IsZero => Mantissa.IsZero;

    /// <summary>
    /// Divides out trailing zero digits while places remain, e.g. (1500, 3) becomes (15, 1), and
    /// any zero becomes (0, 0), so equal values share one representation and record equality
    /// matches numeric equality.
    /// </summary>
    public static FixedDecimal Create(BigInteger mantissa, int decimalPlaces)
    {
        if (decimalPlaces is < 0 or > MaxDecimalPlaces) throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
        if (mantissa.IsZero) return Zero;
        while (decimalPlaces > 0 && (mantissa % 10).IsZero)
        {
            mantissa /= 10; decimalPlaces--;
        }
        return new FixedDecimal(mantissa, decimalPlaces);
    }

    /// <summary>
    /// Accepts only the form ToCanonicalJson emits: an object with exactly these two string
    /// members, no leading zeros and no "-0".
    /// </summary>
    public static bool TryParseCanonical(JsonElement value, out FixedDecimal result)
    {
        result = default;
        if (value.ValueKind != JsonValueKind.Object) return false;
        var properties = value.EnumerateObject().ToArray();
        // Canonicalisation rejects duplicate JSON object members.
        if (properties.Length != 2 || properties.Count(item => item.Name == "mantissa") != 1 || properties.Count(item => item.Name == "decimalPlaces") != 1) return false;
        var mantissaElement = value.GetProperty("mantissa");
        var placesElement = value.GetProperty("decimalPlaces");
        if (mantissaElement.ValueKind != JsonValueKind.String || placesElement.ValueKind != JsonValueKind.String) return false;
        var mantissa = mantissaElement.GetString();
        var places = placesElement.GetString();
        if (!CanonicalInteger(mantissa!, true) || !CanonicalInteger(places!, false)) return false;
        if (!long.TryParse(mantissa, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var mantissaInt64) ||
            !int.TryParse(places, NumberStyles.None, CultureInfo.InvariantCulture, out var decimalPlaces) || decimalPlaces > MaxDecimalPlaces) return false;
        // Normalising and comparing rejects pairs that are not already minimal, so ("150", "2")
        // and ("0", "1") fail while ("15", "1") passes.
        var normalized = Create(mantissaInt64, decimalPlaces);
        if (normalized.Mantissa != mantissaInt64 || normalized.DecimalPlaces != decimalPlaces) return false;
        result = normalized;
        return true;
    }

    /// <summary>
    /// Reads an optional minus, digits with at most one dot, then an optional E or e exponent
    /// within ±400; any other trailing character fails the parse.
    /// </summary>
    public static bool TryParseNumberText(string text, out FixedDecimal result)
    {
        result = default;
        if (string.IsNullOrEmpty(text)) return false;
        int index = 0;
        bool negative = false;
        if (text[index] == '-') { negative = true; index++; }
        var digits = new StringBuilder();
        int fractional = 0;
        bool seenDot = false, seenDigit = false;
        for (; index < text.Length; index++)
        {
            char character = text[index];
            if (character is >= '0' and <= '9') { digits.Append(character); seenDigit = true; if (seenDot) fractional++; continue; }
            if (character == '.' && !seenDot) { seenDot = true; continue; }
            break;
        }
        if (!seenDigit) return false;
        long exponent = 0;
        if (index < text.Length)
        {
            if (text[index] is not ('E' or 'e') || !long.TryParse(text.AsSpan(index + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) || Math.Abs(exponent) > 400) return false;
        }
        var mantissa = BigInteger.Parse(digits.ToString(), CultureInfo.InvariantCulture);
        // Example: "1.25e1" gives digits 125, fractional 2 and exponent 1, so places is 1 and the
        // value is 12.5; "3e2" gives places -2, so the mantissa is multiplied by 100 and places
        // becomes 0.
        long places = fractional - exponent;
        switch (places)
        {
            case < 0:
                mantissa *= BigInteger.Pow(10, (int)-places);
                places = 0;
                break;
            case > 400:
                return false;
        }
        var normalized = Normalize(mantissa, (int)places);
        // Trailing zeros are removed before this limit check, so text with many zero fraction
        // digits still parses if its significant digits fit.
        if (normalized.Places > MaxDecimalPlaces) return false;
        // The sign is applied last, and Create turns "-0" into Zero.
        result = Create(negative ? -normalized.Mantissa : normalized.Mantissa, normalized.Places);
        return true;
    }

    private static (BigInteger Mantissa, int Places) Normalize(BigInteger mantissa, int places)
    {
        if (mantissa.IsZero) return (BigInteger.Zero, 0);
        while (places > 0 && (mantissa % 10).IsZero) { mantissa /= 10; places--; }
        return (mantissa, places);
    }

    /// <summary>
    /// Both members are written as strings, the form TryParseCanonical requires.
    /// </summary>
    public JsonElement ToCanonicalJson() => JsonSerializer.SerializeToElement(new Dictionary<string, string>
    {
        ["mantissa"] = Mantissa.ToString(CultureInfo.InvariantCulture),
        ["decimalPlaces"] = DecimalPlaces.ToString(CultureInfo.InvariantCulture)
    });

    public string ToPlainString()
    {
        var digits = BigInteger.Abs(Mantissa).ToString(CultureInfo.InvariantCulture);
        if (DecimalPlaces == 0) return (IsNegative ? "-" : "") + digits;
        // Padding keeps at least one integer digit, e.g. mantissa 5 with 3 places pads to "0005"
        // and renders "0.005".
        digits = digits.PadLeft(DecimalPlaces + 1, '0');
        return (IsNegative ? "-" : "") + digits[..^DecimalPlaces] + "." + digits[^DecimalPlaces..];
    }

    /// <summary>
    /// Only adds places, since dropping them would lose digits; 1.5 stored as (15, 1) scaled to 3
    /// gives 1500.
    /// </summary>
    public BigInteger ScaledTo(int places)
    {
        if (places < DecimalPlaces) throw new ArgumentOutOfRangeException(nameof(places));
        return Mantissa * BigInteger.Pow(10, places - DecimalPlaces);
    }
    public int CompareTo(FixedDecimal other) { var places = Math.Max(DecimalPlaces, other.DecimalPlaces); return ScaledTo(places).CompareTo(other.ScaledTo(places)); }
    public FixedDecimal Subtract(FixedDecimal other) { var places = Math.Max(DecimalPlaces, other.DecimalPlaces); return Create(ScaledTo(places) - other.ScaledTo(places), places); }
    public FixedDecimal Multiply(FixedDecimal other)
    {
        // Exact by construction: product of the mantissas at the summed
        // precision; a precision beyond the canonical maximum is refused
        // rather than rounded.
        var places = DecimalPlaces + other.DecimalPlaces;
        if (places > MaxDecimalPlaces) throw new OverflowException("fixed_decimal_precision");
        return Create(Mantissa * other.Mantissa, places);
    }
    public FixedDecimal Add(FixedDecimal other) { var places = Math.Max(DecimalPlaces, other.DecimalPlaces); return Create(ScaledTo(places) + other.ScaledTo(places), places); }
    /// <summary>
    /// Returns null instead of rounding when places is outside 0..18 or below the stored count;
    /// otherwise pads with trailing zeros, e.g. 1.5 at 3 places gives "1.500".
    /// </summary>
    public string? TryRenderExact(int places)
    {
        if (places is < 0 or > MaxDecimalPlaces || places < DecimalPlaces) return null;
        var scaled = ScaledTo(places);
        var digits = BigInteger.Abs(scaled).ToString(CultureInfo.InvariantCulture);
        if (places > 0) digits = digits.PadLeft(places + 1, '0');
        var text = places == 0 ? digits : digits[..^places] + "." + digits[^places..];
        return scaled.Sign >= 0 ? text : "-" + text;
    }
    public FixedDecimal Abs() => IsNegative ? Create(-Mantissa, DecimalPlaces) : this;
    public override string ToString() => ToPlainString();
    /// <summary>
    /// Checks the text form only: 1 to 20 characters, a minus only when signed, no leading zero and
    /// no "-0"; the numeric range is checked afterwards by the TryParse calls.
    /// </summary>
    private static bool CanonicalInteger(string text, bool signed)
    {
        if (text.Length is 0 or > 20) return false;
        int index = 0;
        if (text[0] == '-') { if (!signed || text.Length == 1 || text == "-0") return false; index = 1; }
        if (text[index] == '0' && text.Length - index > 1) return false;
        return text.Skip(index).All(character => character is >= '0' and <= '9');
    }
}
