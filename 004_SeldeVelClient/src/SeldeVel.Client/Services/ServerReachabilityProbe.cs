namespace SeldeVel.Client.Services;

/// <summary>Whether a backend origin answers HTTP at all (any status counts as reachable).</summary>
public sealed class ServerReachabilityProbe
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public async Task<bool> IsReachableAsync(string origin)
    {
        try
        {
            using var response = await Http.GetAsync(origin.TrimEnd('/') + "/", HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
    }
}
