using System.Collections.Generic;
using System.Linq;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Follows every rival car of the LMu grid across laps, building per-lap
/// timing and a spline-placed speed trace.
///
/// <para>
/// Laps are closed and opened synchronously inside <see cref="Observe"/>, and
/// cars retired on slot reuse are kept in <see cref="Retired"/>.
/// </para>
/// </summary>
internal sealed class LmuRivalBook
{
    private readonly Dictionary<string, CarState> _cars = new(System.StringComparer.Ordinal);
    private readonly Dictionary<int, string> _slotIdentity = new();
    private readonly List<SessionParticipantDto> _retired = new();

    /// <summary>Participants retired when their slot was taken by another car.</summary>
    public IReadOnlyList<SessionParticipantDto> Retired => _retired;

    /// <summary>
    /// When a slot shows a new car identity, the previous car's book is
    /// removed and its participant row returned in <paramref name="retired"/>
    /// (and kept in <see cref="Retired"/>).
    /// </summary>
    public bool TakeReusedSlot(LmuFieldCar car, out SessionParticipantDto retired)
    {
        retired = null;
        // The identity is the trimmed name and file joined by a newline, with null treated as
        // empty.
        var identity = Identity(car.Name, car.VehFilename);
        // A slot's first sighting only records the identity. Only a changed identity retires a
        // book.
        if (_slotIdentity.TryGetValue(car.Slot, out var seenIdentity) &&
            seenIdentity != identity)
        {
            // The slot takes the new identity even when the old one had no book, as happens with
            // the player car; that case returns false.
            _slotIdentity[car.Slot] = identity;
            if (!_cars.Remove(seenIdentity, out var departed)) return false;
            retired = departed.ToParticipant();
            _retired.Add(retired);
            return true;
        }
        _slotIdentity[car.Slot] = identity;
        return false;
    }

    /// <summary>Records one track-state frame's rivals, closing any lap a reading just rolled past.</summary>
    public void Observe(TelemetryFrame frame, System.Guid sessionId)
    {
        var field = frame.Lmu?.Field;
        if (field == null) return;
        foreach (var car in field)
        {
            if (car.IsPlayer) continue;
            var identity = Identity(car.Name, car.VehFilename);
            if (!_cars.TryGetValue(identity, out var state))
            {
                state = new CarState(car);
                _cars[identity] = state;
            }
            state.Observe(car, sessionId);
        }
    }

    /// <summary>Merges observed laps into the publish field, matching exact roster identity first.</summary>
    public void MergeInto(Dictionary<int, SessionParticipantDto> field)
    {
        // Rivals with no identity or slot match are left out of the field but keep their book. If
        // two books resolve to one participant, the one enumerated last overwrites it.
        foreach (var state in _cars.Values)
        {
            SessionParticipantDto match = null;
            var identity = Identity(state.Name, state.VehFilename);
            foreach (var participant in field.Values)
            {
                if (!participant.IsPlayer &&
                    Identity(participant.Name, participant.VehFilename) == identity)
                {
                    match = participant;
                    break;
                }
            }
            if (match == null)
            {
                // No identity match: fall back to the car's slot.
                foreach (var participant in field.Values)
                {
                    if (!participant.IsPlayer && participant.CarIndex == state.Slot)
                    {
                        match = participant;
                        break;
                    }
                }
            }
            if (match == null) continue;
            match.VehFilename = state.VehFilename;
            // This is a copy, so laps closed later do not appear in an already published row. No
            // laps gives null.
            match.LmuLaps = state.Laps.Count > 0 ? new List<LmuRivalLap>(state.Laps) : null;
        }
    }

    private static string Identity(string name, string filename) =>
        (name ?? string.Empty).Trim() + "\n" + (filename ?? string.Empty).Trim();

    /// <summary>One rival car's session-long lap book.</summary>
    private sealed class CarState
    {
        private readonly List<LmuRivalTracePoint> _trace = new();
        private int _lastPublishedMs;
        private bool _sawInvalid;
        private bool _countedTime;
        private bool _open;
        private float _veStart;
        private float _lastDistance = -1f;
        private int _lapsCompleted = -1;

        public int Slot { get; private set; }
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Car { get; private set; }
        public string VehFilename { get; private set; }
        public string Folder { get; private set; }
        public List<LmuRivalLap> Laps { get; } = new();

        public CarState(LmuFieldCar car)
        {
            Folder = LmuLapStore.RivalFolder(car.Name, car.VehFilename);
            this.Name = car.Name;
            this.Car = car.Car;
            this.VehFilename = car.VehFilename;
            Slot = car.Slot;
            Id = car.Id;
            // Seeded with the time already showing when the book opens, so that time does not
            // close a lap on the next reading.
            _lastPublishedMs = car.LastLapTimeMs;
            Begin(car);
        }

        public void Observe(LmuFieldCar car, System.Guid sessionId)
        {
            Slot = car.Slot;
            Id = car.Id;
            if (car.Name.Length > 0) this.Name = car.Name;
            if (car.Car.Length > 0) this.Car = car.Car;
            if (car.VehFilename.Length > 0) this.VehFilename = car.VehFilename;

            // A lap closes when LapsCompleted rises, for example from 3 to 4. It never closes on
            // the first reading, where _lapsCompleted is still -1.
            var lapComplete = car.LapsCompleted > _lapsCompleted && _lapsCompleted >= 0;
            // A new LastLapTimeMs closes a lap only while the lap is open and has
            // samples, so a stale or repeated time does not re-record laps.
            var newLapTime = car.LastLapTimeMs > 0 &&
                             car.LastLapTimeMs != _lastPublishedMs &&
                             _open && _trace.Count > 0;
            // Close and Begin run before the flags and Sample. The reading that ends one lap
            // therefore opens the next with its own flags and first trace point.
            if (lapComplete || newLapTime)
            {
                Close(car, sessionId);
                Begin(car);
            }

            if (car.LapInvalidated) _sawInvalid = true;
            if (car.CountLapFlag == 2) _countedTime = true;
            Sample(car);

            // This value never decreases, so a lower LapsCompleted reading cannot reopen a closed
            // lap.
            if (car.LapsCompleted > _lapsCompleted) _lapsCompleted = car.LapsCompleted;
        }

        public SessionParticipantDto ToParticipant() => new()
        {
            CarIndex = Slot,
            CarId = Id,
            Name = Name,
            CarModel = Car,
            VehFilename = VehFilename,
            IsPlayer = false,
            LmuLaps = Laps.Count > 0 ? new List<LmuRivalLap>(Laps) : null
        };

        private void Begin(LmuFieldCar car)
        {
            _open = true;
            // A lap already underway when the book opens starts from the flags
            // and virtual energy of the reading in hand.
            _sawInvalid = car.LapInvalidated;
            _countedTime = car.CountLapFlag == 2;
            _veStart = car.VirtualEnergy;
            _trace.Clear();
            _lastDistance = -1f;
        }

        private void Close(LmuFieldCar car, System.Guid sessionId)
        {
            // When the game reports no completed laps, the lap is numbered from the book's own
            // count.
            var lapNumber = car.LapsCompleted > 0 ? car.LapsCompleted : Laps.Count + 1;
            var s1 = car.LastS1Ms;
            var s2 = car.LastS2Ms;
            var total = car.LastLapTimeMs;
            // For example, a total of 95000 with S1 30000 and S2 35000 gives S3 30000. S3 is 0 if
            // either sector is missing or the two sectors do not sum to less than the total.
            var s3 = s1 > 0 && s2 > 0 && total > s1 + s2 ? total - s1 - s2 : 0;
            Laps.Add(new LmuRivalLap
            {
                LapNumber = lapNumber,
                LapTimeMs = total,
                S1Ms = s1, S2Ms = s2, S3Ms = s3,
                IsValid = !_sawInvalid && _countedTime,
                VirtualEnergyAtStart = _veStart,
                VirtualEnergyConsumed = _veStart - car.VirtualEnergy,
                VirtualEnergyRemaining = car.VirtualEnergy
            });
            if (total > 0) _lastPublishedMs = total;

            // The writer gets its own copy, independent of _trace, which the next lap reuses.
            var trace = _trace.ToList();
            _trace.Clear();
            _open = false;
            // Spline placement runs once over the finished lap rather than per sample.
            PlaceAlongSpline(trace);
            // Recomputed because the name or file may have been filled in by readings after the
            // book opened.
            Folder = LmuLapStore.RivalFolder(Name, VehFilename);
            if (trace.Count > 0)
                LmuLapStore.WriteRivalLapAsync(sessionId, Folder, lapNumber, trace);
        }

        private void Sample(LmuFieldCar car)
        {
            var distance = car.LapDistanceMeters;
            if (distance < 1f) return; // lap-distance reset around start/finish
            // A parked car: speed and pedal inputs all near zero.
            if (car.SpeedKmh < 2f && car.Throttle < 0.02f && car.Brake < 0.02f) return;
            // A drop of more than 80 m after passing 80 m discards the trace. For example, 500 m
            // followed by 400 m clears it.
            if (_lastDistance > 80f && distance + 80f < _lastDistance)
            {
                _trace.Clear(); // re-projection jump, not a lap
                _lastDistance = -1f;
            }
            if (_trace.Count > 0)
            {
                var last = _trace[^1];
                // Readings within 0.05 m with unchanged inputs and speed are treated as repeats.
                // Clutch and virtual energy are not compared.
                if (SameReading(last, car, distance)) return;
            }
            _trace.Add(new LmuRivalTracePoint
            {
                DistanceMeters = distance,
                SpeedKmh = car.SpeedKmh,
                CurrentLapTimeMs = car.CurrentLapTimeMs,
                Gear = car.Gear,
                HasGear = car.HasGear,
                Throttle = car.Throttle,
                Brake = car.Brake,
                Clutch = car.Clutch,
                Steering = car.Steering,
                VirtualEnergy = car.VirtualEnergy
            });
            _lastDistance = distance;
        }

        /// <summary>
        /// Rebuilds distance and lap time over the scoring-spline placement by
        /// running the trace through <see cref="SplineDistance.SpreadScoringPlateaus"/>.
        /// </summary>
        private static void PlaceAlongSpline(List<LmuRivalTracePoint> points)
        {
            // Traces with fewer than 3 points keep their sampled distances.
            if (points.Count < 3) return;
            var reconstruction = new List<TelemetryFrameSlim>(points.Count);
            foreach (var p in points)
            {
                reconstruction.Add(new TelemetryFrameSlim
                {
                    DistanceMeters = p.DistanceMeters,
                    SpeedKmh = p.SpeedKmh,
                    CurrentLapTimeMs = p.CurrentLapTimeMs,
                    Timestamp = new System.DateTime(
                        (System.Math.Max(0, p.CurrentLapTimeMs)) * 10_000L,
                        System.DateTimeKind.Utc)
                });
            }
            SplineDistance.SpreadScoringPlateaus(reconstruction);
            for (var i = 0; i < points.Count; i++)
            {
                // Only distance and lap time are copied back, and speed stays as sampled.
                points[i].DistanceMeters = reconstruction[i].DistanceMeters;
                points[i].CurrentLapTimeMs = reconstruction[i].CurrentLapTimeMs;
            }
        }

        private static bool SameReading(LmuRivalTracePoint last, LmuFieldCar car, float distance)
        {
            if (System.Math.Abs(distance - last.DistanceMeters) > 0.05f) return false;
            return System.Math.Abs(car.Throttle - last.Throttle) < 0.002f &&
                   System.Math.Abs(car.Brake - last.Brake) < 0.002f &&
                   System.Math.Abs(car.Steering - last.Steering) < 0.002f &&
                   car.Gear == last.Gear &&
                   System.Math.Abs(car.SpeedKmh - last.SpeedKmh) < 0.4f;
        }
    }
}
