/*
 * Converts setup values between the numbers stored in a setup file and the physical values shown
 * to the user. Decode reads a raw number in one of three ways: as an index into the field's
 * discrete list, as a click count above Min in Step units, or as a plain value that may be stored
 * at 10 or 100 times the Min..Max range. ToClicks and ToFileValue take the FileScale, MaxClicks
 * and DisplayStep that Decode returned and turn a physical value back into clicks or file text.
 */
using System.Globalization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Result of Decode. FileScale is the factor that turned the raw file number into Physical. Clicks
/// and MaxClicks are null only when the field lacks a usable Min, Max and Step.
/// </summary>
public readonly struct AcDecodedSetupValue
{
    public double Physical { get; init; }
    public double FileScale { get; init; }
    public bool StoresClicks { get; init; }
    public int? Clicks { get; init; }
    public int? MaxClicks { get; init; }
    public double DisplayStep { get; init; }
}

public static class AcSetupValueCodec
{
    public static bool TryParseRaw(string? raw, out double value) =>
        SetupDisplayFormat.TryParseNumber(raw, out value);

    public static AcDecodedSetupValue Decode(double raw, AcSetupFieldDef def)
    {
        IReadOnlyList<double>? discrete = def?.DiscreteValues;
        if (discrete is { Count: > 0 })
        {
            // A discrete list stores an index. The raw value is rounded half away from zero and
            // then clamped, so with three entries raw 2.6 rounds to 3 and clamps to 2, the last
            // entry.
            int index = (int)Math.Round(raw, MidpointRounding.AwayFromZero);
            if (index < 0) index = 0;
            if (index >= discrete.Count) index = discrete.Count - 1;
            return new AcDecodedSetupValue
            {
                Physical = discrete[index],
                FileScale = 1.0,
                StoresClicks = true,
                Clicks = index,
                MaxClicks = discrete.Count - 1,
                DisplayStep = 0.01,
            };
        }

        // If Min, Max or Step is missing, or Step is zero, the raw number is shown unchanged and
        // no clicks are reported.
        if (def?.Min is null || def.Max is null || def.Step is null || def.Step.Value == 0)
        {
            return new AcDecodedSetupValue
            {
                Physical = raw,
                FileScale = 1.0,
                DisplayStep = def?.Step ?? 1.0,
            };
        }

        double min = def.Min.Value;
        double max = def.Max.Value;
        double step = def.Step.Value;
        // Mode 2 always stores clicks. For any other mode, FileStoresClicks decides from the raw
        // value.
        bool storesClicks = def.ShowClicksMode == 2
            || FileStoresClicks(raw, def, min, max, step);

        if (storesClicks)
        {
            // With Min 0, Step 0.5 and raw 4, physical is 2.0. With Max 10, MaxClicks is 20.
            double physical = min + raw * step;
            int maxClicks = (int)Math.Round((max - min) / step, MidpointRounding.AwayFromZero);
            return new AcDecodedSetupValue
            {
                Physical = physical,
                FileScale = 1.0,
                StoresClicks = true,
                Clicks = (int)Math.Round(raw, MidpointRounding.AwayFromZero),
                MaxClicks = maxClicks,
                DisplayStep = step,
            };
        }

        // With Min 0, Max 10, Step 0.5 and raw 45, the detected scale is 0.1, so Physical is 4.5
        // and Clicks is 9.
        double scale = DetectScale(raw, min, max);
        double decodedPhysical = raw * scale;
        double decodedStep = step;
        int decodedMaxClicks = decodedStep == 0
            ? 0
            : (int)Math.Round((max - min) / decodedStep, MidpointRounding.AwayFromZero);
        int decodedClicks = decodedStep == 0
            ? 0
            : (int)Math.Round((decodedPhysical - min) / decodedStep, MidpointRounding.AwayFromZero);
        return new AcDecodedSetupValue
        {
            Physical = decodedPhysical,
            FileScale = scale,
            StoresClicks = false,
            Clicks = decodedClicks,
            MaxClicks = decodedMaxClicks,
            DisplayStep = decodedStep,
        };
    }

    /// <summary>
    /// Rounds (physical − min) / step half away from zero and clamps the result to 0..maxClicks. A
    /// maxClicks of 0 or less turns the upper clamp off. For example, physical 12 with min 0, step
    /// 0.5 and maxClicks 20 gives 20.
    /// </summary>
    public static int ToClicks(double physical, double min, double step, int maxClicks)
    {
        if (step == 0) return 0;
        int clicks = (int)Math.Round((physical - min) / step, MidpointRounding.AwayFromZero);
        if (clicks < 0) return 0;
        if (maxClicks > 0 && clicks > maxClicks) return maxClicks;
        return clicks;
    }

    public static string ToFileValue(
        double physical,
        bool storesClicks,
        double min,
        double displayStep,
        int maxClicks,
        double fileScale)
    {
        // Click fields are written as a non-negative integer with no upper clamp. For example,
        // physical 2.0 with min 0 and step 0.5 writes "4".
        if (storesClicks)
        {
            if (displayStep == 0) return "0";
            int clicks = (int)Math.Round((physical - min) / displayStep, MidpointRounding.AwayFromZero);
            if (clicks < 0) clicks = 0;
            return clicks.ToString(CultureInfo.InvariantCulture);
        }

        // Dividing by the detected scale writes 4.5 with FileScale 0.1 back as 45. A result within
        // 1e-6 of an integer is written without decimals; any other result keeps up to three
        // decimals.
        double value = Math.Abs(fileScale - 1.0) > 1e-9 && fileScale != 0
            ? physical / fileScale
            : physical;
        if (Math.Abs(value - Math.Round(value)) < 1e-6)
            return ((int)Math.Round(value, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static string FormatPhysical(double physical, double displayStep) =>
        SetupDisplayFormat.FormatNumber(physical, displayStep);

    public static string FormatRange(double min, double max, double displayStep) =>
        SetupDisplayFormat.FormatRange(min, max, displayStep);

    public static string StripInlineComment(string? raw) =>
        SetupDisplayFormat.StripInlineComment(raw);

    private static bool FileStoresClicks(
        double raw,
        AcSetupFieldDef def,
        double min,
        double max,
        double step)
    {
        // Only mode 1 checks the value: a raw number outside Min..Max is read as a click count.
        if (def.ShowClicksMode != 1) return false;
        if (InRange(raw, min, max)) return false;

        return true;
    }

    private static double DetectScale(double raw, double min, double max)
    {
        // Tries raw, then raw × 0.1, then raw × 0.01 and keeps the first one that falls in range.
        // If none fits, the scale stays 1.
        if (InRange(raw, min, max)) return 1.0;

        foreach (double scale in new[] { 0.1, 0.01 })
        {
            double candidate = raw * scale;
            if (InRange(candidate, min, max)) return scale;
        }
        return 1.0;
    }

    /// <summary>
    /// Inclusive range check with 1e-6 of slack at each bound, so rounding noise at a bound still
    /// counts as inside.
    /// </summary>
    private static bool InRange(double value, double min, double max) =>
        value + 1e-6 >= min && value - 1e-6 <= max;
}
