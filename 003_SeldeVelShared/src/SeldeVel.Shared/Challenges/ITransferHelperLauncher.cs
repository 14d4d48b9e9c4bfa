namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Starts the installed `Transfer.exe` maintenance command once an exact
/// release identity is classified as a bounded-retry recovery.
/// </summary>
public interface ITransferHelperLauncher
{
    /// <returns>
    /// <c>true</c> when this process started the helper, or when another SeldeVel
    /// recovery process already owns the same machine lock/process identity.
    /// Neither case may report the recovery as complete; failures return <c>false</c>.
    /// </returns>
    bool TryStart();
}
