/*
 * Pages through the session catalog, opening each session's detail and matching its laps against
 * the wanted lap ids, whose values are the share times. The scan ends when every wanted lap is
 * found, `maxSessions` sessions are examined, or the catalog runs out; the matches come back in no
 * set order.
 */
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

// Rebuilds the context of the shared laps from the full local catalog: each lap is found by its deterministic
// identity, and the minimum memo is built so the lap stays visible without loading its telemetry.
public static class SharedLapMemoRecovery
{
    /// <summary>
    /// Also the end-of-catalog test: a page with fewer sessions than this is treated as the last.
    /// </summary>
    public const int PageSize = 50;

    public static async Task<IReadOnlyList<SharedLapMemo>> RecoverAsync(
        ISessionCatalog catalog,
        IReadOnlyDictionary<Guid, DateTimeOffset> wanted,
        int maxSessions = 300,
        CancellationToken cancellationToken = default)
    {
        var recovered = new Dictionary<Guid, SharedLapMemo>();
        if (wanted.Count == 0) return Array.Empty<SharedLapMemo>();

        var examined = 0;
        // With `maxSessions` 300 and 50 per page, at most six full pages are examined.
        for (var page = 1; examined < maxSessions && recovered.Count < wanted.Count; page++)
        {
            var sessions = await catalog.ListAsync(page, PageSize, cancellationToken).ConfigureAwait(false);
            if (sessions is null || sessions.Count == 0) break;

            foreach (var session in sessions)
            {
                if (examined >= maxSessions || recovered.Count >= wanted.Count) break;
                // Skipped sessions (unrecognised simulator or no laps) do not count toward
                // `maxSessions`.
                if (SocialLapSourceBuilder.CatalogSimulator(session.SimulatorId) is null || session.TotalLaps <= 0) continue;
                examined++;

                var detail = await catalog.DetailAsync(session.Id, cancellationToken).ConfigureAwait(false);
                if (detail is null) continue;

                foreach (var lap in detail.Laps)
                {
                    var id = SocialLapExporter.LapSourceId(detail.Id, lap.SequenceIndex, lap.LapNumber);
                    // Laps not wanted, or already recovered from an earlier session, are ignored,
                    // so the first match wins.
                    if (!wanted.TryGetValue(id, out var sharedAtUtc) || recovered.ContainsKey(id)) continue;
                    // `SetupIncluded` is always recorded as false here, and the share time is
                    // taken from `wanted`.
                    recovered[id] = new SharedLapMemo(
                        id,
                        detail.Id,
                        lap.SequenceIndex,
                        lap.LapNumber,
                        lap.LapTimeMs,
                        detail.CarModel,
                        detail.TrackName,
                        detail.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                        detail.Capture?.CaptureProfile ?? string.Empty,
                        false,
                        sharedAtUtc);
                }
            }

            if (sessions.Count < PageSize) break;
        }

        return recovered.Values.ToArray();
    }
}
