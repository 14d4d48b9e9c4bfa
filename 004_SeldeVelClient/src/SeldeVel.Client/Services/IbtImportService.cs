/*
 * Turns an iRacing .ibt file into one stored session. The whole file is read into memory. TryRead
 * checks the header's offsets, builds the variable table and reads the track and car from the
 * session text. It then cuts the samples into laps. ImportAsync derives the session id from the
 * file's SHA-256, so the same bytes always map to the same session. It records the import under
 * the account scope and saves each lap's frames locally before sending the summary, so local data
 * exists even when the service refuses it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services;

/// <summary>
/// Imports an iRacing disk telemetry file (.ibt) into the local telemetry store as one session:
/// the file's header, variable table and session text name the channels, car and track; its
/// samples are cut into laps by the "Lap" counter and saved like captured laps, under the signed-in
/// account, whose service then lists the session from the summary sent as the Agent sends a captured one.
/// </summary>
public sealed class IbtImportService
{
    /// <summary>
    /// The disk sub-header starts right after these 112 bytes, which is why the record count is
    /// read at HeaderSize + 28 and the dates at HeaderSize onwards.
    /// </summary>
    private const int HeaderSize = 112;
    private const int DiskSubHeaderSize = 32;
    /// <summary>
    /// Each variable entry takes 144 bytes: the type is at 0, the buffer offset at 4, and a
    /// NUL-padded 32-byte name at 16.
    /// </summary>
    private const int VarHeaderSize = 144;

    private readonly LapTelemetryStore _store = new();
    private readonly SessionLifecycleStore _lifecycle = new();

    /// <summary>Returns the imported session (empty when nothing was imported), its lap count and a message for the pilot.</summary>
    public async Task<(Guid SessionId, int Laps, string Message)> ImportAsync(string path, ApiClient api, CancellationToken ct = default)
    {
        // The hash below covers every byte, so a file that differs by a single byte becomes a
        // different session.
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (!TryRead(bytes, out var file, out var error))
            return (Guid.Empty, 0, error);

        var digest = SHA256.HashData(bytes);
        // The first 16 of the 32 digest bytes form the Guid; the full digest is kept as hex in the
        // lifecycle record.
        var sessionId = new Guid(digest.AsSpan(0, 16));
        var laps = file.Laps;
        // This happens when no lap was ever followed by another one, for example a recording that
        // holds only a single Lap value.
        if (laps.Count == 0)
            return (Guid.Empty, 0, Loc.T("analysis.ibtNoLaps"));
        // The account scope is required before anything is written; without it the call fails with
        // the generic message and stores nothing.
        if (!api.TryGetSocialSessionScope(out var accountId, out var origin))
            return (Guid.Empty, 0, Loc.T("analysis.ibtFailed"));

        await _lifecycle.RecordImportedAsync(SessionOwnerScope.Create(accountId, origin), sessionId, Convert.ToHexString(digest), ct);
        await _store.RegisterSessionAsync(sessionId, "iRacing", file.TrackName, file.CarName);
        var summary = new CreateSessionRequest
        {
            ClientSessionId = sessionId,
            SimulatorId = "iRacing",
            TrackName = file.TrackName,
            CarModel = file.CarName,
            TotalLaps = laps.Count,
            StartedAt = file.StartedAt,
            EndedAt = file.EndedAt,
        };
        // SequenceIndex counts the kept laps from 1 whatever their lap numbers are, so laps 3, 4
        // and 6 get indexes 1, 2 and 3.
        foreach (var (lapNumber, frames) in laps)
        {
            // Every kept lap has at least two frames, so frames[^1] exists; the lap time is the
            // last frame's running lap time.
            var lap = LapSummaryCalculator.FromFrames(frames, frames[^1].CurrentLapTimeMs)!;
            lap.SequenceIndex = summary.Laps.Count + 1;
            lap.LapNumber = lapNumber;
            summary.Laps.Add(lap);
            await _store.SaveLapFramesAsync(sessionId, lapNumber, lap.SequenceIndex, frames);
        }
        // Min is safe because the empty case returned earlier.
        summary.BestLapTimeMs = summary.Laps.Min(l => l.LapTimeMs);
        // If the service refuses, the lap frames and lifecycle record written above remain, but
        // the caller gets an empty id.
        if (!await api.CreateSessionAsync(summary, ct))
            return (Guid.Empty, 0, Loc.T("analysis.ibtFailed"));
        return (sessionId, laps.Count, Loc.T("analysis.ibtLaps", laps.Count, file.TrackName, file.CarName));
    }

    private sealed record IbtFile(string TrackName, string CarName, DateTime StartedAt, DateTime EndedAt,
        List<(int LapNumber, List<TelemetryFrameSlim> Frames)> Laps);

    private sealed record IbtVar(int Type, int Offset);

    private static bool TryRead(byte[] data, out IbtFile file, out string error)
    {
        // Assigned first so the out values are set on every early false return.
        file = new IbtFile(string.Empty, string.Empty, default, default, new());
        error = Loc.T("analysis.ibtFailed");
        if (data.Length < HeaderSize + DiskSubHeaderSize) return false;
        int Int(int at) => BitConverter.ToInt32(data, at);

        var sessionInfoLen = Int(16);
        var sessionInfoOffset = Int(20);
        var numVars = Int(24);
        var varHeaderOffset = Int(28);
        var bufLen = Int(36);
        var bufOffset = Int(52);
        var recordCount = Int(HeaderSize + 28);
        // The sums are computed in long so that large counts cannot overflow int: 100000 records
        // of 40000 bytes is 4e9, which is beyond int.MaxValue.
        if (numVars <= 0 || bufLen <= 0 || varHeaderOffset < 0 || varHeaderOffset + (long)numVars * VarHeaderSize > data.Length
            || sessionInfoOffset < 0 || sessionInfoLen < 0 || (long)sessionInfoOffset + sessionInfoLen > data.Length
            || bufOffset < 0 || recordCount < 0 || bufOffset + (long)recordCount * bufLen > data.Length)
            return false;

        var vars = new Dictionary<string, IbtVar>(StringComparer.Ordinal);
        for (var i = 0; i < numVars; i++)
        {
            var at = varHeaderOffset + i * VarHeaderSize;
            var name = Encoding.ASCII.GetString(data, at + 16, 32).TrimEnd('\0');
            // If a name repeats, the later entry replaces the earlier one.
            vars[name] = new IbtVar(Int(at), Int(at + 4));
        }
        // Only these two channels are required; every other channel reads as 0 when absent.
        if (!vars.ContainsKey("Lap") || !vars.ContainsKey("LapDistPct")) return false;

        // Latin1 maps each byte to one char, so the text keeps the byte length that was checked
        // above.
        var info = Encoding.Latin1.GetString(data, sessionInfoOffset, sessionInfoLen);
        var track = Yaml(info, "TrackDisplayName");
        var driverCarIdx = Yaml(info, "DriverCarIdx");
        // The pattern takes the first CarScreenName after the driver's own CarIdx entry; \b stops
        // index 1 from matching 12. If that fails, it falls back to the first CarScreenName
        // anywhere.
        var car = Regex.Match(info, @"- CarIdx: " + Regex.Escape(driverCarIdx) + @"\b[\s\S]*?CarScreenName: (.*)")
            is { Success: true } m ? m.Groups[1].Value.Trim() : Yaml(info, "CarScreenName");

        // Decodes by the variable's type code: 1 is a byte as 0/1, 2 and 3 are Int32, 4 is Single,
        // 5 is Double, and any other code is a single byte.
        double Read(string name, int record)
        {
            if (!vars.TryGetValue(name, out var v)) return 0;
            var at = bufOffset + record * bufLen + v.Offset;
            return v.Type switch
            {
                1 => data[at] != 0 ? 1 : 0,
                2 or 3 => BitConverter.ToInt32(data, at),
                4 => BitConverter.ToSingle(data, at),
                5 => BitConverter.ToDouble(data, at),
                _ => data[at],
            };
        }

        var laps = new List<(int, List<TelemetryFrameSlim>)>();
        List<TelemetryFrameSlim>? current = null;
        // No lap number equals int.MinValue in practice, so the first record always opens a lap.
        var currentLap = int.MinValue;
        const double Gravity = 9.80665;
        for (var r = 0; r < recordCount; r++)
        {
            var lap = (int)Read("Lap", r);
            if (lap != currentLap)
            {
                // A lap is complete once the next one starts; the last, unfinished one is left out.
                if (current is { Count: > 1 } && currentLap > 0) laps.Add((currentLap, current));
                current = new List<TelemetryFrameSlim>();
                currentLap = lap;
            }
            // Units are converted as it reads: m/s × 3.6 gives km/h, radians give degrees,
            // accelerations ÷ 9.80665 give g, and seconds × 1000 give ms (83.456 s → 83456).
            current!.Add(new TelemetryFrameSlim
            {
                DistanceNorm = (float)Read("LapDistPct", r),
                DistanceMeters = (float)Read("LapDist", r),
                SpeedKmh = (float)(Read("Speed", r) * 3.6),
                Throttle = (float)Read("Throttle", r),
                Brake = (float)Read("Brake", r),
                Clutch = (float)Read("Clutch", r),
                SteeringAngle = (float)(Read("SteeringWheelAngle", r) * 180.0 / Math.PI),
                Rpm = (float)Read("RPM", r),
                Gear = (int)Read("Gear", r),
                AccGLateral = (float)(Read("LatAccel", r) / Gravity),
                AccGFrontal = (float)(Read("LongAccel", r) / Gravity),
                FuelLiters = (float)Read("FuelLevel", r),
                CurrentLapTimeMs = (int)(Read("LapCurrentLapTime", r) * 1000.0),
            });
        }

        // The disk sub-header: the recording's start date (Unix seconds), then its start and end in session seconds.
        var started = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToInt64(data, HeaderSize)).UtcDateTime;
        // With a start of 120.0 s and an end of 1920.5 s, EndedAt lies 1800.5 s after StartedAt.
        var seconds = BitConverter.ToDouble(data, HeaderSize + 16) - BitConverter.ToDouble(data, HeaderSize + 8);
        file = new IbtFile(track, car, started, started.AddSeconds(seconds), laps);
        return true;
    }

    /// <summary>
    /// Takes the first "key: value" line whose key starts at a word boundary and trims the value;
    /// it returns empty when the key is missing.
    /// </summary>
    private static string Yaml(string info, string key) =>
        Regex.Match(info, @"\b" + Regex.Escape(key) + @": (.*)") is { Success: true } m ? m.Groups[1].Value.Trim() : string.Empty;
}
