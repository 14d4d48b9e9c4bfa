/*
 * Fetches recent sessions from the API and derives per-catalog recency and activity lists from
 * them, sorting newest first on the client.
 */
using System.Collections.Generic;
using SeldeVel.Client.Services;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Launcher
{
    public sealed class SessionRecencyService
    {
        private readonly ApiClient _api;

        public SessionRecencyService(ApiClient api)
        {
            _api = api;
        }

        /// <summary>
        /// Always requests page 1 with at least 50 entries, and with take above 50 the page size
        /// grows to match. It sorts before Take, so the newest sessions on that page are the ones
        /// kept.
        /// </summary>
        public async Task<IReadOnlyList<SessionSummaryDto>> GetRecentSessionsAsync(int take = 50)
        {
            // El backend no garantiza orden por fecha de comienzo de la sesion: se ordena en cliente.
            List<SessionSummaryDto>? list = await _api.GetSessionsAsync(
                page: 1,
                pageSize: Math.Max(take, 50));

            // A null or empty response yields an empty list, never null.
            if (list is null || list.Count == 0) return Array.Empty<SessionSummaryDto>();
            return list.OrderByDescending(s => s.StartedAt).Take(take).ToList();
        }

        /// <summary>
        /// Maps each catalog id, compared case-insensitively, to its latest start time among the
        /// 100 newest sessions. When several simulator ids map to one catalog id, the later date is
        /// kept.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, DateTime>> GetLastSessionByCatalogAsync()
        {
            var recent = await GetRecentSessionsAsync(take: 100);
            var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in recent)
            {
                var catalogId = SimulatorIdMap.ToCatalogId(s.SimulatorId);
                if (!map.TryGetValue(catalogId, out var existing) || s.StartedAt > existing)
                    map[catalogId] = s.StartedAt;
            }
            return map;
        }

        public async Task<IReadOnlyList<SessionSummaryDto>> GetActivityAsync(int take = 3)
        {
            // The result is the newest take sessions, three by default.
            var recent = await GetRecentSessionsAsync(Math.Max(take, 10));
            return recent.Take(take).ToList();
        }
    }
}
