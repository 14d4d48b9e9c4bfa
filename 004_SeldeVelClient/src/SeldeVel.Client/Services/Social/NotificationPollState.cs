namespace SeldeVel.Client.Services.Social;

/// <summary>The inbox poll's last outcome; it picks the next delay (<see cref="NotificationService.NextDelay"/>).</summary>
public enum NotificationPollState
{
    Ok,
    Backoff,
    Unavailable,
    SignedOut
}
