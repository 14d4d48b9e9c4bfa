/*
 * Classifies a lap as under caution: below 0.5 s of caution never, from 4 s always, otherwise when
 * caution is a quarter of a lap lasting 12 s or more.
 */
namespace SeldeVel.Shared.Telemetry;

public static class SafetyCar
{
    public const double MinSeconds = 4.0;
    public const double MinFraction = 0.25;

    public static bool LapIsUnderCaution(double cautionSeconds, double lapSeconds)
    {
        if (cautionSeconds < 0.5)
        {
            return false;
        }

        if (cautionSeconds >= MinSeconds)
        {
            return true;
        }

        return lapSeconds >= 12.0 && cautionSeconds / lapSeconds >= MinFraction;
    }
}
