using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>Versioned native pack: immutable samples, capability provenance and exact source/cycle identity.</summary>
public sealed class ReferenceLapPack
{
    /// <summary>Saves a pack to JSON.</summary>
    public static async Task SaveAsync(string path, ReferenceLapPack pack, CancellationToken ct = default)
    {
        // A pack with a source or the native format version must pass the native contract.
        if (pack.Source is not null || pack.FormatVersion == PistaReferencePackContract.FormatVersion)
        {
            // Sourceless packs at the legacy version skip the contract and are written as they
            // are.
            if (!PistaReferencePackContract.IsSupported(pack))
                throw new InvalidDataException("Unsupported native reference source or observations.");
        }
        // A bare file name has no directory part, so the pack is written to the working directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // File.Create truncates an existing pack at this path.
        await using var fs = File.Create(path);
        await JsonSerializer.SerializeAsync(fs, pack, PackJsonOptions, ct);
    }

    // WhenWritingNull keeps a sourceless v1 pack byte-identical; a v2 pack always carries Source.
    private static readonly JsonSerializerOptions PackJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// "1.0" marks a legacy pack. The native contract applies whenever the version equals
    /// PistaReferencePackContract.FormatVersion or a Source is present.
    /// </summary>
    public string FormatVersion { get; set; } = "1.0";
    public string TrackName { get; set; } = string.Empty;
    /// <summary>Native pack only; legacy packs carry none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceLapSource? Source { get; set; }
    public string CarModel { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int LapTimeMs { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<TelemetryFrameSlim> Frames { get; set; } = new();

    /// <summary>Loads a pack from JSON.</summary>
    public static async Task<ReferenceLapPack?> LoadAsync(string path, CancellationToken ct = default)
    {
        // A missing file gives null, not an exception.
        if (!File.Exists(path)) return null;
        await using var fs = File.OpenRead(path);
        var pack = await JsonSerializer.DeserializeAsync<ReferenceLapPack>(fs, PackJsonOptions, ct);
        // The well-typed record drops observedness; re-read the envelope and demand JSON number
        // kinds. Legacy sourceless packs stay loadable.
        if (pack?.Source is not null)
        {
            // Rewinds the same FileStream for a second raw parse, so the typed read and the
            // envelope check see the same bytes.
            fs.Position = 0;
            using var document = await JsonDocument.ParseAsync(fs, cancellationToken: ct);
            if (!PistaReferencePackContract.IsSupported(pack) || !PistaReferencePackContract.HasObservedJsonValues(document.RootElement, pack))
                throw new InvalidDataException("Invalid native reference observations.");
        }
        return pack;
    }
}

/// <summary>
/// Schema, simulator and exact session identity and capture that a native reference pack came from.
/// </summary>
public sealed record ReferenceLapSource(
    string Schema, string SimulatorId, SessionIdentity Identity, SessionCaptureDto Capture);

/// <summary>
/// Immutable position → clock-time map for a spline sample array. A position rewind or an
/// unclocked sample counts as a discontinuity, so a bracketed clock interpolation must never
/// silently span it. Prefix maxima/suffix minima and discontinuity counts make segment lookup
/// O(log n). Immutable, so safe to share across threads.
/// </summary>
public sealed class SplineCrossingIndex
{
    /// <summary>
    /// _prefixMax[i] is the largest x in 0..i and _suffixMin[i] the smallest in i..n-1. Both are
    /// non-decreasing, which the binary searches rely on.
    /// </summary>
    private readonly IReadOnlyList<TelemetryFrameSlim> _frames;
    private readonly double[] _x;
    private readonly double[] _prefixMax;
    private readonly double[] _suffixMin;
    private readonly int[] _discontinuities;

    private SplineCrossingIndex(IReadOnlyList<TelemetryFrameSlim> frames, double[] x)
    {
        _frames = frames;
        _x = x;
        int n = x.Length;
        _prefixMax = new double[n];
        _suffixMin = new double[n];
        _discontinuities = new int[n];
        // n is at least 1 because TryCreate refuses an empty trace.
        _prefixMax[0] = x[0];
        for (int i = 1; i < n; i++)
        {
            _prefixMax[i] = Math.Max(_prefixMax[i - 1], x[i]);
            // Counts rewinds and unclocked samples among 1..i; the clock of sample 0 is not
            // counted. Example: x = [0, 10, 5, 20] gives [0, 0, 1, 1].
            _discontinuities[i] = _discontinuities[i - 1]
                + (x[i] < x[i - 1] || !Clock(i, out _) ? 1 : 0);
        }
        for (int i = n - 1; i >= 0; i--)
            _suffixMin[i] = i == n - 1 ? x[i] : Math.Min(_suffixMin[i + 1], x[i]);
    }

    /// <summary>Builds one finite position axis; rejects unproven samples.</summary>
    public static bool TryCreate(IReadOnlyList<TelemetryFrameSlim> frames, out SplineCrossingIndex? index)
    {
        index = null;
        if (frames.Count == 0) return false;
        var x = new double[frames.Count];
        for (int i = 0; i < frames.Count; i++)
        {
            // One frame without an explicit spline-distance sample, or with a non-finite distance,
            // rejects the whole trace.
            if (!TelemetryObservations.Has(frames[i], LapChannelMask.LapSplineDistance, explicitSamples: true)
                || !float.IsFinite(frames[i].DistanceMeters))
                return false;
            x[i] = frames[i].DistanceMeters;
        }
        index = new SplineCrossingIndex(frames, x);
        return true;
    }

    /// <summary>Bracket `[lo, hi]` of `x`: the last frame at/below it and the first at/above it.</summary>
    public bool TryLocate(double x, out int lo, out int hi)
    {
        lo = hi = -1;
        int n = _x.Length;
        if (!double.IsFinite(x) || x < _suffixMin[0] || x > _prefixMax[^1])
            return false;
        // Example on x = [0, 10, 20]: query 15 gives firstAtLeast 2 and lastAtMost 1, which is the
        // bracket [1, 2]. Query 10 gives 1 for both, an exact sample.
        int firstAtLeast = FirstAtLeast(_prefixMax, x);
        int lastAtMost = FirstGreater(_suffixMin, x) - 1;
        if (firstAtLeast >= n || lastAtMost < 0)
            return false;
        if (firstAtLeast == lastAtMost)
        {
            lo = hi = firstAtLeast;
            return true;
        }
        if (firstAtLeast == lastAtMost + 1)
        {
            lo = lastAtMost;
            hi = firstAtLeast;
            return true;
        }
        // Any other result means x falls where positions rewind or repeat, so no single bracket
        // exists. Example: x = [0, 10, 5, 20] with query 7 gives 1 and 2, and the query is
        // refused.
        return false;
    }

    /// <summary>Clock time at `x`, linearly interpolated between the bracketing samples.</summary>
    public bool TryClock(double x, out double seconds)
    {
        seconds = double.NaN;
        if (!TryLocate(x, out int lo, out int hi) || !Clock(lo, out double loSec)) return false;
        if (lo == hi)
        {
            seconds = loSec;
            return true;
        }
        if (!Clock(hi, out double hiSec)) return false;
        // With lo < hi the bracket is strict, x[lo] < x < x[hi], so the divisor is positive.
        // Example: 100 m at 10 s and 200 m at 12 s give 11 s at 150 m.
        seconds = loSec + (x - _x[lo]) / (_x[hi] - _x[lo]) * (hiSec - loSec);
        return true;
    }

    /// <summary>The one of the two samples nearer to `x`; a tie returns `lo`.</summary>
    public int Nearest(double x, int lo, int hi)
        => lo == hi || Math.Abs(_x[lo] - x) <= Math.Abs(_x[hi] - x) ? lo : hi;

    /// <summary>
    /// True when a discontinuity lies between the two abscissae, or either cannot be located.
    /// </summary>
    public bool CrossesDiscontinuity(double a, double b)
    {
        // aHi is the upper bracket of the smaller position and bLo the lower bracket of the larger
        // one.
        if (!TryLocate(Math.Min(a, b), out _, out int aHi)
            || !TryLocate(Math.Max(a, b), out int bLo, out _)) return true;
        // When both positions share one bracket (bLo <= aHi), nothing is crossed. Otherwise the
        // counts differ only if a rewind or unclocked sample lies in (aHi, bLo].
        return bLo > aHi && _discontinuities[aHi] != _discontinuities[bLo];
    }

    private bool Clock(int index, out double seconds)
    {
        seconds = double.NaN;
        var frame = _frames[index];
        // A negative lap time counts as no clock, the same as a missing observation.
        if (!TelemetryObservations.Has(frame, LapChannelMask.LapTime, explicitSamples: true)
            || frame.CurrentLapTimeMs < 0)
            return false;
        seconds = frame.CurrentLapTimeMs / 1000d;
        return true;
    }

    private static int FirstAtLeast(double[] values, double x)
    {
        int lo = 0, hi = values.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (values[mid] >= x) hi = mid; else lo = mid + 1;
        }
        return lo;
    }

    private static int FirstGreater(double[] values, double x)
    {
        int lo = 0, hi = values.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (values[mid] > x) hi = mid; else lo = mid + 1;
        }
        return lo;
    }
}
