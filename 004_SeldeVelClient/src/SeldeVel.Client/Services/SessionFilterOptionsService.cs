using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>
/// The session filter choices (session types, cars, tracks) over all sessions or over one
/// simulator's, read from the service once per simulator and kept for the screen's lifetime.
/// </summary>
public sealed class SessionFilterOptionsService
{
    private readonly ApiClient _api;
    private readonly Dictionary<string, SessionFiltersDto> _bySimulator = new(StringComparer.OrdinalIgnoreCase);

    public SessionFilterOptionsService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>The choices for <paramref name="simulatorId"/> ("" = every simulator); null when the service cannot answer.</summary>
    public async Task<SessionFiltersDto?> GetAsync(string simulatorId, CancellationToken ct)
    {
        var key = simulatorId ?? "";
        if (_bySimulator.TryGetValue(key, out var known)) return known;
        var options = await _api.GetSessionFiltersAsync(key.Length == 0 ? null : key, ct);
        if (options is not null) _bySimulator[key] = options;
        return options;
    }

    /// <summary>Forgets what was read and starts again from the unscoped choices just read.</summary>
    public void Reset(SessionFiltersDto all)
    {
        _bySimulator.Clear();
        _bySimulator[""] = all;
    }
}
