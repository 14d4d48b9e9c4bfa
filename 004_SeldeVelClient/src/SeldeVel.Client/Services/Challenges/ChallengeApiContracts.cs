/*
 * Async contracts for challenge features. They cover abandoning a challenge, reading an entry and
 * downloading its content, and moderation explanations, decisions, notices and appeals. They also
 * cover listing challenges and leaderboards and reading per-challenge Me and participation data.
 * Most calls return a ChallengeApiResult wrapper; abandon and download have their own result
 * types. Every method takes an optional cancellation token.
 */
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

public interface IChallengeAbandon
{
    /// <summary>
    /// Besides the challenge id, this takes an expected generation number and an idempotency key,
    /// which marks retries of one request.
    /// </summary>
    Task<ChallengeAbandonOutcome> AbandonAsync(
        Guid challengeId,
        long expectedGeneration,
        string idempotencyKey,
        CancellationToken cancellationToken = default);
}

public interface IChallengeEntryReads
{
    Task<ChallengeApiResult<EntryDetailDto>> EntryDetailAsync(
        Guid challengeId,
        Guid entryVersionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Content at contentPath is streamed into a destination that the caller supplies. maxBytes is
    /// passed in as the size limit.
    /// </summary>
    Task<ChallengeDownloadResult> DownloadAsync(
        string contentPath,
        long maxBytes,
        Stream destination,
        CancellationToken cancellationToken = default);
}

public interface IChallengeModerationApi
{
    Task<ChallengeApiResult<ChallengeExplanationView>> ExplanationAsync(
        Guid requestId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ChallengeExplanationView>> ReplyExplanationAsync(
        Guid requestId,
        string explanation,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ChallengeDecisionView>> DecisionAsync(
        Guid decisionId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ChallengeNoticeView>> NoticeAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Appeal is the only moderation call that carries an idempotency key. The others take an id,
    /// and replies also take explanation text.
    /// </summary>
    Task<ChallengeApiResult<ChallengeAppealReceipt>> AppealAsync(
        Guid decisionId,
        string explanation,
        string idempotencyKey,
        CancellationToken cancellationToken = default);
}

public interface IChallengeReads
{
    /// <summary>
    /// Section is required, while the query, cursor and limit may each be null.
    /// </summary>
    Task<ChallengeApiResult<ChallengePageDto>> ListAsync(
        string section,
        string? query,
        string? cursor,
        int? limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Leaderboard paging mirrors ListAsync but takes a nickname filter where ListAsync takes a
    /// query.
    /// </summary>
    Task<ChallengeApiResult<LeaderboardPageDto>> LeaderboardAsync(
        Guid challengeId,
        string? cursor,
        string? nicknameQuery,
        int? limit,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ChallengeMeDto>> MeAsync(
        Guid challengeId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<ChallengeParticipationPayloadDto>> ParticipationContextAsync(
        Guid challengeId,
        CancellationToken cancellationToken = default);
}
