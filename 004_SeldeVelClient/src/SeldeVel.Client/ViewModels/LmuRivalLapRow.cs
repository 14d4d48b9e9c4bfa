/*
 * Turns one rival lap record into display strings for a table row, computing everything once in
 * the constructor: lap and sector times go through FormatMs and energy quantities go through Qty.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.ViewModels;

public sealed class LmuRivalLapRow
{
    public LmuRivalLapRow(LmuRivalLap lap)
    {
        Lap = lap;
        LapNumber = lap.LapNumber;
        Time = FormatMs(lap.LapTimeMs);
        IsValid = lap.IsValid;
        Valid = lap.IsValid ? Loc.T("diary.lmuValid") : Loc.T("diary.lmuInvalid");
        S1 = FormatMs(lap.S1Ms);
        S2 = FormatMs(lap.S2Ms);
        S3 = FormatMs(lap.S3Ms);
        VeStart = Qty(lap.VirtualEnergyAtStart);
        VeUsed = Qty(lap.VirtualEnergyConsumed);
        VeLeft = Qty(lap.VirtualEnergyRemaining);
    }

    public LmuRivalLap Lap { get; }
    public int LapNumber { get; }
    public string Time { get; }
    public bool IsValid { get; }
    public string Valid { get; }
    public string S1 { get; }
    public string S2 { get; }
    public string S3 { get; }
    public string VeStart { get; }
    public string VeUsed { get; }
    public string VeLeft { get; }

    private static string FormatMs(int ms)
    {
        // Zero or negative times, such as an unset sector, show as a dash placeholder.
        if (ms <= 0) return "--:--.---";
        var span = TimeSpan.FromMilliseconds(ms);
        // Only the minute component is used, so 83456 ms gives 01:23.456 and any whole hours are
        // dropped.
        return $"{span.Minutes:D2}:{span.Seconds:D2}.{span.Milliseconds:D3}";
    }

    private static string Qty(float value) => value.ToString("0.###");
}
