namespace SeldeVel.Client.Services;

/// <summary>
/// A backend answer: whether it succeeded, the data it carried and the error code it named
/// (e.g. NETWORK_ERROR, NOT_FOUND, UNAUTHENTICATED).
/// </summary>
public sealed record ChallengeApiResult<T>(bool Success, T? Data, string? Code);
