/*
 * Collects counters and microsecond latency histograms for a telemetry polling loop and its
 * shared-memory reader, then writes them once as an indented JSON report. Callers get an instance
 * from CreateIfEnabled and feed it through Inc, Gap, NoteNative and the Record and Register
 * methods while the loop runs. They call TryExportOnce after the loop stops, and it serializes all
 * of this state through BuildJson. Counters and phase histograms live in arrays indexed by casting
 * PistaLossCounter and PistaLossPhase values to int.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed class PistaLossDiagnostics
{
    internal const string EnvironmentVariable = "SELDEVEL_PISTA_LOSS_DIAGNOSTICS";
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Inclusive upper bounds in microseconds. The 14 bounds give 15 buckets, and the extra last
    /// bucket takes any value above 128,000.
    /// </summary>
    internal static readonly long[] BucketUpperBoundsMicros =
    [
        50, 100, 250, 500, 1_000, 2_000, 4_000, 8_000,
        12_000, 16_000, 24_000, 32_000, 64_000, 128_000,
    ];

    /// <summary>
    /// Running count, sum, maximum and bucket tallies for one phase. Sum and count together give
    /// the mean in BuildJson.
    /// </summary>
    private sealed class Histogram
    {
        internal readonly long[] Buckets = new long[BucketUpperBoundsMicros.Length + 1];
        internal long Count;
        internal long SumMicros;
        internal long MaxMicros;

        internal void Add(long micros)
        {
            // Negative durations are clamped to zero, so they land in bucket 0 and add nothing to
            // the sum.
            if (micros < 0)
            {
                micros = 0;
            }

            var bucket = 0;
            // Linear search for the first bound the value does not exceed. For example, 300 passes
            // 50, 100 and 250 and stops at 500, which is index 3. A value of 200,000 passes every
            // bound and lands in index 14, the overflow bucket.
            while (bucket < BucketUpperBoundsMicros.Length && micros > BucketUpperBoundsMicros[bucket])
            {
                bucket++;
            }

            Buckets[bucket]++;
            Count++;
            SumMicros += micros;
            if (micros > MaxMicros) MaxMicros = micros;
        }
    }

    /// <summary>
    /// Sized by the number of enum values, so casting a counter to int indexes it only while the
    /// enum's values run from zero without gaps.
    /// </summary>
    private readonly long[] _counters =
        new long[Enum.GetValues(typeof(PistaLossCounter)).Length];
    /// <summary>
    /// One histogram per phase, in the enum's value order, so a phase cast to int selects its
    /// histogram.
    /// </summary>
    private readonly Histogram[] _phases =
        Enum.GetValues(typeof(PistaLossPhase)).Cast<PistaLossPhase>().Select(_ => new Histogram()).ToArray();
    /// <summary>
    /// The monotonic timestamp gives the collector lifetime in the report. The UTC time stamps the
    /// report and names the export file.
    /// </summary>
    private readonly long _createdTicks = Stopwatch.GetTimestamp();
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private readonly Func<string> _resolveRoot;
    private long _firstLoopTicks;
    private long _lastLoopTicks;
    private long _maxGap;
    /// <summary>
    /// Stays "unrecorded" in the report unless RecordWaitStrategy is called.
    /// </summary>
    private string _waitStrategy = "unrecorded";
    private int _waitFallbackError;
    private long _waitNativeCompleted;
    private long _waitFallbackCompleted;
    private int _exportAttempted;
    private bool _pendingSeen;
    internal long WaitNativeCompleted => _waitNativeCompleted;
    internal long WaitFallbackCompleted => _waitFallbackCompleted;
    /// <summary>
    /// True only when both wait paths completed at least once during the run.
    /// </summary>
    internal bool WaitMixed => _waitNativeCompleted > 0 && _waitFallbackCompleted > 0;
    internal void RecordWaitCompleted(bool native)
    {
        if (native) _waitNativeCompleted++; else _waitFallbackCompleted++;
    }
    /// <summary>
    /// The stored error code is reported as waitNativeError next to the chosen strategy name.
    /// </summary>
    internal void RecordWaitStrategy(string strategy, int nativeError)
    {
        _waitStrategy = strategy;
        _waitFallbackError = nativeError;
    }
    private long _firstSequence;
    private long _lastSequence;
    private long _nativeSamples;
    private DateTime _firstPublishedUtc;
    private DateTime _lastPublishedUtc;

    /// <summary>
    /// Exports go to the injected root. The default throws unless the data directory is overridden.
    /// </summary>
    internal PistaLossDiagnostics(Func<string>? resolveRoot = null)
    {
        _resolveRoot = resolveRoot ?? ResolveIsolatedRoot;
    }

    internal static PistaLossDiagnostics? CreateIfEnabled()
    {
        // Both conditions must hold: the capture trial is enabled and the variable is exactly "1".
        // Otherwise callers get null and skip every recording call through null-conditional
        // access.
        return PistaCaptureTrial.IsEnabled
            && Environment.GetEnvironmentVariable(EnvironmentVariable) == "1"
                ? new PistaLossDiagnostics()
                : null;
    }

    internal string? ExportedPath { get; private set; }
    internal string? ExportFailure { get; private set; }
    internal bool ExportPending { get; private set; }
    /// <summary>
    /// CompareExchange with equal values reads the flag atomically without changing it.
    /// </summary>
    internal bool ExportAttempted => Interlocked.CompareExchange(ref _exportAttempted, 0, 0) != 0;

    internal void Inc(PistaLossCounter counter) => _counters[(int)counter]++;
    internal long Get(PistaLossCounter counter) => _counters[(int)counter];
    internal long Count(PistaLossPhase phase) => _phases[(int)phase].Count;
    internal long MaxMicros(PistaLossPhase phase) => _phases[(int)phase].MaxMicros;
    /// <summary>
    /// Returns a copy, so callers cannot alter the live tallies.
    /// </summary>
    internal long[] Buckets(PistaLossPhase phase) => (long[])_phases[(int)phase].Buckets.Clone();
    internal const int MaxSources = 4;
    internal const int MaxContexts = 4;
    private readonly List<(string ProfileId, string GameVersion, int SteamBuildId, int ProcessId, DateTime ProcessStartUtc)> _sources = [];
    private readonly List<string> _contexts = [];
    private int _sourceOverflow;
    private int _contextOverflow;
    /// <summary>
    /// Tuple equality drops exact duplicates. At most four distinct sources are kept, and a fifth
    /// distinct source only raises the overflow count to 1.
    /// </summary>
    internal void RegisterSource(string profileId, string gameVersion, int steamBuildId, int pid, DateTime startedUtc)
    {
        var source = (profileId, gameVersion, steamBuildId, pid, startedUtc);
        if (_sources.Contains(source)) return;
        if (_sources.Count < MaxSources) _sources.Add(source); else _sourceOverflow++;
    }
    /// <summary>
    /// Vehicle and track are joined into one label, deduplicated and capped the same way as
    /// sources.
    /// </summary>
    internal void RegisterContext(string vehicle, string track)
    {
        var label = vehicle + " | " + track;
        if (_contexts.Contains(label)) return;
        if (_contexts.Count < MaxContexts) _contexts.Add(label); else _contextOverflow++;
    }

    internal void NoteNative(int sequence, DateTime publishedUtc)
    {
        // The post-increment compares the old count, so only the first call records the starting
        // sequence and time.
        if (_nativeSamples++ == 0)
        {
            _firstSequence = sequence;
            _firstPublishedUtc = publishedUtc;
        }
        _lastSequence = sequence;
        _lastPublishedUtc = publishedUtc;
    }

    /// <summary>
    /// The delta is the step between consecutive sequence numbers. A delta of 3 means 2 missed
    /// packets, which are added to the packet counter and compared against the largest gap seen.
    /// </summary>
    internal void Gap(uint delta)
    {
        Inc(PistaLossCounter.ProviderSequenceGapEvents);
        _counters[(int)PistaLossCounter.ProviderSequenceGapPackets] += delta - 1u;
        if (delta - 1u > _maxGap) _maxGap = delta - 1u;
    }

    /// <summary>
    /// Converts Stopwatch ticks to whole microseconds using the timer frequency. With a frequency
    /// of 10,000,000, 25,000 ticks give 2,500.
    /// </summary>
    private static long ToMicros(long ticks) =>
        (long)(ticks * 1_000_000.0 / Stopwatch.Frequency);

    /// <summary>
    /// The start must be a Stopwatch.GetTimestamp value, because the elapsed time is measured
    /// against the current timestamp.
    /// </summary>
    internal void RecordSince(PistaLossPhase phase, long startTicks) =>
        _phases[(int)phase].Add(ToMicros(Stopwatch.GetTimestamp() - startTicks));
    internal void RecordTicks(PistaLossPhase phase, long ticks) =>
        _phases[(int)phase].Add(ToMicros(ticks));
    internal void RecordMicros(PistaLossPhase phase, long micros) =>
        _phases[(int)phase].Add(micros);

    internal void RecordLoopWork(long startTicks, long endTicks)
    {
        // A zero first timestamp means "not yet set", so only the first call fixes the start of
        // the active-loop span.
        if (_firstLoopTicks == 0) _firstLoopTicks = startTicks;
        _lastLoopTicks = endTicks;
        RecordTicks(PistaLossPhase.LoopWork, endTicks - startTicks);
    }

    internal void RecordDelay(int requestedMs, long observedTicks)
    {
        var observedMicros = ToMicros(observedTicks);
        _phases[(int)PistaLossPhase.DelayRequested].Add(requestedMs * 1_000L);
        _phases[(int)PistaLossPhase.DelayObserved].Add(observedMicros);
        // Overshoot is clamped at zero. A 4 ms request observed at 5.3 ms records 1,300 µs, and
        // one observed at 3 ms records 0.
        _phases[(int)PistaLossPhase.DelayOvershoot].Add(
            Math.Max(0, observedMicros - requestedMs * 1_000L));
        // Moves the end of the active-loop span past the delay, so activeLoopSeconds includes
        // waiting time as well as work.
        _lastLoopTicks = Stopwatch.GetTimestamp();
    }

    private static string ResolveIsolatedRoot()
    {
        // This throw happens inside the export's try block, so it surfaces as ExportFailure rather
        // than escaping.
        return LocalAppSettings.IsDataDirectoryOverridden
            ? LocalAppSettings.DirectoryPath
            : throw new InvalidOperationException("SELDEVEL_DATA_DIR isolation is required to export loss diagnostics.");
    }

    internal bool TryExportOnce(bool stopTokenCancelled, bool loopQuiescent, out string? failure)
    {
        failure = null;
        // Returning before the flag exchange leaves the single export attempt unused, so a caller
        // can retry after the loop stops. The deferral is remembered for the report.
        if (!loopQuiescent)
        {
            _pendingSeen = true;
            ExportPending = true;
            failure = "LoopNotStopped";
            return false;
        }

        ExportPending = false;
        // Only the first call with a quiescent loop gets past this point. Later calls return
        // whether that attempt left no failure recorded.
        if (Interlocked.Exchange(ref _exportAttempted, 1) != 0)
        {
            return ExportFailure is null;
        }

        string? temporary = null;
        try
        {
            var json = BuildJson(stopTokenCancelled);
            var directory = Path.Combine(
                _resolveRoot(),
                "diagnostics");
            Directory.CreateDirectory(directory);
            // The name combines the process id and the collector creation time to the second.
            var path = Path.Combine(
                directory,
                $"pista-loss-{Environment.ProcessId}-{_createdUtc:yyyyMMddHHmmss}.json");
            // Writing to a temporary file and then renaming it means the final name appears only
            // once the full contents are written. File.Move throws if the target already exists,
            // and that is recorded as a failure.
            temporary = path + ".tmp";
            File.WriteAllBytes(
                temporary,
                Encoding.UTF8.GetBytes(json));
            File.Move(temporary, path);
            temporary = null;
            ExportedPath = path;
            return true;
        }
        catch (Exception ex)
        {
            // The exception type and message become both the out value and the stored
            // ExportFailure, which later calls report.
            ExportFailure = failure = ex.GetType().Name + ": " + ex.Message;
            // The temporary file is removed on a best-effort basis. Errors from deleting it are
            // swallowed so the original failure is what gets returned.
            try
            {
                if (temporary is not null)
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
            }
            return false;
        }
    }

    private JsonObject BuildSource()
    {
        var objects = new JsonArray();
        foreach (var item in _sources)
        {
            var (profileId, gameVersion, steamBuildId, processId, processStartUtc) = item;
            objects.Add(new JsonObject
            {
                ["profileId"] = profileId,
                ["gameVersion"] = gameVersion,
                ["steamBuildId"] = steamBuildId,
                ["processId"] = processId,
                ["processStartUtc"] = processStartUtc.ToString("O"),
            });
        }

        var contexts = new JsonArray(_contexts.Select(c => (JsonNode?)c).ToArray());
        // "verified" means at least one source was registered. Overflowed sources still count
        // toward mixedSources, so four kept plus one overflowed is mixed.
        return new JsonObject
        {
            ["verified"] = _sources.Count > 0,
            ["sources"] = objects,
            ["sourceOverflow"] = _sourceOverflow,
            ["mixedSources"] = _sources.Count + _sourceOverflow > 1,
            ["identityLabels"] = contexts,
            ["identityLabelOverflow"] = _contextOverflow,
            ["contextGenerations"] = _counters[(int)PistaLossCounter.ProviderContextGeneration],
        };
    }

    internal string BuildJson(bool stopTokenCancelled)
    {
        static double Seconds(long ticks) => (double)ticks / Stopwatch.Frequency;
        var counters = new JsonObject();
        foreach (var counter in Enum.GetValues(typeof(PistaLossCounter)).Cast<PistaLossCounter>())
        {
            // Each counter is keyed by its enum name. The max-gap entry written next is added
            // alongside them and is not an enum member.
            counters[counter.ToString()] = _counters[(int)counter];
        }
        counters["ProviderSequenceMaxGapPackets"] = _maxGap;

        var phases = new JsonObject();
        foreach (var phase in Enum.GetValues(typeof(PistaLossPhase)).Cast<PistaLossPhase>())
        {
            var histogram = _phases[(int)phase];
            // A phase with no samples reports a mean of 0.0 instead of dividing by zero.
            phases[phase.ToString()] = new JsonObject
            {
                ["count"] = histogram.Count,
                ["sumMicros"] = histogram.SumMicros,
                ["maxMicros"] = histogram.MaxMicros,
                ["meanMicros"] = histogram.Count == 0
                    ? 0.0
                    : (double)histogram.SumMicros / histogram.Count,
                ["buckets"] = new JsonArray(histogram.Buckets
                    .Select(b => (JsonNode?)b).ToArray()),
            };
        }

        // The process handle is disposed after its start time is read.
        using var process = Process.GetCurrentProcess();
        // loopQuiescent is written as true because TryExportOnce reaches BuildJson only after that
        // check passes. continuousInterval is true only with no source reset, no sequence
        // regression, and at most one context generation and one context reset. For example, two
        // generations make it false.
        var document = new JsonObject
        {
            ["schema"] = "seldevel.pista-loss-diagnostics",
            ["version"] = SchemaVersion,
            ["process"] = new JsonObject
            {
                ["pid"] = Environment.ProcessId,
                ["startUtc"] = process.StartTime.ToUniversalTime().ToString("O"),
                ["collectorCreatedUtc"] = _createdUtc.ToString("O"),
                ["exportedUtc"] = DateTime.UtcNow.ToString("O"),
            },
            ["span"] = new JsonObject
            {
                ["clock"] = "Stopwatch (monotonic)",
                ["activeLoopSeconds"] = _firstLoopTicks == 0
                    ? 0.0
                    : Seconds(_lastLoopTicks - _firstLoopTicks),
                ["collectorLifetimeSeconds"] = Seconds(Stopwatch.GetTimestamp() - _createdTicks),
            },
            ["stop"] = new JsonObject
            {
                ["stopTokenCancelled"] = stopTokenCancelled,
                ["loopQuiescent"] = true,
                ["exportWasDeferredUntilLoopStopped"] = _pendingSeen,
            },
            ["settings"] = new JsonObject
            {
                ["SELDEVEL_PISTA_CONTROLLED_CAPTURE"] = PistaCaptureTrial.IsEnabled,
                ["SELDEVEL_PISTA_INTERNAL_MODE"] = PistaNativeModeReader.IsEnabled,
                [EnvironmentVariable] = Environment.GetEnvironmentVariable(EnvironmentVariable) == "1",
                ["pollBudgetMs"] = 8,
                ["waitStrategy"] = _waitStrategy,
                ["waitNativeError"] = _waitFallbackError,
                ["waitNativeCompleted"] = _waitNativeCompleted,
                ["waitFallbackCompleted"] = _waitFallbackCompleted,
                ["waitMixed"] = WaitMixed,
                ["dataDirectoryIsolated"] = LocalAppSettings.IsDataDirectoryOverridden,
                ["logicalProcessors"] = Environment.ProcessorCount,
                ["runtime"] = Environment.Version.ToString(),
                ["configuration"] = "Release",
            },
            ["histogram"] = new JsonObject
            {
                ["unit"] = "microseconds",
                ["bucketUpperBoundsInclusive"] = new JsonArray(BucketUpperBoundsMicros
                    .Select(b => (JsonNode?)b).ToArray()),
                ["overflowBucket"] = "last bucket: values above the last upper bound",
                ["caveat"] = "aggregate phase costs; not proof of the cause of any individual lost packet",
            },
            ["source"] = BuildSource(),
            ["nativeEndpoints"] = new JsonObject
            {
                ["samples"] = _nativeSamples,
                ["first"] = _nativeSamples == 0
                    ? null
                    : new JsonObject
                    {
                        ["sequence"] = _firstSequence,
                        ["publishedUtc"] = _firstPublishedUtc.ToString("O"),
                    },
                ["last"] = _nativeSamples == 0
                    ? null
                    : new JsonObject
                    {
                        ["sequence"] = _lastSequence,
                        ["publishedUtc"] = _lastPublishedUtc.ToString("O"),
                    },
                ["continuousInterval"] = _counters[(int)PistaLossCounter.ProviderSourceReset] == 0
                    && _counters[(int)PistaLossCounter.ProviderContextGeneration] <= 1
                    && _counters[(int)PistaLossCounter.ProviderSequenceRegression] == 0
                    && _counters[(int)PistaLossCounter.ProviderContextReset] <= 1,
                ["note"] = "first/last are not one continuous interval when continuousInterval is false (reconnect, context regeneration/reset or sequence regression)",
            },
            ["counters"] = counters,
            ["phases"] = phases,
        };
        return document.ToJsonString(
            new JsonSerializerOptions { WriteIndented = true });
    }
}
