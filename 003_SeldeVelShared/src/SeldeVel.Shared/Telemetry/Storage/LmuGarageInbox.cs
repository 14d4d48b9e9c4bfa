namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>In-memory hand-off of freshly fetched garage setup pages to the recorder.
/// Holds at most 400 pending entries; the oldest are dropped first.</summary>
public static class LmuGarageInbox
{
    /// <summary>
    /// One lock guards both the cap check in Push and the snapshot-and-clear in Drain.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<(string Url, string Body)> Pending = new();

    public static void Push(IReadOnlyList<(string Url, string Body)> fresh)
    {
        lock (Gate)
        {
            foreach (var e in fresh)
            {
                // Cap pending entries rather than growing without bound.
                Pending.Enqueue(e);
                // The cap is checked after each enqueue, so a batch of 450 keeps only its last
                // 400.
                while (Pending.Count > 400)
                    Pending.Dequeue();
            }
        }
    }

    public static List<(string Url, string Body)> Drain()
    {
        lock (Gate)
        {
            if (Pending.Count == 0)
                return [];
            // Copy, then clear under the lock, so a Push during the caller's processing waits for
            // the next Drain.
            var list = Pending.ToList();
            Pending.Clear();
            return list;
        }
    }
}
