/*
 * Deserializes inbox pages from JSON, computes poll delays with capped exponential backoff and
 * jitter, and keeps an in-memory inbox for whichever account is currently signed in.
 * NotificationService lets one poll run at a time, remembers which account its items belong to,
 * and clears them on sign-out or when the account changes during a request. RunAsync repeatedly
 * polls, asks NextDelay how long to wait given the resulting state, and then sleeps until that
 * delay ends or Wake is called. LoadMoreAsync appends the next page through the stored cursor, and
 * MarkReadAsync re-polls after a successful mutation.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Social;

public sealed record InboxPageModel
{
    [JsonPropertyName("items")] public required IReadOnlyList<InboxItemModel> Items { get; init; }
    /// <summary>
    /// A null cursor means there is no further page, and LoadMoreAsync then returns false.
    /// </summary>
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; init; }
}

public sealed record InboxItemModel
{
    [JsonPropertyName("id")] public required Guid Id { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("entityType")] public required string EntityType { get; init; }
    [JsonPropertyName("entityId")] public required string EntityId { get; init; }
    [JsonPropertyName("availableAtUtc")] public required DateTimeOffset AvailableAtUtc { get; init; }
    [JsonPropertyName("deadlineAtUtc")] public DateTimeOffset? DeadlineAtUtc { get; init; }
    [JsonPropertyName("deadlineExpired")] public bool DeadlineExpired { get; init; }
    [JsonPropertyName("readAtUtc")] public DateTimeOffset? ReadAtUtc { get; init; }
    /// <summary>
    /// Starts as an empty array, so Actions is not null when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("actions")] public IReadOnlyList<SeldeVel.Shared.DTOs.NotificationActionDto> Actions { get; init; } = Array.Empty<SeldeVel.Shared.DTOs.NotificationActionDto>();
    [JsonPropertyName("rowVersion")] public long RowVersion { get; init; }
}

public sealed record NotificationOutcome(bool Ok, string? Code = null);

public sealed class NotificationPollPolicy
{
    private readonly Func<double> _random;

    public NotificationPollPolicy(
        TimeSpan? steady = null,
        TimeSpan? max = null,
        TimeSpan? unavailable = null,
        Func<double>? random = null)
    {
        Steady = steady ?? TimeSpan.FromSeconds(60);
        Max = max ?? TimeSpan.FromMinutes(15);
        Unavailable = unavailable ?? TimeSpan.FromMinutes(15);
        _random = random ?? Random.Shared.NextDouble;
    }

    public TimeSpan Steady { get; }
    public TimeSpan Max { get; }
    public TimeSpan Unavailable { get; }

    /// <summary>
    /// With the defaults (60 s steady, 900 s max), one failure gives 120 s, which jitter scales to
    /// between 96 and 144 s. Four failures give 960 s, which is capped to 900 s; after jitter it is
    /// capped again, so the result lies between 720 and 900 s. Zero or negative counts return
    /// Steady unchanged.
    /// </summary>
    public TimeSpan Next(int consecutiveFailures)
    {
        if (consecutiveFailures <= 0)
            return Steady;

        // Limiting the exponent to 16 keeps Math.Pow finite for very large failure counts.
        var seconds = Math.Min(
            Steady.TotalSeconds * Math.Pow(2, Math.Min(consecutiveFailures, 16)),
            Max.TotalSeconds);
        // Clamping the random value keeps the jitter factor within 0.8 to 1.2, even when an
        // injected random source returns out-of-range values.
        var jitter = 0.8 + 0.4 * Math.Clamp(_random(), 0d, 1d);
        return TimeSpan.FromSeconds(Math.Min(seconds * jitter, Max.TotalSeconds));
    }
}

public sealed class NotificationService
{
    private INotificationApi api;
    private readonly NotificationPollPolicy _policy;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// One-slot gate that serializes PollOnceAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The maximum count of 1 merges repeated Wake calls into a single pending signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Counts consecutive failures that are neither UNAUTHENTICATED nor NOT_FOUND; any Set call
    /// with reset sets it back to zero.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Account that the current Items were loaded for; it is null after sign-out or after an
    /// account switch during a poll.
    /// </summary>
    private Guid? _account;

    public NotificationService(
        INotificationApi api,
        NotificationPollPolicy? policy = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.api = api;
        _policy = policy ?? new NotificationPollPolicy();
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
        Items = Array.Empty<InboxItemModel>();
    }

    public IReadOnlyList<InboxItemModel> Items { get; private set; }
    public string? NextCursor { get; private set; }
    public int UnreadCount { get; private set; }
    public NotificationPollState State { get; private set; }
    public string? LastErrorCode { get; private set; }
    public int ConsecutiveFailures => _failures;

    public event Action? Changed;

    public void Wake()
    {
        // Release throws when a wake is already pending, and that exception is ignored so extra
        // calls have no effect.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private void Clear()
    {
        Items = Array.Empty<InboxItemModel>();
        NextCursor = null;
        UnreadCount = 0;
    }

    public async Task<NotificationPollState> PollOnceAsync(CancellationToken cancellationToken = default)
    {
        // If a poll is already running, this waits for it to finish and returns its resulting
        // state instead of sending a second request.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            _gate.Release();
            return State;
        }

        try
        {
            var before = api.CurrentAccountId;
            if (before is null)
            {
                Clear();
                _account = null;
                Set(NotificationPollState.SignedOut, "UNAUTHENTICATED", reset: true);
                return State;
            }
            // A different account from the last load means the held items are stale, so they are
            // dropped before fetching.
            if (_account != before)
            {
                Clear();
                _account = before;
            }

            var result = await api.InboxAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var after = api.CurrentAccountId;
            // The response belongs to the previous account, so it is discarded. Setting _account
            // to null makes the next poll start clean, while State stays unchanged.
            if (after != before)
            {
                Clear();
                _account = null;
                Changed?.Invoke();
                return State;
            }

            if (result is { Success: true, Data: { } page })
            {
                Items = page.Items;
                NextCursor = page.NextCursor;
                UnreadCount = page.UnreadCount;
                Set(NotificationPollState.Ok, null, reset: true);
            }
            else
            {
                // UNAUTHENTICATED and NOT_FOUND clear the items and reset the count. Other codes
                // keep the current items and raise the count, so each Backoff delay grows.
                switch (result.Code)
                {
                    case "UNAUTHENTICATED":
                        Clear();
                        Set(NotificationPollState.SignedOut, result.Code, reset: true);
                        break;
                    case "NOT_FOUND":
                        Clear();
                        Set(NotificationPollState.Unavailable, result.Code, reset: true);
                        break;
                    default:
                        _failures++;
                        Set(NotificationPollState.Backoff, result.Code ?? "UNKNOWN");
                        break;
                }
            }
            return State;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Changed is raised on every call, even when the state is unchanged.
    /// </summary>
    private void Set(NotificationPollState state, string? code, bool reset = false)
    {
        State = state;
        LastErrorCode = code;
        if (reset)
            _failures = 0;
        Changed?.Invoke();
    }

    /// <summary>
    /// A null delay tells RunAsync to wait only for Wake. Ok and any other state poll at the steady
    /// interval.
    /// </summary>
    public TimeSpan? NextDelay() => State switch
    {
        NotificationPollState.SignedOut => null,
        NotificationPollState.Unavailable => _policy.Unavailable,
        NotificationPollState.Backoff => _policy.Next(_failures),
        _ => _policy.Steady,
    };

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await PollOnceAsync(cancellationToken).ConfigureAwait(false);
            var delay = NextDelay();
            if (delay is null)
            {
                // Waits without a timeout until Wake releases the semaphore or the token is
                // cancelled.
                await _wake.WaitAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The linked source lets whichever of the sleep or the wake finishes second be
            // cancelled, so no delay task keeps running in the background.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var sleep = _delay(delay.Value, linked.Token);
            var woke = _wake.WaitAsync(linked.Token);
            await Task.WhenAny(sleep, woke).ConfigureAwait(false);
            linked.Cancel();
            // Awaiting both tasks observes the cancellation of the loser, and the resulting
            // OperationCanceledException is swallowed.
            try { await Task.WhenAll(sleep, woke).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            // Ends the loop by throwing when the caller's token has been cancelled.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>Appends a follow-on page when viewing is still the same account/list context.</summary>
    public async Task<bool> LoadMoreAsync(CancellationToken cancellationToken = default)
    {
        var cursor = NextCursor;
        var before = api.CurrentAccountId;
        // Requires a cursor and items already loaded for the account that is currently signed in.
        if (cursor is null || before is null || _account != before)
            return false;

        var result = await api.InboxAsync(cursor: cursor, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (api.CurrentAccountId != before || !result.Success || result.Data is null)
            return false;

        // Items from the new page whose Id is already present are skipped. Existing items keep
        // their order and new ones are appended after them.
        var known = Items.Select(item => item.Id).ToHashSet();
        var more = new List<InboxItemModel>();
        more.AddRange(Items);
        more.AddRange(result.Data.Items.Where(item => !known.Contains(item.Id)));
        Items = new ReadOnlyCollection<InboxItemModel>(more);
        NextCursor = result.Data.NextCursor;
        Changed?.Invoke();
        return true;
    }

    public async Task<NotificationOutcome> MarkReadAsync(Guid notificationId, CancellationToken cancellationToken = default)
    {
        var before = api.CurrentAccountId;
        if (before is null)
            return new NotificationOutcome(false, "UNAUTHENTICATED");
        // Only ids present in the loaded list are sent to the API.
        if (Items.All(item => item.Id != notificationId))
            return new NotificationOutcome(false, "NOT_FOUND");

        var outcome = await api.MarkReadAsync(notificationId, cancellationToken).ConfigureAwait(false);
        // A failed call, or a change of account during the request, returns the outcome without
        // refreshing the list.
        if (!outcome.Ok || api.CurrentAccountId != before)
            return outcome;

        // A mutation response must be followed by a fresh collection read before
        // the caller considers the store authoritative.
        await PollOnceAsync(cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
