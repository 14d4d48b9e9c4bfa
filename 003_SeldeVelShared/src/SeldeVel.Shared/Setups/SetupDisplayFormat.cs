using System.Globalization;

namespace SeldeVel.Shared.Setups;

/// <summary>How setup numbers are read from text and shown, the same for every simulator.</summary>
public static class SetupDisplayFormat
{
    /// <summary>
    /// Reads a plain number. A comma is taken as the decimal separator when the text has no
    /// point, so "2,5" and "2.5" are the same value; anything else around the number fails.
    /// </summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>Shows a value with as many decimals as its step needs (at most four).</summary>
    public static string FormatNumber(double value, double step)
    {
        var decimals = Decimals(step);
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        if (rounded == 0) rounded = 0; // no "-0"
        return rounded.ToString(decimals == 0 ? "0" : "0." + new string('#', decimals), CultureInfo.InvariantCulture);
    }

    public static string FormatRange(double min, double max, double step) =>
        FormatNumber(min, step) + " – " + FormatNumber(max, step);

    /// <summary>Drops an INI inline comment (";" or "//") and the blanks around the value.</summary>
    public static string StripInlineComment(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var cut = raw.Length;
        var semicolon = raw.IndexOf(';');
        if (semicolon >= 0) cut = semicolon;
        var slashes = raw.IndexOf("//", StringComparison.Ordinal);
        if (slashes >= 0 && slashes < cut) cut = slashes;
        return raw[..cut].Trim();
    }

    private static int Decimals(double step)
    {
        if (!double.IsFinite(step) || step <= 0) return 3;
        step = Math.Abs(step);
        for (var d = 0; d < 4; d++)
        {
            var scaled = step * Math.Pow(10, d);
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-6) return d;
        }

        return 4;
    }
}
