/*
 * Implements ApiClient's challenge interfaces as thin wrappers over the shared CallAsync and
 * SendAsync helpers. Each method builds a route from GUIDs formatted as "D", plus optional query
 * pairs. Reads return a ChallengeApiResult holding the expected DTO. Reports and abandon call
 * SendAsync directly and map the reply into their own outcome records. Reports, abandon, appeals
 * and attempt requests send an idempotency key; explanation replies and preflight reports do not.
 */
using System.Text.Json;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>Challenges: lists, leaderboards, the pilot's own standing, entries, reports, abandon, moderation and the attempt start.</summary>
public sealed partial class ApiClient :
    IChallengeReads, IChallengeEntryReads, IChallengeReports, IChallengeAbandon, IChallengeModerationApi
{
    /// <summary>
    /// The section is always passed to Query. The search text goes out as "q", and cursor and limit
    /// go alongside it.
    /// </summary>
    public Task<ChallengeApiResult<ChallengePageDto>> ListAsync(
        string section, string? query, string? cursor, int? limit, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengePageDto>(HttpMethod.Get,
            "/api/challenges" + Query(("section", section), ("q", query), ("cursor", cursor), ("limit", limit)),
            cancellationToken: cancellationToken);

    /// <summary>
    /// The leaderboard is read by cursor and can be narrowed by a nickname search, which is sent as
    /// the "nickname" parameter.
    /// </summary>
    public Task<ChallengeApiResult<LeaderboardPageDto>> LeaderboardAsync(
        Guid challengeId, string? cursor, string? nicknameQuery, int? limit, CancellationToken cancellationToken = default) =>
        CallAsync<LeaderboardPageDto>(HttpMethod.Get,
            $"/api/challenges/{challengeId:D}/leaderboard" + Query(("cursor", cursor), ("nickname", nicknameQuery), ("limit", limit)),
            cancellationToken: cancellationToken);

    /// <summary>
    /// Reads the standing of the signed-in pilot on one challenge from the "/me" route.
    /// </summary>
    public Task<ChallengeApiResult<ChallengeMeDto>> MeAsync(Guid challengeId, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeMeDto>(HttpMethod.Get, $"/api/challenges/{challengeId:D}/me", cancellationToken: cancellationToken);

    public Task<ChallengeApiResult<ChallengeParticipationPayloadDto>> ParticipationContextAsync(
        Guid challengeId, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeParticipationPayloadDto>(HttpMethod.Get, $"/api/challenges/{challengeId:D}/participation",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Both the challenge id and the entry version id are placed in the route, so an entry is
    /// always read within its challenge.
    /// </summary>
    public Task<ChallengeApiResult<EntryDetailDto>> EntryDetailAsync(
        Guid challengeId, Guid entryVersionId, CancellationToken cancellationToken = default) =>
        CallAsync<EntryDetailDto>(HttpMethod.Get, $"/api/challenges/{challengeId:D}/entries/{entryVersionId:D}",
            cancellationToken: cancellationToken);

    /// <summary>
    /// This is an explicit interface implementation. Downloads are reachable only through
    /// IChallengeEntryReads and forward to the shared DownloadContentAsync, together with the byte
    /// limit and the destination stream.
    /// </summary>
    Task<ChallengeDownloadResult> IChallengeEntryReads.DownloadAsync(
        string contentPath, long maxBytes, Stream destination, CancellationToken cancellationToken) =>
        DownloadContentAsync(contentPath, maxBytes, destination, cancellationToken);

    /// <summary>
    /// Takes a complete report path instead of building one, so the caller chooses which resource
    /// is reported.
    /// </summary>
    public async Task<ChallengeReportOutcome> ReportAsync(
        string reportPath, string category, string explanation, string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync(HttpMethod.Post, reportPath, new { category, explanation }, true,
            cancellationToken, idempotencyKey: idempotencyKey);
        // On failure the retry-after delay is rounded up to whole seconds, so 1.2 s becomes 2. The
        // caller is therefore never told to wait less than the server asked.
        return reply.Success
            ? new ChallengeReportOutcome(true)
            : new ChallengeReportOutcome(false, reply.Code,
                reply.RetryAfter is { } retry ? (int)Math.Ceiling(retry.TotalSeconds) : null);
    }

    /// <summary>
    /// Sends the participant generation the caller last saw, as expectedGeneration, along with the
    /// idempotency key.
    /// </summary>
    public async Task<ChallengeAbandonOutcome> AbandonAsync(
        Guid challengeId, long expectedGeneration, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync(HttpMethod.Post, $"/api/challenges/{challengeId:D}/abandon",
            new { expectedGeneration }, true, cancellationToken, idempotencyKey: idempotencyKey);
        // participantGeneration is read whenever the reply body is an object holding an integer,
        // on success and failure alike. A failed call can therefore still report the current
        // generation.
        long? generation = reply.Data is { ValueKind: JsonValueKind.Object } data
                           && data.TryGetProperty("participantGeneration", out var value)
                           && value.TryGetInt64(out var parsed)
            ? parsed
            : null;
        // The error code is kept only on failure.
        return new ChallengeAbandonOutcome(reply.Success, reply.Success ? null : reply.Code, generation);
    }

    public Task<ChallengeApiResult<ChallengeExplanationView>> ExplanationAsync(
        Guid requestId, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeExplanationView>(HttpMethod.Get, $"/api/challenges/explanations/{requestId:D}",
            cancellationToken: cancellationToken);

    /// <summary>
    /// The explanation text is posted as a JSON object body with a single explanation property.
    /// </summary>
    public Task<ChallengeApiResult<ChallengeExplanationView>> ReplyExplanationAsync(
        Guid requestId, string explanation, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeExplanationView>(HttpMethod.Post, $"/api/challenges/explanations/{requestId:D}/reply",
            new { explanation }, cancellationToken);

    public Task<ChallengeApiResult<ChallengeDecisionView>> DecisionAsync(
        Guid decisionId, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeDecisionView>(HttpMethod.Get, $"/api/challenges/decisions/{decisionId:D}",
            cancellationToken: cancellationToken);

    public Task<ChallengeApiResult<ChallengeNoticeView>> NoticeAsync(
        Guid notificationId, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeNoticeView>(HttpMethod.Get, $"/api/challenges/notices/{notificationId:D}",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Appeals post the explanation in the same way, and also pass the caller's idempotency key.
    /// </summary>
    public Task<ChallengeApiResult<ChallengeAppealReceipt>> AppealAsync(
        Guid decisionId, string explanation, string idempotencyKey, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengeAppealReceipt>(HttpMethod.Post, $"/api/challenges/decisions/{decisionId:D}/appeal",
            new { explanation }, cancellationToken, idempotencyKey: idempotencyKey);

    /// <summary>Asks for a competitive attempt on a challenge: the authorization the Agent will run it under.</summary>
    public Task<ChallengeApiResult<AttemptAuthorizationDto>> RequestChallengeAttemptAsync(
        Guid challengeId, ChallengeAttemptRequestDto request, CancellationToken cancellationToken = default) =>
        CallAsync<AttemptAuthorizationDto>(HttpMethod.Post, $"/api/challenges/{challengeId:D}/attempts", request,
            cancellationToken, idempotencyKey: request.ClientRequestId.ToString("D"));

    /// <summary>Sends the attempt's preflight report; LAUNCH_ALLOWED lets the game start.</summary>
    public Task<ChallengeApiResult<ChallengePreflightAcknowledgementDto>> SubmitChallengePreflightAsync(
        Guid attemptId, ChallengePreflightReportDto report, CancellationToken cancellationToken = default) =>
        CallAsync<ChallengePreflightAcknowledgementDto>(HttpMethod.Post, $"/api/attempts/{attemptId:D}/preflight", report,
            cancellationToken);
}
