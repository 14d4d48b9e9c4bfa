/*
 * Reads locally recorded lap telemetry for a session: lap frames, indexed lap keys, session
 * identity, capture data and track outlines. Most lookups ask the LapTelemetryStore first. When
 * the store returns nothing, they fall back to querying the telemetry.db SQLite file directly for
 * legacy JSON columns. Direct reads share one connection string built in the constructor. Most
 * public methods return empty results or null instead of throwing on failure.
 */
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services;

public class LocalTelemetryService : ILocalLapReader
{
    /// <summary>
    /// Points at telemetry.db in the local app directory; every direct SQL read in this class uses
    /// it, and the key and existence checks switch it to read-only mode.
    /// </summary>
    private readonly string _connectionString;
    private readonly LapTelemetryStore _store = new();

    public LocalTelemetryService()
    {
        string dbPath = Path.Combine(LocalAppSettings.DirectoryPath, "telemetry.db");
        _connectionString = $"Data Source={dbPath}";
    }

    public async Task<List<TelemetryFrameSlim>> GetLapFramesAsync(Guid sessionId, int sequenceIndex,
        int lapNumber, int lapTimeMs = 0)
    {
        LapTraceFile trace = await GetLapTraceAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs);
        return trace.Frames;
    }

    public async Task<IReadOnlyList<(int SequenceIndex, int LapNumber)>> IndexedLapKeysAsync(Guid sessionId, CancellationToken ct)
    {
        try
        {
            // In read-only mode, a missing database file makes the open fail rather than creating
            // one, and the catch below turns that into an empty list. Dapper opens the closed
            // connection itself.
            SqliteConnectionStringBuilder builder = new(_connectionString) { Mode = SqliteOpenMode.ReadOnly };
            await using SqliteConnection connection = new(builder.ToString());
            // Checking sqlite_master first lets a database without the LapFrames table return
            // empty instead of raising an error.
            int tableCount = await connection.ExecuteScalarAsync<int>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='LapFrames'");
            if (tableCount == 0)
            {
                return Array.Empty<(int, int)>();
            }

            // SessionId is lowercased and compared against the "D" form of the Guid, which .NET
            // writes in lowercase, so rows stored in either case match. Rows whose SequenceIndex
            // or LapNumber are not integers, such as NULL, are left out, so the tuple mapping
            // never sees them.
            var rows = await connection.QueryAsync<(int SequenceIndex, int LapNumber)>(
                new CommandDefinition(
                    """
            SELECT DISTINCT SequenceIndex,LapNumber
            FROM LapFrames
            WHERE LOWER(SessionId)=@id
              AND typeof(SequenceIndex)='integer'
              AND typeof(LapNumber)='integer'
            ORDER BY SequenceIndex,LapNumber;
            """,
                    new { id = sessionId.ToString("D") },
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct));
            return rows.ToList();
        }
        catch (Exception)
        {
            return Array.Empty<(int, int)>();
        }
    }

    public async Task<bool> HasLocalTelemetryAsync(Guid sessionId, int sequenceIndex = 0, int lapNumber = 0)
    {
        // This check comes before opening because read-only mode cannot create the file, and an
        // absent database simply means there is no telemetry.
        if (!File.Exists(Path.Combine(LocalAppSettings.DirectoryPath, "telemetry.db")))
        {
            return false;
        }

        try
        {
            SqliteConnectionStringBuilder builder = new(_connectionString) { Mode = SqliteOpenMode.ReadOnly };
            await using SqliteConnection connection = new(builder.ToString());
            // The filter has three cases. When both arguments are 0, any lap of the session
            // matches. A positive sequenceIndex matches only that SequenceIndex. A positive
            // lapNumber matches LapNumber where sequenceIndex is 0 or the row has no
            // SequenceIndex. For example, with sequenceIndex 2 and lapNumber 5, rows with
            // SequenceIndex 2 match, and so do rows with NULL SequenceIndex and LapNumber 5.
            IEnumerable<(string? ParquetPath, long FramesJsonSize)> rows =
                await connection.QueryAsync<(string? ParquetPath, long FramesJsonSize)>(
                    """
                SELECT ParquetPath,COALESCE(length(FramesJson),0) FROM LapFrames
                WHERE LOWER(SessionId)=LOWER(@SessionId) AND FrameCount>0
                  AND ((@SequenceIndex=0 AND @LapNumber=0) OR (@SequenceIndex>0 AND SequenceIndex=@SequenceIndex)
                    OR (@LapNumber>0 AND (@SequenceIndex=0 OR SequenceIndex IS NULL) AND LapNumber=@LapNumber));
                """,
                    new { SessionId = sessionId.ToString(), SequenceIndex = sequenceIndex, LapNumber = lapNumber });
            // A row counts if its FramesJson is longer than two characters, so an empty JSON array
            // "[]" of length 2 does not count. It also counts if its ParquetPath, stored with
            // forward slashes, names a file that exists under the laps folder.
            return rows.Any(row =>
                row.FramesJsonSize > 2 ||
                (!string.IsNullOrEmpty(row.ParquetPath) && File.Exists(Path.Combine(
                    LocalAppSettings.DirectoryPath, "laps",
                    row.ParquetPath.Replace('/', Path.DirectorySeparatorChar)))));
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    public async Task<LapTraceFile> GetLapTraceAsync(Guid sessionId, int sequenceIndex, int lapNumber, int lapTimeMs = 0)
    {
        try
        {
            // The store's analysis trace wins when it has frames; otherwise the legacy FramesJson
            // column is read and paired with null. Any exception from either source gives an empty
            // trace, so callers see a failure the same way as missing data.
            LapTraceFile stored = await _store.LoadAnalysisLapTraceAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs);
            if (stored.Frames.Count > 0)
            {
                return stored;
            }

            List<TelemetryFrameSlim> legacy = await LoadLegacyJsonAsync(sessionId, sequenceIndex, lapNumber);
            return new LapTraceFile(legacy, null);
        }
        catch (Exception)
        {
            return new LapTraceFile([], null);
        }
    }

    public async Task<SessionIdentity?> IdentityAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _store.LoadSessionIdentityAsync(sessionId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<SessionCaptureDto?> CaptureAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _store.LoadSessionCaptureAsync(sessionId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<TelemetryFrameSlim>> FramesAsync(Guid sessionId, int sequenceIndex,
        int lapNumber, int lapTimeMs, CancellationToken cancellationToken = default)
    {
        // Unlike GetLapTraceAsync, this reads the store's LoadLapTraceAsync with no legacy
        // fallback and no catch, so exceptions from the store reach the caller.
        LapTraceFile trace = await _store.LoadLapTraceAsync(sessionId, sequenceIndex, lapNumber, lapTimeMs);
        return trace.Frames;
    }

    /// <summary>
    /// Maps a single lap number to sequence index lapNumber + 1 with no lap time; for example, lap
    /// 3 is requested as sequence 4, lap 3.
    /// </summary>
    public Task<List<TelemetryFrameSlim>> GetLapFramesAsync(Guid sessionId, int lapNumber)
        => GetLapFramesAsync(sessionId, lapNumber + 1, lapNumber, 0);

    public async Task<List<float[]>> GetTrackOutlineAsync(Guid sessionId)
    {
        try
        {
            // The store's outline wins when it has points; the Sessions table's TrackOutlineJson
            // is read only when that outline is empty.
            List<float[]> slimTrace = await _store.GetTrackOutlineAsync(sessionId);
            if (slimTrace.Count > 0)
            {
                return slimTrace;
            }

            await using SqliteConnection connection = new(_connectionString);
            await connection.OpenAsync();

            string? result = await connection.QueryFirstOrDefaultAsync<string>(
                """
                SELECT TrackOutlineJson
                FROM Sessions
                WHERE SessionId = @SessionId
                LIMIT 1;
                """,
                new { SessionId = sessionId.ToString() });

            // A second, case-insensitive lookup runs only when the exact SessionId match finds
            // nothing or an empty string, covering ids stored in a different letter case.
            if (string.IsNullOrEmpty(result))
            {
                result = await connection.QueryFirstOrDefaultAsync<string>(
                    """
                    SELECT TrackOutlineJson
                    FROM Sessions
                    WHERE LOWER(SessionId) = LOWER(@SessionId)
                    LIMIT 1;
                    """,
                    new { SessionId = sessionId.ToString() });
            }

            if (string.IsNullOrEmpty(result))
            {
                return [];
            }

            // The column holds a JSON array of number arrays, one per outline point. A JSON null
            // deserializes to null and becomes an empty list, and malformed JSON throws and is
            // caught below.
            List<float[]>? points = JsonSerializer.Deserialize<List<float[]>>(result);
            return points ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private async Task<List<TelemetryFrameSlim>> LoadLegacyJsonAsync(Guid sessionId, int sequenceIndex, int lapNumber)
    {
        if (!File.Exists(Path.Combine(LocalAppSettings.DirectoryPath, "telemetry.db")))
        {
            return [];
        }

        await using SqliteConnection connection = new(_connectionString);
        await connection.OpenAsync();

        // sequenceIndex is one-based and becomes a row offset in Id order: sequence 3 gives offset
        // 2, the third row for the session, while 0 and 1 both give offset 0.
        int offset = Math.Max(0, sequenceIndex - 1);
        // With sequence 0 and a positive lap number, the positional query is skipped and only the
        // LapNumber lookup runs; with both at 0, the first row by Id is read.
        bool byLapNumber = sequenceIndex == 0 && lapNumber > 0;
        string? result = byLapNumber ? null : await connection.QueryFirstOrDefaultAsync<string>(
            """
            SELECT FramesJson
            FROM LapFrames
            WHERE SessionId = @SessionId
            ORDER BY Id ASC
            LIMIT 1 OFFSET @Offset;
            """,
            new { SessionId = sessionId.ToString(), Offset = offset });

        // The LapNumber query also serves as the fallback when the positional row is missing or
        // has empty FramesJson.
        if (string.IsNullOrEmpty(result))
        {
            result = await connection.QueryFirstOrDefaultAsync<string>(
                """
                SELECT FramesJson
                FROM LapFrames
                WHERE SessionId = @SessionId AND LapNumber = @LapNumber
                LIMIT 1;
                """,
                new { SessionId = sessionId.ToString(), LapNumber = lapNumber });
        }

        // The last attempt repeats the positional lookup with a case-insensitive SessionId; it is
        // skipped in lap-number mode because that mode never used a position.
        if (string.IsNullOrEmpty(result) && !byLapNumber)
        {
            result = await connection.QueryFirstOrDefaultAsync<string>(
                """
                SELECT FramesJson
                FROM LapFrames
                WHERE LOWER(SessionId) = LOWER(@SessionId)
                ORDER BY Id ASC
                LIMIT 1 OFFSET @Offset;
                """,
                new { SessionId = sessionId.ToString(), Offset = offset });
        }

        if (string.IsNullOrEmpty(result))
        {
            return [];
        }

        List<TelemetryFrameSlim>? frames = JsonSerializer.Deserialize<List<TelemetryFrameSlim>>(result);
        return frames ?? [];
    }
}
