/*
 * Exposes the notification inbox and the pilot's e-mail communication preferences as thin calls on
 * the shared request helpers. Each method builds a route, and a body where one is needed, and
 * hands back the helper's result.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>The notification inbox and the e-mail communication preferences.</summary>
public sealed partial class ApiClient : INotificationApi
{
    /// <summary>
    /// The cursor, limit and unread filter all go through Query onto the inbox route.
    /// </summary>
    public Task<ChallengeApiResult<InboxPageModel>> InboxAsync(
        string? cursor, int? limit, bool unreadOnly, CancellationToken cancellationToken = default) =>
        CallAsync<InboxPageModel>(HttpMethod.Get,
            "/api/notifications" + Query(("cursor", cursor), ("limit", limit), ("unreadOnly", unreadOnly)),
            cancellationToken: cancellationToken);

    public async Task<NotificationOutcome> MarkReadAsync(Guid notificationId, CancellationToken cancellationToken = default)
    {
        // Marking read goes through SendAsync with no body, because only success and the error
        // code are used.
        var reply = await SendAsync(HttpMethod.Post, $"/api/notifications/{notificationId:D}/read", null, true, cancellationToken);
        // The code is kept only on failure, so a successful outcome always carries a null code.
        return new NotificationOutcome(reply.Success, reply.Success ? null : reply.Code);
    }

    public Task<ChallengeApiResult<CommunicationPreferencesDto>> CommunicationsAsync(CancellationToken cancellationToken = default) =>
        CallAsync<CommunicationPreferencesDto>(HttpMethod.Get, "/api/profile/communications", cancellationToken: cancellationToken);

    /// <summary>
    /// The PUT body carries both flags and the preferences version the caller last read.
    /// </summary>
    public Task<ChallengeApiResult<CommunicationPreferencesDto>> SaveCommunicationsAsync(
        bool newsletterEnabled, bool challengeInformationEnabled, long expectedVersion,
        CancellationToken cancellationToken = default) =>
        CallAsync<CommunicationPreferencesDto>(HttpMethod.Put, "/api/profile/communications",
            new { newsletterEnabled, challengeInformationEnabled, expectedVersion }, cancellationToken);
}
