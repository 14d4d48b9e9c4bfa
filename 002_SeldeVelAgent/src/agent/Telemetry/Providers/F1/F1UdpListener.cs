using System;
using System.Collections.Generic;

namespace SeldeVel.Agent.Telemetry.Providers.F1;

/// <summary>Latest datagram payloads merged for one player.</summary>
internal sealed class F1UdpBundle
{
    public int PacketFormat { get; set; }

    public int PlayerCarIndex { get; set; }

    public DateTime LastPacketUtc { get; set; }
    public F1UdpPackets.CarTelemetry? Telemetry { get; set; }
    /// <summary>Per-seat speed in km/h.</summary>
    public int[]? CarSpeedKmh { get; set; }
    public F1UdpPackets.LapData? Lap { get; set; }

    /// <summary>Live race LapData for all seats (race position, not timing order).</summary>
    public F1UdpPackets.LapFieldEntry[]? LapField { get; set; }
    public F1UdpPackets.SessionInfo? Session { get; set; }
    public F1UdpPackets.Participant? Participant { get; set; }
    public F1UdpPackets.Participant?[]? Participants { get; set; }
    public int NumActiveCars { get; set; }
    public F1UdpPackets.CarStatus? Status { get; set; }
    public Dictionary<int, F1UdpPackets.SessionHistorySummary> Histories { get; } = new();
    public F1UdpPackets.FinalClassificationEntry[]? FinalClassification { get; set; }
    public int FinalClassificationCars { get; set; }
    public bool IsSeasonPack2026 { get; set; }

    /// <summary>Stable per game session (0 = not yet seen).</summary>
    public ulong SessionUid { get; set; }
}
