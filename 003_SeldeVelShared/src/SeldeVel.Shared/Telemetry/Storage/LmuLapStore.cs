/*
 * Persists per-session telemetry as Brotli-compressed Parquet files and garage setup pages as JSON
 * lines under laps/<session id> in the local app settings folder, then reads them back to enrich
 * participant rosters and player frames. Every write first takes a producer lease and most reads a
 * read lease from the session lifecycle store, and a null lease makes the call return without
 * effect. Garage appends and offline compaction share a per-path semaphore, so a plain
 * garage.jsonl is rolled into a numbered Brotli part only when its content is complete. Archived
 * rival laps are attached to one roster slot per folder, and cached scoring lap distances can
 * replace frame distances.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Parquet;
using Parquet.Serialization;

namespace SeldeVel.Shared.Telemetry.Storage;

public static class LmuLapStore
{
    /// <summary>
    /// Cached lifecycle store; a store whose Root differs from the current settings directory is
    /// never returned, so a changed directory gets a fresh store.
    /// </summary>
    private static SessionLifecycleStore? _lastLifecycle;

    /// <summary>
    /// One semaphore per garage.jsonl path, keyed case-insensitively so spellings that differ only
    /// in case share one gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> GarageGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the session id in "N" format, a newline and the trimmed player name; values are
    /// that player's scoring (tick, lap distance) pairs sorted by tick. Access is guarded by
    /// locking the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, (long Tick, float Dist)[]> LapDistanceCache = new();

    private static SessionLifecycleStore Lifecycle()
    {
        var root = LocalApp.LocalAppSettings.DirectoryPath;
        // Volatile read and write publish the store across threads without a lock; two racing
        // callers may each build a store, and the last write wins.
        var store = Volatile.Read(ref _lastLifecycle);
        if (store?.Root == root)
            return store;
        store = new SessionLifecycleStore(root);
        Volatile.Write(ref _lastLifecycle, store);
        return store;
    }

    public static async Task WritePlayerLapAsync(
        Guid sessionId,
        int sequenceIndex,
        int lapNumber,
        IReadOnlyList<LmuPlayerSample> samples)
    {
        // Empty input writes nothing, not even the session directory.
        if (samples.Count == 0)
            return;
        // When no producer lease is granted the lap is dropped without error; the lease is
        // disposed only after the file is written.
        using var lease = await Lifecycle().AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return;
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        // A sequence below 1 maps to 1. Example: sequence 0, lap 3 gives lap_0001_3.lmu.parquet;
        // sequence 12, lap 5 gives lap_0012_5.lmu.parquet, so names sort by sequence up to 9999.
        var seq = sequenceIndex > 0 ? sequenceIndex : 1;
        await WriteAsync(Path.Combine(dir, $"lap_{seq:D4}_{lapNumber}.lmu.parquet"), samples)
            .ConfigureAwait(false);
    }

    public static async Task WriteScoringAsync(Guid sessionId, IReadOnlyList<LmuScoringRow> rows)
    {
        if (rows.Count == 0)
            return;
        using var lease = await Lifecycle().AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return;
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        // WriteAsync uses File.Create, so each call replaces the whole scoring file; callers must
        // pass every row, not only new ones.
        await WriteAsync(Path.Combine(dir, "scoring.parquet"), rows).ConfigureAwait(false);
    }

    public static async Task WriteRivalLapAsync(
        Guid sessionId,
        string carFolder,
        int lapNumber,
        IReadOnlyList<LmuRivalTracePoint> points)
    {
        if (points.Count == 0 || string.IsNullOrWhiteSpace(carFolder))
            return;
        using var lease = await Lifecycle().AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return;
        var dir = Path.Combine(SessionDir(sessionId), "rivals", carFolder);
        Directory.CreateDirectory(dir);
        // Path shape rivals/<carFolder>/lap_N.parquet must stay in step with TryLapNumber, which
        // parses N back out of the file name.
        await WriteAsync(Path.Combine(dir, $"lap_{lapNumber}.parquet"), points).ConfigureAwait(false);
    }

    public static async Task<List<LmuRivalTracePoint>> ReadRivalLapAsync(
        Guid sessionId,
        string carFolder,
        int lapNumber)
    {
        if (string.IsNullOrWhiteSpace(carFolder))
            return [];
        // Keep this read under the session's read lease and copy the rows before the stream closes.
        using var lease = await Lifecycle().TryAcquireReadAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return [];
        var path = Path.Combine(SessionDir(sessionId), "rivals", carFolder, $"lap_{lapNumber}.parquet");
        if (!File.Exists(path))
            return [];
        await using var fs = File.OpenRead(path);
        // Rows are materialized with ToList while the file stream is still open.
        var rows = (await ParquetSerializer.DeserializeAsync<LmuRivalTracePoint>(fs).ConfigureAwait(false)).Data;
        return rows.ToList();
    }

    public static string? FindRivalFolder(Guid sessionId, string name, string vehFilename)
    {
        var rivals = Path.Combine(SessionDir(sessionId), "rivals");
        if (!Directory.Exists(rivals))
            return null;
        // Tried first because the slug for this exact name and vehicle is the folder
        // WriteRivalLapAsync would have created.
        var preferred = RivalFolder(name, vehFilename);
        // Exact match first (same name + veh).
        if (Directory.Exists(Path.Combine(rivals, preferred)))
            return preferred;
        // Fallback also accepts folders starting with the name-only slug; directory enumeration
        // order is unspecified, so with several such folders the one returned can vary.
        foreach (var dir in Directory.GetDirectories(rivals))
        {
            var folder = Path.GetFileName(dir);
            if (FolderMatches(folder, name, vehFilename))
                return folder;
        }
        return null;
    }

    public static async Task AppendGarageAsync(
        Guid sessionId,
        IReadOnlyList<(string Url, string Body)> fresh)
    {
        if (fresh.Count == 0)
            return;
        using var lease = await Lifecycle().AcquireProducerAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return;
        var dir = SessionDir(sessionId);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "garage.jsonl");
        // Lines are serialized before the gate is taken so JSON work does not hold it; each line
        // gets its own UtcNow stamp.
        var sb = new StringBuilder();
        foreach (var e in fresh)
        {
            var line = new LmuGarageLine { Utc = DateTime.UtcNow, Url = e.Url, Body = e.Body };
            sb.Append(JsonSerializer.Serialize(line)).Append('\n');
        }

        // One append gate per plain JSONL path.
        var gate = GarageGate(path);
        // Serializes this append with other appends and with compaction on the same path; released
        // in finally even if the write throws.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // After appending, a file over the cap is moved into the next Brotli part and deleted,
            // so the following append starts a fresh garage.jsonl.
            await File.AppendAllTextAsync(path, sb.ToString()).ConfigureAwait(false);
            // Once the live plain JSONL crosses 4 MB, hand it to a Brotli part.
            await CompressPlainGarageIfNeededAsync(path).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Offline compaction: sessions whose live JSONL grew past the cap but was never
    /// appended again still get promoted to a Brotli part. Sessions without a read lease are skipped.</summary>
    public static async Task<GarageCompactResult> CompactGarageArchivesAsync()
    {
        var baseDir = Path.Combine(LocalApp.LocalAppSettings.DirectoryPath, "laps");
        if (!Directory.Exists(baseDir))
            return new GarageCompactResult(0, 0L, 0L);

        int files = 0;
        long plainBytes = 0;
        long brotliBytes = 0;
        // Each subdirectory of laps is a session; names that are not a GUID in "N" format, or lack
        // garage.jsonl, are skipped.
        foreach (var dir in Directory.GetDirectories(baseDir))
        {
            var path = Path.Combine(dir, "garage.jsonl");
            if (!File.Exists(path) || !Guid.TryParseExact(Path.GetFileName(dir), "N", out var sid))
                continue;
            using var lease = await Lifecycle().TryAcquireReadAsync(sid).ConfigureAwait(false);
            if (lease is null)
                continue;

            // Wait for any in-flight append so the cap is evaluated on complete content.
            var gate = GarageGate(path);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Length is read under the gate, so it matches what gets compressed.
                var before = new FileInfo(path).Length;
                var after = await CompressPlainGarageIfNeededAsync(path).ConfigureAwait(false);
                // Zero means nothing was compressed (at or under the cap); such sessions are not
                // counted, and the finally still releases the gate.
                if (after <= 0)
                    continue;
                files++;
                plainBytes += before;
                brotliBytes += after;
            }
            finally
            {
                gate.Release();
            }
        }

        return new GarageCompactResult(files, plainBytes, brotliBytes);
    }

    /// <summary>Coordinates appends with compaction for a session's <c>garage.jsonl</c>.</summary>
    private static SemaphoreSlim GarageGate(string plainPath) =>
        GarageGates.GetOrAdd(plainPath, _ => new SemaphoreSlim(1, 1));

    /// <summary>Stable rival folder: same rule as hydration so exports remain readable.</summary>
    public static string RivalFolder(string name, string vehFilename)
    {
        // Invalid file-name characters become underscores, edges are trimmed and the result is cut
        // to 80 characters. Example: name "A/B", vehicle "x.veh" gives "A_B__x.veh".
        var raw = name + "__" + vehFilename;
        var invalid = Path.GetInvalidFileNameChars();
        var chars = raw.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        var safe = new string(chars).Trim();
        if (safe.Length == 0) safe = "car";
        if (safe.Length > 80) safe = safe[..80];
        return safe;
    }

    /// <summary>
    /// 4 MiB, 4,194,304 bytes; a file is compressed only when strictly larger.
    /// </summary>
    private const long GaragePlainBytesCap = 4 * 1024 * 1024;

    public static async Task HydrateParticipantsAsync(Guid sessionId, IList<Shared.DTOs.SessionParticipantDto> people)
    {
        // Hold a read lease while reading, and copy rows before the stream closes.
        using var lease = await Lifecycle().TryAcquireReadAsync(sessionId).ConfigureAwait(false);
        // The lease is taken before the roster check; with no lease or an empty roster nothing is
        // changed.
        if (lease is null || people.Count == 0)
            return;

        var rivals = Path.Combine(SessionDir(sessionId), "rivals");
        if (!Directory.Exists(rivals))
            return;

        foreach (var dir in Directory.GetDirectories(rivals))
        {
            // Folders with no lap files are ignored entirely.
            var lapFiles = Directory.GetFiles(dir, "lap_*.parquet");
            if (lapFiles.Length == 0)
                continue;
            // Match by exact folder name or by the name-only prefix of legacy folders.
            var folder = Path.GetFileName(dir);
            // Players are excluded; because of the prefix rule several roster entries can match
            // one folder.
            var matches = new List<Shared.DTOs.SessionParticipantDto>();
            foreach (var person in people)
                if (!person.IsPlayer && FolderMatches(folder, person.Name, person.VehFilename))
                    matches.Add(person);

            if (matches.Count == 0)
                continue;

            var stored = new List<LmuRivalLap>();
            var traces = new List<(int LapMs, int PointCount, List<LmuRivalTracePoint> Points)>();
            foreach (var file in lapFiles)
            {
                if (!TryLapNumber(file, out var lapNumber))
                    continue;
                var points = await ReadRivalFileAsync(file).ConfigureAwait(false);
                if (points.Count == 0)
                    continue;
                // The lap time is the elapsed lap time at the last sampled point of the trace.
                var lapMs = points[^1].CurrentLapTimeMs;
                stored.Add(new LmuRivalLap { LapNumber = lapNumber, LapTimeMs = lapMs });
                traces.Add((lapMs, points.Count, points));
            }

            // The full lap trace must be the best COMPLETE lap, not just the best time.
            var maxPoints = 0;
            foreach (var trace in traces)
                if (trace.PointCount > maxPoints)
                    maxPoints = trace.PointCount;
            // Half the largest point count, at least 8. Example: traces of 1200, 1180 and 300
            // points give a threshold of 600, so the 300-point partial lap is excluded even if its
            // time is lowest.
            var completeThreshold = Math.Max(8, maxPoints / 2);
            List<RivalTracePoint>? fullPoints = null;
            var bestFullMs = int.MaxValue;
            // Among complete laps with a positive time the lowest wins; the strict comparison
            // keeps the earlier trace on a tie.
            foreach (var trace in traces)
                if (trace.PointCount >= completeThreshold && trace.LapMs > 0 && trace.LapMs < bestFullMs)
                {
                    bestFullMs = trace.LapMs;
                    fullPoints = ToSpeedTrace(trace.Points);
                }

            // No complete lap with a time: fall back to the richest lap.
            if (fullPoints == null)
            {
                var richest = 0;
                foreach (var trace in traces)
                    if (trace.PointCount >= 8 && trace.PointCount >= richest)
                    {
                        richest = trace.PointCount;
                        bestFullMs = trace.LapMs > 0 ? trace.LapMs : bestFullMs;
                        fullPoints = ToSpeedTrace(trace.Points);
                    }
            }

            // Sorted by lap number because file enumeration order is unspecified.
            stored.Sort((a, b) => a.LapNumber.CompareTo(b.LapNumber));
            // Attach to one best target for the folder; never duplicate BestLapTrace across slots.
            var target = ChooseHydrationTarget(matches, folder);
            if (target == null)
                continue;

            // Laps already on the target are kept; archived laps only fill an empty list, copied
            // so the roster does not share instances.
            if (target.LmuLaps == null || target.LmuLaps.Count == 0)
                if (stored.Count > 0)
                    target.LmuLaps = stored.Select(CopyLap).ToList();

            // A trace under 8 points is treated as missing and replaced.
            if (target.BestLapTrace == null || target.BestLapTrace.Count < 8)
                if (fullPoints != null)
                    target.BestLapTrace = fullPoints;

            // int.MaxValue is the sentinel for no positive lap time found.
            if (target.BestLapTimeMs <= 0 && bestFullMs > 0 && bestFullMs != int.MaxValue)
                target.BestLapTimeMs = bestFullMs;
        }
    }

    /// <summary>Pick the one roster slot that should carry archived laps for a rival folder.
    /// Prefer the exact folder slug, then the best lap, then a leaderboard position, then the
    /// lowest car index.</summary>
    private static Shared.DTOs.SessionParticipantDto? ChooseHydrationTarget(
        List<Shared.DTOs.SessionParticipantDto> matches,
        string folder)
    {
        // Slots whose exact name-and-vehicle slug equals the folder beat slots matched only by
        // name prefix.
        var preferred = new List<Shared.DTOs.SessionParticipantDto>();
        foreach (var person in matches)
            if (string.Equals(RivalFolder(person.Name, person.VehFilename), folder,
                    StringComparison.OrdinalIgnoreCase))
                preferred.Add(person);

        var pool = preferred.Count > 0 ? preferred : matches;
        Shared.DTOs.SessionParticipantDto? best = null;
        foreach (var person in pool)
        {
            // The first slot in the pool wins unless a later one is strictly preferred.
            if (best == null || PreferHydrationTarget(person, best))
                best = person;
        }
        return best;
    }

    private static bool PreferHydrationTarget(Shared.DTOs.SessionParticipantDto candidate,
        Shared.DTOs.SessionParticipantDto current)
    {
        // Example: a best lap of 91000 ms beats 92000 ms, and either beats no lap; with no laps on
        // both sides a leaderboard position wins, then the lower car index.
        var candidateBest = candidate.BestLapTimeMs > 0;
        var currentBest = current.BestLapTimeMs > 0;
        if (candidateBest != currentBest)
            return candidateBest;
        if (candidateBest && candidate.BestLapTimeMs != current.BestLapTimeMs)
            return candidate.BestLapTimeMs < current.BestLapTimeMs;
        var candidatePos = candidate.LeaderboardPosition > 0;
        var currentPos = current.LeaderboardPosition > 0;
        if (candidatePos != currentPos)
            return candidatePos;
        return candidate.CarIndex < current.CarIndex;
    }

    private static bool FolderMatches(string folder, string name, string vehFilename)
    {
        // Example: name "A", vehicle "x.veh" matches folder "A__x.veh" exactly; its name-only slug
        // "A__" also matches "A__y.veh" by prefix.
        if (string.Equals(RivalFolder(name, vehFilename), folder, StringComparison.OrdinalIgnoreCase))
            return true;
        var nameOnly = RivalFolder(name, string.Empty);
        // Folders that start with the name-only slug also match.
        return !string.IsNullOrEmpty(nameOnly) &&
               folder.StartsWith(nameOnly, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryLapNumber(string path, out int lapNumber)
    {
        lapNumber = 0;
        var stem = Path.GetFileNameWithoutExtension(path);
        // Needs "lap_" plus at least one character. Example: "lap_12.parquet" yields 12; lap 0,
        // negatives and non-numeric suffixes are rejected.
        if (stem.Length < 5 || !stem.StartsWith("lap_", StringComparison.OrdinalIgnoreCase))
            return false;
        return int.TryParse(stem.AsSpan(4), out lapNumber) && lapNumber > 0;
    }

    private static async Task<List<LmuRivalTracePoint>> ReadRivalFileAsync(string path)
    {
        await using var fs = File.OpenRead(path);
        var rows = (await ParquetSerializer.DeserializeAsync<LmuRivalTracePoint>(fs).ConfigureAwait(false)).Data;
        return rows.ToList();
    }

    private static List<RivalTracePoint> ToSpeedTrace(IReadOnlyList<LmuRivalTracePoint> points)
    {
        // Only distance, speed and elapsed lap time are carried into the roster trace.
        var trace = new List<RivalTracePoint>(points.Count);
        foreach (var p in points)
            trace.Add(new RivalTracePoint
            {
                DistanceMeters = p.DistanceMeters,
                SpeedKmh = p.SpeedKmh,
                CurrentLapTimeMs = p.CurrentLapTimeMs,
            });
        return trace;
    }

    private static LmuRivalLap CopyLap(LmuRivalLap lap)
    {
        // Field-by-field copy so roster laps do not alias the freshly read list.
        return new LmuRivalLap
        {
            LapNumber = lap.LapNumber,
            LapTimeMs = lap.LapTimeMs,
            S1Ms = lap.S1Ms,
            S2Ms = lap.S2Ms,
            S3Ms = lap.S3Ms,
            IsValid = lap.IsValid,
            VirtualEnergyAtStart = lap.VirtualEnergyAtStart,
            VirtualEnergyConsumed = lap.VirtualEnergyConsumed,
            VirtualEnergyRemaining = lap.VirtualEnergyRemaining,
        };
    }

    /// <summary>
    /// Replace frame distances with the scoring lap distance when a sampled subset of frames
    /// disagrees with it; frames are matched to scoring rows by nearest timestamp.
    /// </summary>
    public static async Task UseScoringLapDistanceAsync(Guid sessionId, string playerName,
        List<TelemetryFrameSlim> frames)
    {
        using var lease = await Lifecycle().TryAcquireReadAsync(sessionId).ConfigureAwait(false);
        if (lease is null)
            return;
        // Fewer than 8 frames are left unchanged.
        if (frames.Count < 8 || string.IsNullOrWhiteSpace(playerName))
            return;

        var samples = await PlayerLapDistanceAsync(sessionId, playerName).ConfigureAwait(false);
        if (samples.Length < 2)
            return;

        var matched = 0;
        var implausible = 0;
        // Example: 100 frames give stride 12, checking indices 0, 12 … 96, nine frames; under 16
        // frames every frame is checked.
        var stride = Math.Max(1, frames.Count / 8);
        for (var i = 0; i < frames.Count; i += stride)
        {
            var nearest = At(samples, frames[i].Timestamp.Ticks);
            if (nearest is null) continue;
            matched++;
            // More than 15 m off the scoring distance counts as implausible.
            if (Math.Abs(nearest.Value - frames[i].DistanceMeters) > 15f)
                implausible++;
        }

        // Replacement happens only when at least half the checked frames are implausible. Example:
        // 9 matched and 5 implausible gives 10 ≥ 9, so replace; 4 implausible gives 8 < 9, so
        // keep.
        if (matched == 0 || implausible * 2 < matched)
            return;

        // Frames that fall outside the scoring time range keep their own distance.
        foreach (var f in frames)
        {
            var d = At(samples, f.Timestamp.Ticks);
            if (d != null) f.DistanceMeters = d.Value;
        }
    }

    /// <summary>
    /// Runs within the caller's read lease and takes none itself.
    /// </summary>
    private static async Task<(long Tick, float Dist)[]> PlayerLapDistanceAsync(Guid sessionId, string playerName)
    {
        var key = sessionId.ToString("N") + "\n" + playerName.Trim();
        lock (LapDistanceCache)
        {
            if (LapDistanceCache.TryGetValue(key, out var cached))
                return cached;
        }

        var path = Path.Combine(SessionDir(sessionId), "scoring.parquet");
        // A missing scoring file returns empty without caching, so a later call tries again.
        if (!File.Exists(path)) return [];

        await using var fs = File.OpenRead(path);
        var rows = (await ParquetSerializer.DeserializeAsync<LmuScoringRow>(fs).ConfigureAwait(false)).Data;
        var arr = rows
            .Where(r => string.Equals(r.Name?.Trim(), playerName.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.TimestampUtcTicks)
            .Select(c => (c.TimestampUtcTicks, c.LapDistanceMeters))
            .ToArray();

        // Concurrent callers may both read the file; each stores the same array and the last write
        // wins.
        lock (LapDistanceCache)
            LapDistanceCache[key] = arr;

        return arr;
    }

    private static float? At((long Tick, float Dist)[] samples, long ticks)
    {
        // 10,000,000 ticks of 100 ns each is one second of slack either side of the scoring range.
        const long slackTicks = 10_000_000; // 1 s
        if (ticks < samples[0].Tick - slackTicks || ticks > samples[^1].Tick + slackTicks)
            return null;

        // Range is verified; binary-search the bracketing pair.
        var lo = 0;
        var hi = samples.Length - 1;
        // Lower-bound search: lo ends on the first sample with Tick ≥ ticks, or on the last sample
        // when ticks lies past the end.
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (samples[mid].Tick < ticks) lo = mid + 1;
            else hi = mid;
        }

        var i = lo;
        // a is the sample before the found one; at index 0 both are the same sample.
        var a = i > 0 ? samples[i - 1] : samples[i];
        var b = samples[i];
        // A jump over 400 m is not interpolated; the distance of the nearer sample in time is
        // used.
        if (Math.Abs(b.Dist - a.Dist) > 400f)
            return Math.Abs(ticks - a.Tick) <= Math.Abs(ticks - b.Tick) ? a.Dist : b.Dist;
        if (a.Tick == b.Tick) return a.Dist;
        // Example: a at tick 1000 with 100 m, b at tick 3000 with 140 m, ticks 2500 gives f 0.75
        // and 130 m. The clamps cover ticks inside the slack before the first or after the last
        // sample.
        var f = (double)(ticks - a.Tick) / (b.Tick - a.Tick);
        if (f < 0) f = 0;
        if (f > 1) f = 1;
        return (float)(a.Dist + (b.Dist - a.Dist) * f);
    }

    /// <summary>
    /// laps/&lt;session id in "N" format&gt;, the same layout CompactGarageArchivesAsync scans.
    /// </summary>
    private static string SessionDir(Guid sessionId) =>
        Path.Combine(LocalApp.LocalAppSettings.DirectoryPath, "laps", sessionId.ToString("N"));

    private static async Task WriteAsync<T>(string path, IReadOnlyList<T> rows)
    {
        // File.Create truncates an existing file, so a rewritten lap replaces the old one.
        await using var fs = File.Create(path);
        await ParquetSerializer.SerializeAsync(rows, fs, new ParquetOptions
        {
            CompressionMethod = CompressionMethod.Brotli,
            CompressionLevel = CompressionLevel.Optimal,
        }).ConfigureAwait(false);
    }

    private static async Task<long> CompressPlainGarageIfNeededAsync(string plainPath)
    {
        var info = new FileInfo(plainPath);
        // Zero signals that nothing was compressed.
        if (!info.Exists || info.Length <= GaragePlainBytesCap)
            return 0;

        var dir = Path.GetDirectoryName(plainPath);
        if (string.IsNullOrEmpty(dir))
            return 0;

        var part = NextGaragePartPath(dir);
        var tmp = part + ".tmp";
        try
        {
            // The input stays readable by others; the Brotli stream leaves the output open and is
            // disposed first, flushing before the output file closes.
            await using (var input = new FileStream(plainPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
                await input.CopyToAsync(brotli).ConfigureAwait(false);

            // Compressing to a .tmp name and then moving means a .jsonl.br part appears only once
            // fully written; the plain file is deleted only after the move succeeds.
            File.Move(tmp, part);
            File.Delete(plainPath);
            // Returns the compressed size for the compaction totals.
            return new FileInfo(part).Length;
        }
        finally
        {
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }

    private static string NextGaragePartPath(string dir)
    {
        // Parts are numbered in order; take the first free number.
        for (var n = 1; n < 100_000; n++)
        {
            var candidate = Path.Combine(dir, $"garage.{n:D4}.jsonl.br");
            if (!File.Exists(candidate))
                return candidate;
        }

        throw new IOException("Too many garage archive parts in " + dir + ".");
    }
}

/// <summary>
/// Shape of each garage.jsonl line, serialized by System.Text.Json under the property names Utc,
/// Url and Body.
/// </summary>
public sealed class LmuGarageLine
{
    public DateTime Utc { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
}
