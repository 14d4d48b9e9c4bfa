/*
 * Deletes a local saved lap copy by id, returning a deletion record inside a result, and offers a
 * separate cleanup pass.
 */
using System.Security.Cryptography;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.Services.Social;

public interface ISavedLapEraser
{
    Task<SocialSetupResult<SetupLibraryStore.SavedLapDeletion>> DeleteAsync(
        Guid localSavedCopyId,
        CancellationToken cancellationToken = default);

    Task CleanupAsync(CancellationToken cancellationToken = default);
}
