namespace SeldeVel.Client.Services;

/// <summary>Tickets for overlapping refreshes: only the latest one begun may publish its result.</summary>
public sealed class LatestWinsGate
{
    private int _latest;

    public int Begin() => Interlocked.Increment(ref _latest);

    public bool IsLatest(int ticket) => Volatile.Read(ref _latest) == ticket;
}
