using System.Diagnostics;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>
/// Keeps one <see cref="SessionLifecycleStore"/> read lease per active analysis session.
/// An acquisition that fails simply stays unheld and is tried again on the next refresh.
/// </summary>
internal sealed class AnalysisSessionLeases
{
    private readonly SessionLifecycleStore _store;
    private readonly Func<IEnumerable<Guid>> _activeIds;
    private readonly Dictionary<Guid, IDisposable> _held = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AnalysisSessionLeases(SessionLifecycleStore store, Func<IEnumerable<Guid>> activeIds)
    {
        _store = store;
        _activeIds = activeIds;
    }

    /// <summary>Reconciles the held set against the current sessions; safe to call often.</summary>
    public async Task RefreshAsync()
    {
        // The gate serializes refreshes, so overlapping calls never release the same lease twice
        // or hit Dictionary.Add with an id already held.
        await _gate.WaitAsync();
        try
        {
            var wanted = _activeIds().ToHashSet();

            // Leases for sessions that are no longer active are released before new ones are
            // taken. ToList snapshots the keys because the loop removes from the dictionary.
            foreach (var id in _held.Keys.Except(wanted).ToList())
            {
                _held[id].Dispose();
                _held.Remove(id);
            }

            foreach (var id in wanted.Except(_held.Keys).ToList())
            {
                var lease = await _store.TryAcquireReadAsync(id);
                // A null lease leaves the id unheld, and the next refresh tries it again.
                if (lease is not null)
                    _held.Add(id, lease);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is traced. Leases acquired earlier in this pass stay
            // held.
            Trace.WriteLine("[analysis] session lease: " + ex.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
    }
}
