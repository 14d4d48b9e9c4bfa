/*
 * Summarises a lap's frames into a LapDto in one pass. Per wheel it sums tyre temperatures and
 * tracks tyre and brake peaks. It also tracks the peak absolute lateral and frontal g, speed and
 * RPM, and sums throttle and brake. Afterwards, averages divide by the frame count, while fuel and
 * tyre wear come from comparing the first and last frames. Lap time and validity are passed
 * through from the caller.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Collapses an in-memory frame span into a lap summary record.
/// </summary>
/// <remarks>
/// Only peaks, averages, and the values at the start and end of the lap are computed.
/// </remarks>
public static class LapSummaryCalculator
{
    public static LapDto? FromFrames(IReadOnlyList<TelemetryFrameSlim> frames, int lapTimeMs, bool isValid = true)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Returning null here also keeps the averages from dividing by zero.
        if (frames.Count == 0) return null;

        var first = frames[0];
        var last = frames[^1];

        var tyreSum = new double[4];
        // Peaks start at zero, so a wheel whose readings are all zero or negative reports 0.
        var tyrePeak = new float[4];
        var brakePeak = new float[4];
        float speedPeak = 0f, rpmPeak = 0f, glat = 0f, gbrake = 0f;
        double throttle = 0d, brake = 0d;

        foreach (var f in frames)
        {
            for (int wheel = 0; wheel < 4; wheel++)
            {
                // A missing or short array reads as 0 and still counts toward the average. For
                // example, readings of 80, 90 and a missing value average to 56.7.
                var tyreTemp = Wheel(f.TyreTemps, wheel);
                tyreSum[wheel] += tyreTemp;
                if (tyreTemp > tyrePeak[wheel]) tyrePeak[wheel] = tyreTemp;

                var brakeTemp = Wheel(f.BrakeTemp, wheel);
                if (brakeTemp > brakePeak[wheel]) brakePeak[wheel] = brakeTemp;
            }
            glat = Math.Max(glat, Math.Abs(f.AccGLateral));
            // The absolute value means both braking and acceleration contribute to this peak.
            gbrake = Math.Max(gbrake, Math.Abs(f.AccGFrontal));
            speedPeak = Math.Max(speedPeak, f.SpeedKmh);
            rpmPeak = Math.Max(rpmPeak, f.Rpm);
            throttle += f.Throttle;
            brake += f.Brake;
        }

        var count = frames.Count;
        return new LapDto
        {
            LapTimeMs = lapTimeMs,
            IsValid = isValid,

            FuelAtStart = first.FuelLiters,
            FuelConsumed = Math.Max(0f, first.FuelLiters - last.FuelLiters),   // never negative across a pit stop
            RemainingFuel = last.FuelLiters,

            AvgTyreTempFL = (float)(tyreSum[0] / count),
            AvgTyreTempFR = (float)(tyreSum[1] / count),
            AvgTyreTempRL = (float)(tyreSum[2] / count),
            AvgTyreTempRR = (float)(tyreSum[3] / count),
            MaxTyreTempFL = tyrePeak[0],
            MaxTyreTempFR = tyrePeak[1],
            MaxTyreTempRL = tyrePeak[2],
            MaxTyreTempRR = tyrePeak[3],
            TyreWearDeltaFL = Wheel(last.TyreWear, 0) - Wheel(first.TyreWear, 0),
            TyreWearDeltaFR = Wheel(last.TyreWear, 1) - Wheel(first.TyreWear, 1),
            TyreWearDeltaRL = Wheel(last.TyreWear, 2) - Wheel(first.TyreWear, 2),
            TyreWearDeltaRR = Wheel(last.TyreWear, 3) - Wheel(first.TyreWear, 3),

            MaxBrakeTempFL = brakePeak[0],
            MaxBrakeTempFR = brakePeak[1],
            MaxBrakeTempRL = brakePeak[2],
            MaxBrakeTempRR = brakePeak[3],

            MaxSpeedKmh = speedPeak,
            MaxRpm = rpmPeak,
            MaxGLateral = glat,
            MaxGBraking = gbrake,
            AvgThrottle = (float)(throttle / count),
            AvgBrake = (float)(brake / count),

            TurboBoostAtEnd = last.TurboBoost,
        };
    }

    /// <summary>
    /// Returns 0 when the array is null or too short for the wheel index.
    /// </summary>
    private static float Wheel(float[]? values, int wheel) => values is not null && values.Length > wheel
        ? values[wheel]
        : 0f;
}
