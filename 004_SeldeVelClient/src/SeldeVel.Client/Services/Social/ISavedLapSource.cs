/*
 * One async call that lists saved lap entries as a read-only list.
 */
namespace SeldeVel.Client.Services.Social;

public interface ISavedLapSource
{
    Task<IReadOnlyList<SavedLapEntry>> ListAsync(CancellationToken cancellationToken = default);
}
