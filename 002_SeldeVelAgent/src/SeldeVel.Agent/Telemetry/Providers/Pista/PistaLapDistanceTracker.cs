namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>A monotonic distance coordinate for one completed-lap epoch.</summary>
internal readonly record struct PistaLapCoordinate(
    float Meters,
    double UnwrappedNormalizedPosition,
    bool NewLap);

/// <summary>
/// Converts consecutive metadata-backed normalized positions into one finite
/// lap-epoch coordinate, using the engine's own completed-lap counter.
/// </summary>
internal sealed class PistaLapDistanceTracker
{
    private PistaResolvedIdentity _identity;
    private PistaPacket? _previous;
    private bool _synchronized;
    private int _winding;

    public PistaLapDistanceTracker(PistaResolvedIdentity identity)
    {
        _identity = identity;
    }

    internal void Reset()
    {
        _previous = null;
        _synchronized = false;
        _winding = 0;
    }

    /// <summary>
    /// Advances on accepted packets on track. A new lap re-synchronizes the
    /// winding count; every other gap is a distance discontinuity that ends
    /// the stint through the caller.
    /// </summary>
    internal bool TryAdvance(PistaPacket packet, out PistaLapCoordinate coordinate, out PistaDistanceFailure failure)
    {
        coordinate = default;
        failure = PistaDistanceFailure.SourceUnavailable;
        // Any unusable packet drops the base and the winding, so tracking restarts from the next
        // usable packet.
        if (packet.Status != PistaPacketStatus.Accepted || packet.InGarage
            || packet.NativeMode is { } mode && !mode.AllowsDriving
            || !packet.HasTrackCoordinate)
        {
            Reset();
            return false;
        }

        var track = _identity.Track;
        failure = PistaDistanceFailure.IdentityMismatch;
        // The track length must match the catalog exactly, with no tolerance. Any identity change
        // restarts tracking.
        if (packet.TrackName != track.DisplayName
            || packet.TrackConfiguration != track.Layout
            || packet.TrackLengthMeters != track.NominalLengthMeters
            || packet.VehicleName != _identity.VehicleName)
        {
            Reset();
            return false;
        }

        var previous = _previous;
        if (previous is null)
        {
            _previous = packet;
            failure = PistaDistanceFailure.AwaitingLapBoundary;
            return false;
        }

        // A repeated sample keeps the current base and the winding.
        if (packet.Sequence == previous.Sequence)
        {
            failure = PistaDistanceFailure.Duplicate;
            return false;
        }

        if (packet.Sequence - previous.Sequence != 1
            || packet.PublishedUtc <= previous.PublishedUtc
            || (long)packet.CompletedLaps - previous.CompletedLaps is < 0 or > 1)
        {
            // A skipped sample, a timestamp that did not move forward, or a
            // lap counter that went backwards or jumped by more than one: the
            // coordinates around the gap cannot be trusted to share one epoch.
            // Caller fails closed.
            Reset();
            // The packet after the gap becomes the new base, so the next contiguous sample can
            // advance.
            _previous = packet;
            failure = PistaDistanceFailure.Discontinuity;
            return false;
        }

        var newLap = packet.CompletedLaps == previous.CompletedLaps + 1;
        if (newLap)
        {
            // The winding is chosen so the unwrapped position is near zero at the line. For
            // example, with start/finish at 0.98 and position 0.01, Round(0.97) gives 1 and
            // unwrapped 0.03.
            _winding = (int)Math.Round(track.StartFinishNormalizedPosition - packet.NormalizedPosition, MidpointRounding.AwayFromZero);
            _synchronized = true;
        }
        else if (_synchronized)
        {
            // A jump of more than half a lap means the position wrapped. For example, 0.99 to 0.02
            // gives a step of -0.97 and one more winding.
            var step = packet.NormalizedPosition - previous.NormalizedPosition;
            if (step < -0.5f)
            {
                _winding++;
            }
            else if (step > 0.5f)
            {
                _winding--;
            }
        }

        _previous = packet;
        failure = PistaDistanceFailure.AwaitingLapBoundary;
        if (!_synchronized)
        {
            return false; // mid-lap first sample: record a base, emit nothing
        }

        // Continuing the example on a 5000 m track, 0.03 gives 150 m.
        var unwrapped = (double)packet.NormalizedPosition + _winding - track.StartFinishNormalizedPosition;
        coordinate = new PistaLapCoordinate(
            (float)(unwrapped * packet.TrackLengthMeters), unwrapped, newLap);
        failure = PistaDistanceFailure.None;
        return true;
    }
}
