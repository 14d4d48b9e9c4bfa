/*
 * Receives game telemetry datagrams on one IPv4 UDP socket and folds each recognised packet into a
 * single mutable bundle, which Poll hands back to its callers. EnsureBound must succeed before
 * Poll returns anything. Each packet kind overwrites only its own bundle fields, so the bundle
 * keeps the latest value of every kind seen in the current session. A change of session UID
 * discards the bundle and starts a fresh one. Poll returns the same object on every call, so
 * callers see it change as later datagrams are merged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SeldeVel.Agent.Telemetry.Providers.F1;

/// <summary>Latest datagram payloads merged for one player.</summary>
internal sealed class F1UdpBundle
{
    /// <summary>
    /// Taken from the latest header. The mapper uses it to choose the session-type table.
    /// </summary>
    public int PacketFormat { get; set; }

    /// <summary>
    /// Also taken from each header. It selects the player's participant, history and classification
    /// entries.
    /// </summary>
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
    /// <summary>
    /// One summary per car index. A newer history packet for the same car replaces the old one.
    /// </summary>
    public Dictionary<int, F1UdpPackets.SessionHistorySummary> Histories { get; } = new();
    public F1UdpPackets.FinalClassificationEntry[]? FinalClassification { get; set; }
    /// <summary>
    /// The classification entry count. GetFinal ignores entries at or beyond it.
    /// </summary>
    public int FinalClassificationCars { get; set; }
    public bool IsSeasonPack2026 { get; set; }

    /// <summary>Stable per game session (0 = not yet seen).</summary>
    public ulong SessionUid { get; set; }
}

/// <summary>
/// The F1 games' UDP telemetry socket, shared by the F1 providers: binds the local port once and
/// merges every datagram received since the last poll into the player's bundle.
/// </summary>
internal sealed class F1UdpListener : IDisposable
{
    private readonly int _port;
    /// <summary>
    /// Reused for every receive. Only the bytes that Receive reports are parsed.
    /// </summary>
    private readonly byte[] _buffer = new byte[2048];
    private Socket? _socket;
    /// <summary>
    /// Replaced, not cleared, when the session UID changes, so a caller still holding the old
    /// bundle keeps the old session's data.
    /// </summary>
    private F1UdpBundle _bundle = new();

    public F1UdpListener(int port = F1UdpPackets.DefaultPort) => _port = port;

    /// <summary>
    /// Calling this again after a successful bind does nothing. When the bind fails, for example
    /// because the port is taken, the socket is disposed and left unset so a later call can retry.
    /// </summary>
    public bool EnsureBound()
    {
        if (_socket is not null) return true;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // IPAddress.Any accepts datagrams on every local IPv4 interface.
            socket.Bind(new IPEndPoint(IPAddress.Any, _port));
        }
        catch (SocketException)
        {
            socket.Dispose();
            return false;
        }
        _socket = socket;
        return true;
    }

    /// <summary>The merged bundle when at least one datagram arrived since the last poll; otherwise null.</summary>
    public F1UdpBundle? Poll()
    {
        // Returns null until EnsureBound has succeeded.
        if (_socket is null) return null;
        var received = false;
        // Drains every queued datagram without blocking: Receive is called only while bytes are
        // waiting.
        while (_socket.Available > 0)
        {
            var length = _socket.Receive(_buffer);
            received |= Merge(_buffer.AsSpan(0, length));
        }
        // Returns true even if only one of several datagrams was recognised.
        return received ? _bundle : null;
    }

    private bool Merge(ReadOnlySpan<byte> data)
    {
        // A datagram with an unreadable header changes nothing, not even the session UID.
        if (!F1UdpPackets.TryReadHeader(data, out var header)) return false;
        // A new session UID starts a new bundle, so nothing of the previous session carries over.
        if (header.SessionUid != _bundle.SessionUid) _bundle = new F1UdpBundle { SessionUid = header.SessionUid };
        var bundle = _bundle;
        // The header fields and timestamp are updated before the payload is parsed, so a packet
        // that later fails parsing still updates them.
        bundle.PacketFormat = header.PacketFormat;
        bundle.PlayerCarIndex = header.PlayerCarIndex;
        bundle.LastPacketUtc = DateTime.UtcNow;
        // When a case's parse guard fails, the switch falls through to default, and the packet is
        // reported as not received.
        switch (header.PacketId)
        {
            case F1UdpPackets.PacketIdSession when F1UdpPackets.TryReadSession(data, header, out var session):
                bundle.Session = session;
                break;
            case F1UdpPackets.PacketIdLapData when F1UdpPackets.TryReadLapField(data, header, out var lap, out var field):
                bundle.Lap = lap;
                bundle.LapField = field;
                break;
            case F1UdpPackets.PacketIdParticipants
                when F1UdpPackets.TryReadParticipants(data, header, out var active, out var participants):
                bundle.NumActiveCars = active;
                bundle.Participants = participants;
                // An out-of-range player index leaves the player participant null rather than
                // throwing.
                bundle.Participant = header.PlayerCarIndex < participants.Length ? participants[header.PlayerCarIndex] : null;
                break;
            case F1UdpPackets.PacketIdCarTelemetry
                when F1UdpPackets.TryReadCarTelemetry(data, header, out var telemetry, out var speeds):
                bundle.Telemetry = telemetry;
                bundle.CarSpeedKmh = speeds;
                break;
            case F1UdpPackets.PacketIdCarStatus when F1UdpPackets.TryReadCarStatus(data, header, out var status):
                bundle.Status = status;
                break;
            case F1UdpPackets.PacketIdFinalClassification
                when F1UdpPackets.TryReadFinalClassification(data, header, out var cars, out var entries):
                bundle.FinalClassification = entries;
                bundle.FinalClassificationCars = cars;
                break;
            case F1UdpPackets.PacketIdSessionHistory when F1UdpPackets.TryReadSessionHistory(data, header, out var history):
                bundle.Histories[history.CarIndex] = history;
                break;
            // Only sets the 2026-regulations flag; no other bundle field comes from this packet.
            case F1UdpPackets.PacketIdCarTelemetry2 when F1UdpPackets.TryReadIs2026Regulations(data, header, out var is2026):
                bundle.IsSeasonPack2026 = is2026;
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Releases the socket and clears it, so a later EnsureBound can bind again.
    /// </summary>
    public void Dispose()
    {
        _socket?.Dispose();
        _socket = null;
    }
}
