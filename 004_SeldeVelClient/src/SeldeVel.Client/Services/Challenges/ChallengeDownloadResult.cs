namespace SeldeVel.Client.Services.Challenges;

/// <summary>Result of downloading one channel: its length, or a closed code.</summary>
public sealed record ChallengeDownloadResult(bool Ok, long Length = 0, string? Code = null);
