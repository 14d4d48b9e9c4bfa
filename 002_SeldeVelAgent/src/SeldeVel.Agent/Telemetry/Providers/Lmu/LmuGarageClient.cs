/*
 * Polls LMU's local REST endpoints on a background loop and turns the replies into an
 * `LmuGarageSnapshot` that the telemetry provider reads without blocking. Each refresh makes four
 * GETs one after another. The raw garage JSON is kept in static, lock-guarded fields, so it
 * outlives any one client. The other three replies are parsed into a new snapshot. Every failure
 * is turned into null: a failed request, a non-success status, malformed JSON or a missing
 * property. The most recent good values are kept instead of being cleared.
 */
using System.Globalization;
using System.Text.Json;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Lmu;

/// <summary>
/// Reads LMU's local REST API (http://localhost:6397) while the game runs: the player's garage setup, the
/// repair-and-refuel screen, the pit-stop estimate and the weather forecast.
/// </summary>
public sealed class LmuGarageClient : IDisposable
{
    public const string DefaultBaseUrl = "http://localhost:6397";
    /// <summary>
    /// The pause after each refresh finishes. One cycle is this 5 s plus up to four requests of up
    /// to 2 s each, so at worst about 13 s.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Static, so the lock guards the garage fields across every client instance.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Static fields: they survive `Dispose` and a new connection, so the last garage JSON stays
    /// readable after the game is gone.
    /// </summary>
    private static string? _lastPlayerGarageJson;
    private static DateTime _lastPlayerGarageUtc;

    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    /// <summary>
    /// Written by the polling loop and read from the provider's thread. The whole snapshot is
    /// replaced, never changed in place, so a reader always sees one complete refresh.
    /// </summary>
    private volatile LmuGarageSnapshot? _snapshot;

    /// <summary>The player's garage setup as LMU last returned it, and when.</summary>
    public static string? LastPlayerGarageJson { get { lock (Gate) return _lastPlayerGarageJson; } }
    public static DateTime LastPlayerGarageUtc { get { lock (Gate) return _lastPlayerGarageUtc; } }

    public LmuGarageClient(string baseUrl = DefaultBaseUrl)
    {
        // A 2-second timeout per request, so a stalled game holds up a refresh for at most about 8
        // s.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(2) };
    }

    public LmuGarageSnapshot? Snapshot => _snapshot;

    /// <summary>
    /// `??=` means a second call keeps the loop already running instead of starting another.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // `GetAsync` swallows cancellation, so cancelling during a request only ends the
            // refresh early. The loop then exits through the delay or the while check.
            await RefreshAsync(token).ConfigureAwait(false);
            try { await Task.Delay(Interval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    internal async Task RefreshAsync(CancellationToken token)
    {
        var garage = await GetAsync("/rest/garage/getPlayerGarageData", token).ConfigureAwait(false);
        // A failed garage read leaves the previous JSON and its timestamp in place.
        if (garage is not null)
        {
            lock (Gate)
            {
                _lastPlayerGarageJson = garage;
                _lastPlayerGarageUtc = DateTime.UtcNow;
            }
        }

        // `/rest/garage/getPlayerGarageData` only feeds the static fields above. The snapshot is
        // built only from these three replies.
        var repair = await GetAsync("/rest/garage/UIScreen/RepairAndRefuel", token).ConfigureAwait(false);
        var estimate = await GetAsync("/rest/strategy/pitstop-estimate", token).ConfigureAwait(false);
        var weather = await GetAsync("/rest/sessions/weather", token).ConfigureAwait(false);
        // When all three fail, the old snapshot stays. When even one succeeds, it replaces the
        // snapshot, and the sections that failed become null.
        if (repair is null && estimate is null && weather is null) return;
        _snapshot = BuildSnapshot(repair, estimate, weather);
    }

    /// <summary>
    /// Each section is parsed on its own, so a missing or malformed reply only leaves its own
    /// properties null.
    /// </summary>
    internal static LmuGarageSnapshot BuildSnapshot(string? repairJson, string? estimateJson, string? weatherJson)
    {
        var snapshot = new LmuGarageSnapshot();
        using (var repair = Parse(repairJson))
        {
            if (repair?.RootElement is { ValueKind: JsonValueKind.Object } root)
            {
                if (root.TryGetProperty("wearables", out var wear) && wear.ValueKind == JsonValueKind.Object)
                {
                    if (wear.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object)
                        snapshot.AeroDamage = Number(body, "aero");
                    // Array positions 0 to 3 go into FL, FR, RL and RR in that order.
                    var brakes = Corners(wear, "brakes");
                    snapshot.BrakeWearFL = brakes[0]; snapshot.BrakeWearFR = brakes[1];
                    snapshot.BrakeWearRL = brakes[2]; snapshot.BrakeWearRR = brakes[3];
                    var suspension = Corners(wear, "suspension");
                    snapshot.SuspensionDamageFL = suspension[0]; snapshot.SuspensionDamageFR = suspension[1];
                    snapshot.SuspensionDamageRL = suspension[2]; snapshot.SuspensionDamageRR = suspension[3];
                }
                if (root.TryGetProperty("fuelInfo", out var fuel) && fuel.ValueKind == JsonValueKind.Object)
                    snapshot.MaxVirtualEnergy = Number(fuel, "maxVirtualEnergy");
            }
        }
        using (var estimate = Parse(estimateJson))
        {
            if (estimate?.RootElement is { ValueKind: JsonValueKind.Object } root)
            {
                // From the pit-stop estimate, `total` becomes the whole stop time and `damage`
                // becomes the repair time.
                snapshot.PitStopSeconds = Number(root, "total");
                snapshot.RepairSeconds = Number(root, "damage");
            }
        }
        using (var weather = Parse(weatherJson))
        {
            if (weather?.RootElement is { ValueKind: JsonValueKind.Object } root)
            {
                snapshot.ForecastPractice = Forecast(root, "PRACTICE");
                snapshot.ForecastQualify = Forecast(root, "QUALIFY");
                snapshot.ForecastRace = Forecast(root, "RACE");
            }
        }
        return snapshot;
    }

    // "START 22°C 10% → FINISH 19°C 60%": temperature and rain chance at each forecast node of a session.
    private static string? Forecast(JsonElement root, string session)
    {
        // A session key that is missing or not an object gives null for that forecast.
        if (!root.TryGetProperty(session, out var nodes) || nodes.ValueKind != JsonValueKind.Object) return null;
        var parts = new List<string>();
        // Nodes keep the order they have in the JSON. A node with only one of the two values shows
        // "—" for the other, for example "START 22°C —". The `:0` format rounds 21.6 to 22.
        foreach (var node in nodes.EnumerateObject())
        {
            if (node.Value.ValueKind != JsonValueKind.Object) continue;
            var temperature = Current(node.Value, "WNV_TEMPERATURE");
            var rain = Current(node.Value, "WNV_RAIN_CHANCE");
            if (temperature is null && rain is null) continue;
            parts.Add(string.Create(CultureInfo.InvariantCulture,
                $"{node.Name} {(temperature is { } t ? $"{t:0}°C" : "—")} {(rain is { } r ? $"{r:0}%" : "—")}"));
        }
        // Null instead of an empty string when no node had any value.
        return parts.Count == 0 ? null : string.Join(" → ", parts);
    }

    /// <summary>
    /// A value counts only when the named entry is an object holding a numeric `currentValue`.
    /// </summary>
    private static float? Current(JsonElement node, string name) =>
        node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? Number(value, "currentValue") : null;

    /// <summary>
    /// Always returns four slots. Missing or non-numeric entries stay null, and entries past the
    /// fourth are ignored.
    /// </summary>
    private static float?[] Corners(JsonElement parent, string name)
    {
        var result = new float?[4];
        if (!parent.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array) return result;
        var i = 0;
        foreach (var value in values.EnumerateArray())
        {
            if (i == 4) break;
            result[i++] = value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out var number) ? number : null;
        }
        return result;
    }

    /// <summary>
    /// Null when the property is missing, is not a JSON number, or does not parse as a float.
    /// </summary>
    private static float? Number(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out var number)
            ? number : null;

    /// <summary>
    /// Blank or malformed text gives null. `using` on a null document does nothing, so callers need
    /// no extra check.
    /// </summary>
    private static JsonDocument? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A non-success status gives null. `TaskCanceledException` covers both the 2 s timeout and
    /// cancellation, and `ObjectDisposedException` covers requests cut off by `Dispose`. Any other
    /// exception type is not caught here.
    /// </summary>
    private async Task<string?> GetAsync(string path, CancellationToken token)
    {
        try
        {
            using var response = await _http.GetAsync(path, token).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(token).ConfigureAwait(false) : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cancels first so the loop stops at its next delay or check. Requests still running against
    /// the disposed client end up in `GetAsync`'s null path.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _http.Dispose();
    }
}
