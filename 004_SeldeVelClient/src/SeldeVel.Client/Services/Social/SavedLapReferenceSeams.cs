/*
 * Adapts SetupLibraryStore to the saved-lap source and eraser seams; both read the current account
 * through an injected delegate on each call. A null or empty account short-circuits before the
 * store is touched: listing yields an empty list, deletion yields INVALID_REQUEST, and cleanup
 * does nothing. Listing flattens each stored record's metadata into a SavedLapEntry, while
 * deletion turns the store's outcome into a SocialSetupResult code.
 */
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.Services.Social;

/// <summary>Source seam over the Client store: the
/// current session's saved laps as overlay candidates. Unauthenticated === no
/// candidates (never "everything").</summary>
public sealed class SavedLapLibrarySource : ISavedLapSource
{
    private readonly SetupLibraryStore _store;
    /// <summary>
    /// Invoked on every call rather than captured once, so a sign-in or sign-out between calls
    /// takes effect without rebuilding the adapter.
    /// </summary>
    private readonly Func<Guid?> _account;

    public SavedLapLibrarySource(SetupLibraryStore store, Func<Guid?> account)
        => (_store, _account) = (store, account);

    public async Task<IReadOnlyList<SavedLapEntry>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Guid.Empty is treated the same as no account, so an unset identifier never lists another
        // account's laps.
        if (_account() is not { } accountId || accountId == Guid.Empty)
            return [];
        // Origin maps Delivery to "delivery" and every other origin value to "friends".
        return (await _store.ListSavedLapsAsync(accountId).ConfigureAwait(false))
            .Select(record => new SavedLapEntry(
                record.LocalSavedCopyId, record.Meta.SimulatorId, record.Meta.CarId,
                record.Meta.TrackId, record.Meta.LayoutKind, record.Meta.LayoutId,
                record.Meta.AuthorId, record.Meta.AuthorDisplay, record.Meta.LapTimeMs,
                record.Meta.CaptureProfile, record.Meta.HasSetup, record.SavedAtUtc,
                record.Origin == SetupLibraryStore.SavedLapOrigin.Delivery ? "delivery" : "friends",
                record.FileAvailable, PublicationId: record.Meta.PublicationId))
            .ToList();
    }
}

/// <summary>Erase seam: the store owns tombstones and
/// file cleanup; this adapter supplies the account and the oracle code.</summary>
public sealed class SavedLapEraser : ISavedLapEraser
{
    private readonly SetupLibraryStore _store;
    private readonly Func<Guid?> _account;

    public SavedLapEraser(SetupLibraryStore store, Func<Guid?> account)
        => (_store, _account) = (store, account);

    public async Task<SocialSetupResult<SetupLibraryStore.SavedLapDeletion>> DeleteAsync(
        Guid localSavedCopyId, CancellationToken cancellationToken = default)
    {
        // An empty saved-copy id is rejected here too, with the same INVALID_REQUEST code as a
        // missing account.
        if (_account() is not { } accountId || accountId == Guid.Empty || localSavedCopyId == Guid.Empty)
            return new SocialSetupResult<SetupLibraryStore.SavedLapDeletion>(false, null, "INVALID_REQUEST");
        try
        {
            var deletion = await _store.DeleteSavedLapAsync(accountId, localSavedCopyId).ConfigureAwait(false);
            // A null deletion from the store becomes NOT_FOUND; a non-null one is the success
            // payload.
            return deletion is null
                ? new SocialSetupResult<SetupLibraryStore.SavedLapDeletion>(false, null, "NOT_FOUND")
                : new SocialSetupResult<SetupLibraryStore.SavedLapDeletion>(true, deletion);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // Only SqliteException is caught here; any other exception reaches the caller.
            return new SocialSetupResult<SetupLibraryStore.SavedLapDeletion>(false, null, "STORAGE_FAILED");
        }
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        // With no usable account, cleanup returns without reporting anything.
        if (_account() is { } accountId && accountId != Guid.Empty)
            await _store.CleanupDeletedSavedLapsAsync(accountId).ConfigureAwait(false);
    }
}
