namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Inter-process shutdown signal for the TransferWorker of one scope (<see cref="TransferWorkerLauncher.StableScope"/>).
/// A marker file in the temporary directory, so it works where named events do not (Linux).
/// </summary>
public sealed class TransferWorkerShutdownSignal : IDisposable
{
    private readonly string _path;

    public TransferWorkerShutdownSignal(string scope) =>
        _path = Path.Combine(Path.GetTempPath(), $"SeldeVel.TransferWorker.{scope}.shutdown");

    /// <summary>True if a shutdown has been requested.</summary>
    public bool IsRequested => File.Exists(_path);
    /// <summary>Clears any pending request.</summary>
    public void Reset() => File.Delete(_path);
    /// <summary>Nothing is held between calls.</summary>
    public void Dispose() { }
}
