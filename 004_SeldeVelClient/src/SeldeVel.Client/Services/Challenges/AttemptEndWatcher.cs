namespace SeldeVel.Client.Services.Challenges;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Confirms that the game finished by polling whether it is running: the confirmation is the game
/// being seen running and then no longer running. A game that never appears is NOT a success.
/// </summary>
public static class AttemptEndWatcher
{
    /// <summary>
    /// True once the game was seen running and then stopped; false on cancellation or when the game
    /// did not appear within <paramref name="appearTimeout"/>.
    /// </summary>
    public static async Task<bool> WaitForGameEndAsync(
        Func<bool> isGameRunning, TimeSpan pollInterval, TimeSpan appearTimeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isGameRunning, nameof(isGameRunning));
        var waited = TimeSpan.Zero;
        var seen = false;
        try
        {
            while (true)
            {
                if (isGameRunning())
                {
                    seen = true;
                }
                else if (seen)
                {
                    return true;
                }
                else if (waited >= appearTimeout)
                {
                    return false;
                }

                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(true);
                // Only poll delays are counted, not time spent in isGameRunning. With a 2 s
                // interval and 10 s timeout, the check runs at 0, 2, 4, 6, 8 and 10 s before
                // giving up.
                waited += pollInterval;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
