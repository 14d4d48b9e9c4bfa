/*
 * Filters saved laps and sorts them for display, and gathers the distinct values that fill the
 * filter choices. A null filter field places no constraint on that field. Simulator, car and track
 * must match exactly. Author matching ignores case. Apply filters first, then orders by the chosen
 * sort with a secondary key to break ties. The result is fixed as a list.
 */
namespace SeldeVel.Client.Services.Social;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record SavedLapFilter(
    string? SimulatorId = null,
    string? CarId = null,
    string? TrackLayoutKey = null,
    string? Author = null)
{
    /// <summary>
    /// With every field null, this filter matches every entry.
    /// </summary>
    public static readonly SavedLapFilter None = new();

    public IReadOnlyList<SavedLapEntry> Apply(
        IEnumerable<SavedLapEntry> entries,
        SavedLapSort sort = SavedLapSort.FastestFirst)
    {
        // String == is an ordinal, case-sensitive comparison, so "GT3" and "gt3" are different
        // cars, while author names match regardless of case.
        var filtered = entries.Where(entry =>
            (SimulatorId is null || entry.SimulatorId == SimulatorId) &&
            (CarId is null || entry.CarId == CarId) &&
            (TrackLayoutKey is null || entry.TrackLayoutKey == TrackLayoutKey) &&
            (Author is null || string.Equals(entry.AuthorName, Author, StringComparison.OrdinalIgnoreCase)));

        // Any sort value not listed falls to the default, fastest lap first with the earlier save
        // winning a tie.
        var ordered = sort switch
        {
            SavedLapSort.SlowestFirst => filtered.OrderByDescending(entry => entry.LapTimeMs)
                .ThenBy(entry => entry.SavedAtUtc),
            SavedLapSort.NewestSaved => filtered.OrderByDescending(entry => entry.SavedAtUtc)
                .ThenBy(entry => entry.LapTimeMs),
            SavedLapSort.OldestSaved => filtered.OrderBy(entry => entry.SavedAtUtc)
                .ThenBy(entry => entry.LapTimeMs),
            SavedLapSort.AuthorAz => filtered.OrderBy(entry => entry.AuthorName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.LapTimeMs),
            SavedLapSort.CarAz => filtered.OrderBy(entry => entry.CarId, StringComparer.Ordinal)
                .ThenBy(entry => entry.LapTimeMs),
            _ => filtered.OrderBy(entry => entry.LapTimeMs).ThenBy(entry => entry.SavedAtUtc)
        };

        // Materializing here runs the query once, so later changes to the source do not affect the
        // returned list.
        return ordered.ToList();
    }

    /// <summary>Distinct values found in the entries, for populating filter
    /// combo-boxes. Each list is sorted; blank authors are excluded.</summary>
    public static (IReadOnlyList<string> Simulators, IReadOnlyList<string> Cars,
        IReadOnlyList<string> Tracks, IReadOnlyList<string> Authors) Options(
        IEnumerable<SavedLapEntry> entries)
    {
        // Copying the entries to a list lets the four projections below read them without
        // enumerating the source four times.
        var all = entries.ToList();

        // Authors that differ only in case collapse to the first spelling met, matching Apply's
        // case-insensitive author test; the other lists use the default string ordering.
        return (
            all.Select(entry => entry.SimulatorId).Distinct().Order().ToList(),
            all.Select(entry => entry.CarId).Distinct().Order().ToList(),
            all.Select(entry => entry.TrackLayoutKey).Distinct().Order().ToList(),
            all.Select(entry => entry.AuthorName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList());
    }
}
