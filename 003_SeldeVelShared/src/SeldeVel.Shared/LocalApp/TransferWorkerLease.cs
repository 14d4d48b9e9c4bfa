namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Exclusive per-root TransferWorker lease, held as an unshared lock file. If the holder crashes, the lock is released with its process.
/// </summary>
public sealed class TransferWorkerLease : IDisposable
{
    /// <summary>File name of the lease inside the channel root.</summary>
    public const string FileName = "transfer-worker.lock";

    private FileStream? _handle;

    private TransferWorkerLease(FileStream handle) => _handle = handle;

    /// <summary>Returns null if another process holds the lease for <paramref name="root"/>.</summary>
    public static TransferWorkerLease? TryAcquire(string root)
    {
        try
        {
            Directory.CreateDirectory(root);
            return new TransferWorkerLease(new FileStream(
                Path.Combine(root, FileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Idempotent: closing the file releases the lock.</summary>
    public void Dispose() => Interlocked.Exchange(ref _handle, null)?.Dispose();
}
