/*
 * Holds one saved lap's identifying and timing data, and derives a track-and-layout key from it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace SeldeVel.Client.Services.Social;

/// <summary>Saved lap entry.</summary>
public sealed record SavedLapEntry(
    Guid Id,
    string SimulatorId,
    string CarId,
    string TrackId,
    string LayoutKind,
    string? LayoutId,
    Guid? AuthorId,
    string? AuthorName,
    int LapTimeMs,
    string CaptureProfile,
    bool HasSetup,
    DateTimeOffset SavedAtUtc,
    string Origin,
    bool FileAvailable = true,
    Guid PublicationId = default)
{
    /// <summary>
    /// A named layout "b" on track "a" gives "a|b", a default layout gives "a|", and any other kind
    /// gives "a|?".
    /// </summary>
    public string TrackLayoutKey => LayoutKind switch
    {
        "named" => $"{TrackId}|{LayoutId}",
        "default" => $"{TrackId}|",
        _ => $"{TrackId}|?",
    };
}
