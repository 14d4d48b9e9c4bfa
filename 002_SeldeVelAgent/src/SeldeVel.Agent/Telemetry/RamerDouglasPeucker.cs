using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry;

public static class RamerDouglasPeucker
{
    /// <summary>
    /// Simplifies a path of telemetry frames based on both spatial location (DistanceNorm) 
    /// and speed variations using the Ramer-Douglas-Peucker algorithm.
    /// </summary>
    public static List<TelemetryFrameSlim> Simplify(List<TelemetryFrameSlim> points, float epsilon)
    {
        // Two or fewer points come back as the same list instance; null yields a new empty list.
        if (points == null || points.Count <= 2)
            return points ?? new List<TelemetryFrameSlim>();

        var result = new List<TelemetryFrameSlim>();
        SimplifySection(points, 0, points.Count - 1, epsilon, result);
        
        // Ensure we always keep the absolute final point in the lap log
        result.Add(points[points.Count - 1]);
        return result;
    }

    private static void SimplifySection(
        List<TelemetryFrameSlim> points, 
        int startIdx, 
        int endIdx, 
        float epsilon, 
        List<TelemetryFrameSlim> result)
    {
        if (endIdx <= startIdx + 1)
        {
            result.Add(points[startIdx]);
            return;
        }

        var startPoint = points[startIdx];
        var endPoint = points[endIdx];

        float maxDistance = 0;
        int index = startIdx;

        for (int i = startIdx + 1; i < endIdx; i++)
        {
            float dist = PerpendicularDistance(points[i], startPoint, endPoint);
            if (dist > maxDistance)
            {
                maxDistance = dist;
                index = i;
            }
        }

        // Strictly greater, so a deviation exactly equal to epsilon is dropped. The split index is
        // the end of the left call and the start of the right one, but only the right call adds
        // it.
        if (maxDistance > epsilon)
        {
            // Recurse into both sub-segments split at the farthest point
            SimplifySection(points, startIdx, index, epsilon, result);
            SimplifySection(points, index, endIdx, epsilon, result);
        }
        else
        {
            result.Add(points[startIdx]);
        }
    }

    /// <summary>
    /// Calculates a normalized perpendicular distance using both track progress (0.0 - 1.0) 
    /// and speed deviation to ensure a highly faithful representation of the ghost line.
    /// </summary>
    private static float PerpendicularDistance(
        TelemetryFrameSlim point, 
        TelemetryFrameSlim lineStart, 
        TelemetryFrameSlim lineEnd)
    {
        // Normalize our comparison coordinates so that track progress and speed carry equal weighting
        float px = point.DistanceNorm;
        // Dividing by 300 puts 300 km/h at 1.0, the same span as a full lap of DistanceNorm; 150
        // km/h maps to 0.5. Epsilon is measured in these units.
        float py = point.SpeedKmh / 300f; // Normalize speed against typical max track velocity

        float sx = lineStart.DistanceNorm;
        float sy = lineStart.SpeedKmh / 300f;

        float ex = lineEnd.DistanceNorm;
        float ey = lineEnd.SpeedKmh / 300f;

        float dx = ex - sx;
        float dy = ey - sy;

        float mag = dx * dx + dy * dy;

        // mag is near zero only when the endpoints match in both progress and speed, which would
        // otherwise mean dividing by zero.
        if (mag < float.Epsilon)
        {
            // Start and end are virtually identical; fallback to Euclidean
            float fallX = px - sx;
            float fallY = py - sy;
            return MathF.Sqrt(fallX * fallX + fallY * fallY);
        }

        // Standard cross-product distance evaluation
        float perp = MathF.Abs(dy * px - dx * py + ex * sy - ey * sx);
        return perp / MathF.Sqrt(mag);
    }
}
