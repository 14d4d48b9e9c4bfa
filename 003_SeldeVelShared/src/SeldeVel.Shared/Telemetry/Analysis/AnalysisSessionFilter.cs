/*
 * Filters session summaries. Simulator, car and track must match exactly after trimming, ignoring
 * case, and simulator ids are mapped to catalog ids before comparing. The free-text search must
 * appear in car, track, session type, simulator id or display name, ignoring case and diacritics.
 * Blank fields apply no condition.
 */
using System.Globalization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed record AnalysisSessionFilter(string Search = "", string SimulatorId = "", string CarModel = "", string TrackName = "")
{
    /// <summary>
    /// Gives zero for an all-default filter, because only non-blank fields are counted.
    /// </summary>
    public int Count => new[] { Search, SimulatorId, CarModel, TrackName }.Count(value => !string.IsNullOrWhiteSpace(value));

    public bool Matches(SessionSummaryDto session)
    {
        bool Exact(string filter, string value) => string.IsNullOrWhiteSpace(filter) || string.Equals(filter.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase);
        if (!Exact(SimulatorIdMap.ToCatalogId(SimulatorId), SimulatorIdMap.ToCatalogId(session.SimulatorId)) || !Exact(CarModel, session.CarModel) || !Exact(TrackName, session.TrackName))
            return false;
        var search = Search.Trim();
        return search.Length == 0 || new[] { session.CarModel, session.TrackName, session.SessionType, session.SimulatorId, SimulatorIdMap.ToDisplayName(session.SimulatorId) }
            .Any(value => CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }
}
public sealed record AnalysisSessionPage(IReadOnlyList<SessionSummaryDto> Sessions, bool HasNext);
