/*
 * Formats a session's length as text from stored minutes, scheduled laps and extra laps, joining
 * the non-empty parts with " · ".
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Telemetry;

public static class SessionProgram
{
    public static float SecondsToMinutes(float durationSeconds) =>
        durationSeconds <= 0 ? 0 : durationSeconds / 60f;

    /// <summary>
    /// Stored values above 180 are taken as seconds and divided by 60, e.g. 5400 gives 90, while
    /// 120 stays 120.
    /// </summary>
    public static float NormalizeMinutes(float stored)
    {
        if (stored <= 0)
        {
            return 0;
        }

        return stored > 180f ? stored / 60f : stored;
    }

    /// <summary>
    /// Durations under half a minute, lap counts of 500 or more and non-positive extra laps are
    /// left out, e.g. (90, 0, 1) gives "1 h 30 min · +1 v.".
    /// </summary>
    public static string Format(float storedMinutes, int scheduledLaps, int additionalLaps)
    {
        var parts = new List<string>();
        float m = NormalizeMinutes(storedMinutes);
        if (m >= 0.5f)
        {
            parts.Add(FormatMinutes(m));
        }

        if (scheduledLaps > 0 && scheduledLaps < 500)
        {
            parts.Add($"{scheduledLaps} v.");
        }

        if (additionalLaps > 0)
        {
            parts.Add($"+{additionalLaps} v.");
        }

        return parts.Count == 0 ? string.Empty : string.Join(" · ", parts);
    }

    private static string FormatMinutes(float minutes)
    {
        int total = (int)Math.Round(minutes);
        if (total <= 0)
        {
            return string.Empty;
        }

        if (total >= 60)
        {
            int h = total / 60;
            int m = total % 60;
            return m == 0 ? $"{h} h" : $"{h} h {m} min";
        }

        return $"{total} min";
    }
}
