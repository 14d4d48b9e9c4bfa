// Stand-in for the F1 25 game: one car on Monaco driving timed laps, written out as the game's UDP
// packets (format 2025: session, lap data, participants, car telemetry, car status, session history,
// final classification), 60 times a second.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace F1Game;

public sealed record F1Lap(int Number, int TimeMs, int Sector1Ms, int Sector2Ms);

public sealed class F1Car
{
    private const ushort PacketFormat = 2025;
    private const int MaxCars = 22;
    private const int HeaderSize = 29;
    private const int TrackId = 5;              // Monaco
    private const int TrackLengthMetres = 3337;
    private const int SessionTypePractice = 1;
    private const int TeamId = 0;               // Mercedes
    private const double TickSeconds = 1.0 / 60;

    private readonly int _laps;
    private readonly double _topSpeed;
    private readonly ulong _sessionUid = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
    private readonly List<F1Lap> _done = new();
    private uint _frame;
    private double _sessionTime;
    private double _distance;
    private double _lapTime;
    private double _speed;
    private int _sector1Ms;
    private int _sector2Ms;
    private float _fuel = 40f;

    public F1Car(int laps, TimeSpan lapTime)
    {
        _laps = laps;
        // Speed(x) = top * (0.65 + 0.35 cos(8 pi x / L)) takes L / (top * sqrt(0.65^2 - 0.35^2)) for a lap.
        _topSpeed = TrackLengthMetres / lapTime.TotalSeconds / Math.Sqrt(0.3);
    }

    /// <summary>Drives the laps, sending every tick, then finishes (result status "finished") and sends a
    /// second more.</summary>
    public async Task DriveAsync(IPEndPoint target, CancellationToken cancellationToken, Action<F1Lap>? lapDone = null)
    {
        using var udp = new UdpClient(target.AddressFamily);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var ticks = 0L;
        var coolDownTicks = 0;
        while (!cancellationToken.IsCancellationRequested && coolDownTicks < 60)
        {
            if (_done.Count >= _laps) coolDownTicks++;
            else if (Step() is { } lap) lapDone?.Invoke(lap);
            var finished = _done.Count >= _laps;

            foreach (var packet in Packets(ticks, finished))
                await udp.SendAsync(packet, target, cancellationToken).ConfigureAwait(false);

            ticks++;
            _frame++;
            var wait = TimeSpan.FromSeconds(ticks * TickSeconds) - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                try { await Task.Delay(wait, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private F1Lap? Step()
    {
        _sessionTime += TickSeconds;
        _lapTime += TickSeconds;
        _speed = SpeedAt(_distance);
        _distance += _speed * TickSeconds;
        _fuel -= 0.0004f;
        var lapMs = (int)(_lapTime * 1000);
        if (_sector1Ms == 0 && _distance >= TrackLengthMetres / 3.0) _sector1Ms = lapMs;
        if (_sector2Ms == 0 && _distance >= TrackLengthMetres * 2 / 3.0) _sector2Ms = lapMs - _sector1Ms;
        if (_distance < TrackLengthMetres) return null;

        var lap = new F1Lap(_done.Count + 1, lapMs, _sector1Ms, _sector2Ms);
        _done.Add(lap);
        _distance -= TrackLengthMetres;
        _lapTime = 0;
        _sector1Ms = 0;
        _sector2Ms = 0;
        return lap;
    }

    private double SpeedAt(double distance) =>
        _topSpeed * (0.65 + 0.35 * Math.Cos(8 * Math.PI * distance / TrackLengthMetres));

    /// <summary>
    /// The game sends participants every five seconds and final classification once at the end of a
    /// race; this stub sends participants once a second (every 60 ticks) and repeats final
    /// classification every 30 ticks through the whole cool-down after the last lap.
    /// </summary>
    private IEnumerable<byte[]> Packets(long tick, bool finished)
    {
        if (tick % 30 == 0) yield return Session();
        if (tick % 60 == 0) yield return Participants();
        yield return LapData(finished);
        yield return CarTelemetry();
        yield return CarStatus();
        if (tick % 30 == 0) yield return SessionHistory();
        if (finished && tick % 30 == 0) yield return FinalClassification();
    }

    private byte[] Packet(int packetId, int size)
    {
        var data = new byte[size];
        BinaryPrimitives.WriteUInt16LittleEndian(data, PacketFormat);
        data[2] = 25;                       // game year
        data[3] = 1;                        // game major version
        data[5] = 1;                        // packet version
        data[6] = (byte)packetId;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(7), _sessionUid);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(15), (float)_sessionTime);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(19), _frame);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(23), _frame);
        data[27] = 0;                       // player car index
        data[28] = 255;                     // no second player
        return data;
    }

    private byte[] Session()
    {
        var data = Packet(1, 753);
        var body = data.AsSpan(HeaderSize);
        body[1] = 34;                       // track temperature
        body[2] = 24;                       // air temperature
        body[3] = (byte)_laps;
        BinaryPrimitives.WriteUInt16LittleEndian(body[4..], TrackLengthMetres);
        body[6] = SessionTypePractice;
        body[7] = TrackId;
        BinaryPrimitives.WriteUInt16LittleEndian(body[9..], (ushort)Math.Max(0, 3600 - _sessionTime));
        BinaryPrimitives.WriteUInt16LittleEndian(body[11..], 3600);
        body[13] = 60;                      // pit speed limit
        return data;
    }

    private byte[] Participants()
    {
        const int stride = 57;
        var data = Packet(4, HeaderSize + 1 + MaxCars * stride);
        data[HeaderSize] = 1;               // active cars
        var car = data.AsSpan(HeaderSize + 1, stride);
        car[0] = 0;                         // human driver
        car[1] = 255;                       // driver id: a player
        car[3] = TeamId;
        car[5] = 44;                        // race number
        Encoding.UTF8.GetBytes("Player").CopyTo(car[7..]);
        return data;
    }

    private byte[] LapData(bool finished)
    {
        const int stride = 57;
        var data = Packet(2, HeaderSize + MaxCars * stride + 2);
        var car = data.AsSpan(HeaderSize, stride);
        var last = _done.Count > 0 ? _done[^1].TimeMs : 0;
        BinaryPrimitives.WriteUInt32LittleEndian(car, (uint)last);
        BinaryPrimitives.WriteUInt32LittleEndian(car[4..], (uint)(_lapTime * 1000));
        BinaryPrimitives.WriteUInt16LittleEndian(car[8..], (ushort)(_sector1Ms % 60000));
        car[10] = (byte)(_sector1Ms / 60000);
        BinaryPrimitives.WriteUInt16LittleEndian(car[11..], (ushort)(_sector2Ms % 60000));
        car[13] = (byte)(_sector2Ms / 60000);
        BinaryPrimitives.WriteSingleLittleEndian(car[20..], (float)_distance);
        BinaryPrimitives.WriteSingleLittleEndian(car[24..], (float)(_done.Count * TrackLengthMetres + _distance));
        car[32] = 1;                        // position
        car[33] = (byte)(finished ? _done.Count : _done.Count + 1); // current lap number, kept at the finish
        car[34] = 0;                        // not pitting
        car[36] = (byte)(_sector2Ms > 0 ? 2 : _sector1Ms > 0 ? 1 : 0);
        car[43] = 1;                        // grid position
        car[44] = 1;                        // driver status: flying lap
        car[45] = (byte)(finished ? 3 : 2); // result status: finished / active
        return data;
    }

    private byte[] CarTelemetry()
    {
        const int stride = 60;
        var data = Packet(6, HeaderSize + MaxCars * stride + 3);
        var car = data.AsSpan(HeaderSize, stride);
        var kmh = _speed * 3.6;
        var slope = SpeedAt(_distance + 20) - _speed;
        var braking = slope < -0.4;
        var gear = Math.Clamp((int)(kmh / 40) + 1, 1, 8);
        BinaryPrimitives.WriteUInt16LittleEndian(car, (ushort)kmh);
        BinaryPrimitives.WriteSingleLittleEndian(car[2..], braking ? 0f : 1f);
        BinaryPrimitives.WriteSingleLittleEndian(car[6..],
            (float)(0.4 * Math.Sin(8 * Math.PI * _distance / TrackLengthMetres)));
        BinaryPrimitives.WriteSingleLittleEndian(car[10..], braking ? (float)Math.Min(1, -slope / 2) : 0f);
        car[15] = (byte)gear;
        BinaryPrimitives.WriteUInt16LittleEndian(car[16..], (ushort)(7000 + kmh % 40 * 125));
        for (var wheel = 0; wheel < 4; wheel++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(car[(22 + wheel * 2)..], (ushort)(braking ? 650 : 450));
            car[30 + wheel] = (byte)(92 + wheel);
            car[34 + wheel] = (byte)(98 + wheel);
            BinaryPrimitives.WriteSingleLittleEndian(car[(40 + wheel * 4)..], 23.5f);
        }
        return data;
    }

    private byte[] CarStatus()
    {
        const int stride = 55;
        var data = Packet(7, HeaderSize + MaxCars * stride);
        var car = data.AsSpan(HeaderSize, stride);
        car[2] = 1;                         // fuel mix: standard
        car[3] = 56;                        // front brake bias %
        BinaryPrimitives.WriteSingleLittleEndian(car[5..], _fuel);
        BinaryPrimitives.WriteSingleLittleEndian(car[9..], 110f);
        BinaryPrimitives.WriteUInt16LittleEndian(car[17..], 13000);
        car[21] = 8;                        // gears
        car[25] = 18;                       // actual compound: C3
        car[26] = 17;                       // visual compound: medium
        return data;
    }

    private byte[] SessionHistory()
    {
        const int lapStride = 14;
        var data = Packet(11, HeaderSize + 7 + 100 * lapStride + 8 * 3);
        var body = data.AsSpan(HeaderSize);
        body[0] = 0;                        // car index
        body[1] = (byte)Math.Min(100, _done.Count + 1);
        body[2] = 1;                        // tyre stints
        if (_done.Count > 0)
        {
            var best = _done.MinBy(l => l.TimeMs)!.Number;
            body[3] = body[4] = body[5] = body[6] = (byte)best;
        }
        foreach (var lap in _done.Take(100))
        {
            var entry = body.Slice(7 + (lap.Number - 1) * lapStride, lapStride);
            var sector3 = lap.TimeMs - lap.Sector1Ms - lap.Sector2Ms;
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)lap.TimeMs);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[4..], (ushort)(lap.Sector1Ms % 60000));
            entry[6] = (byte)(lap.Sector1Ms / 60000);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[7..], (ushort)(lap.Sector2Ms % 60000));
            entry[9] = (byte)(lap.Sector2Ms / 60000);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[10..], (ushort)(sector3 % 60000));
            entry[12] = (byte)(sector3 / 60000);
            entry[13] = 0x0F;               // lap and sectors valid
        }
        return data;
    }

    private byte[] FinalClassification()
    {
        const int stride = 46;
        var data = Packet(8, HeaderSize + 1 + MaxCars * stride);
        data[HeaderSize] = 1;
        var car = data.AsSpan(HeaderSize + 1, stride);
        car[0] = 1;                         // position
        car[1] = (byte)_done.Count;
        car[2] = 1;                         // grid position
        car[5] = 3;                         // result status: finished
        if (_done.Count > 0)
            BinaryPrimitives.WriteUInt32LittleEndian(car[7..], (uint)_done.Min(l => l.TimeMs));
        return data;
    }
}
