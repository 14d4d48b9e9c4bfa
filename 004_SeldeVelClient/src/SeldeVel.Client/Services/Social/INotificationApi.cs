/*
 * Notification inbox paging, marking a notification as read, and reading and saving communication
 * preferences. CurrentAccountId is nullable.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

public interface INotificationApi
{
    Guid? CurrentAccountId { get; }

    Task<ChallengeApiResult<InboxPageModel>> InboxAsync(
        string? cursor = null,
        int? limit = null,
        bool unreadOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marking as read returns a NotificationOutcome instead of the ChallengeApiResult wrapper used
    /// by the other calls.
    /// </summary>
    Task<NotificationOutcome> MarkReadAsync(
        Guid notificationId,
        CancellationToken cancellationToken = default);

    Task<ChallengeApiResult<CommunicationPreferencesDto>> CommunicationsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A save sends both flags together, plus the expected version, so each save carries the full
    /// preference set.
    /// </summary>
    Task<ChallengeApiResult<CommunicationPreferencesDto>> SaveCommunicationsAsync(
        bool newsletterEnabled,
        bool challengeInformationEnabled,
        long expectedVersion,
        CancellationToken cancellationToken = default);
}
