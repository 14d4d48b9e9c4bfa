using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>
/// Materialises only the requested Analysis page (at most <see cref="PageSize"/> rows). Summaries
/// are pulled one keyset-ordered batch at a time and classified through the exact submitted
/// <see cref="AnalysisSessionFilter"/>; traversal stops once the page begins and one lookahead row
/// have been observed, so ticking a filter for the first time never drains every telemetry session.
/// </summary>
public sealed class AnalysisSessionPageReader
{
    /// <summary>Window cards rendered and Lap Compare's version cap — both fit within one keyset batch.</summary>
    public const int PageSize = 10;
    /// <summary>Keyset batch size: five rendered pages, so the lookahead for "next page exists" rides along.</summary>
    public const int BatchSize = 50;

    private readonly AnalysisSessionFilter _filter;
    private readonly Func<int, int, AnalysisSessionFilter, CancellationToken, Task<List<SessionSummaryDto>>> _fetch;
    private readonly List<SessionSummaryDto> _matches = [];
    /// <summary>
    /// Ids already counted in earlier batches are skipped, so overlapping batches never duplicate a
    /// match.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    private int _nextBatch = 1;
    private bool _complete;

    public AnalysisSessionPageReader(AnalysisSessionFilter filter,
        Func<int, int, AnalysisSessionFilter, CancellationToken, Task<List<SessionSummaryDto>>> fetch)
    {
        _filter = filter;
        _fetch = fetch;
    }

    public async Task<AnalysisSessionPage> ReadAsync(int page, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);
        // checked makes a huge page number throw on overflow instead of wrapping to a negative
        // end.
        var end = checked(page * PageSize);
        // Fetch until one row past the page end has matched, so the "more pages" flag is known.
        // For page 2, end is 20 and batches load until 21 matches exist or history runs out.
        while (!_complete && _matches.Count <= end)
        {
            var batch = await _fetch(_nextBatch, BatchSize, _filter, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A null read is not end-of-history, so it surfaces as IOException instead of
            // silently ending the traversal.
            if (batch is null)
                throw new IOException("Session summaries are unavailable.");
            var added = 0;
            foreach (var summary in batch)
                if (_seen.Add(summary.Id))
                {
                    added++;
                    if (_filter.Matches(summary)) _matches.Add(summary);
                }
            _nextBatch++;
            // Stop on a short batch, or on a batch that adds no unseen ids, so a fetch that keeps
            // repeating rows cannot loop forever.
            _complete = batch.Count < BatchSize || added == 0;
        }
        // Matches accumulate across calls, so later pages reuse earlier batches. The Id tiebreak
        // keeps equal start times in a stable page order.
        var ordered = _matches.OrderByDescending(session => session.StartedAt).ThenBy(session => session.Id).ToArray();
        var skip = end - PageSize;
        return new AnalysisSessionPage(ordered.Skip(skip).Take(PageSize).ToArray(), ordered.Length > end);
    }
}
