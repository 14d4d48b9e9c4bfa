/*
 * Small storage records: a session checkpoint that keeps its summary as JSON text, and a
 * compaction tally of files with plain and Brotli byte counts.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using Parquet;
using Parquet.Data;

namespace SeldeVel.Shared.Telemetry.Storage;

public sealed record PistaSessionCheckpoint(
    Guid SessionId,
    string OwnerId,
    int LapCount,
    string SummaryJson)
{
    /// <summary>
    /// Parses SummaryJson again on every read, using LapTelemetryStore's shared CheckpointJson
    /// options.
    /// </summary>
    public CreateSessionRequest Summary =>
        JsonSerializer.Deserialize<CreateSessionRequest>(SummaryJson, LapTelemetryStore.CheckpointJson)!;
}

public readonly record struct GarageCompactResult(int Files, long PlainBytes, long BrotliBytes);
