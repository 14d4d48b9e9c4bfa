namespace SeldeVel.Client.Services.Cleanup;

/// <summary>
/// The account and service origin a manual cleanup applies to.
/// </summary>
public readonly record struct CleanupScope(Guid AccountId, string ServiceOrigin)
{
    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens, and the bar separates the account
    /// from the origin.
    /// </summary>
    public string Key => $"{AccountId:N}|{ServiceOrigin}";
}

/// <summary>
/// A server answer classified for cleanup use: the status plus whatever data, code,
/// server date and retry delay the response carried.
/// </summary>
public sealed record CleanupApiResult<T>(
    CleanupApiStatus Status,
    T? Data = default,
    string? Code = null,
    DateTime? ServerDateUtc = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Ok, Accepted and NoContent count as success. Data can still be default, for example with
    /// NoContent.
    /// </summary>
    public bool Succeeded => Status is CleanupApiStatus.Ok or CleanupApiStatus.Accepted or CleanupApiStatus.NoContent;
}

/// <summary>
/// The cleanup inventory page cursor: the digest the pages belong to, the next page
/// awaiting fetch, when it started and the policy revision it applies to.
/// </summary>
public sealed record InventoryProgress(
    Guid Id,
    string Digest,
    int NextPage,
    DateTime StartedAtUtc,
    long PolicyRevision);
