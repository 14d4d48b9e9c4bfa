/*
 * This part of the partial class downloads a social lap into a temporary file in the work
 * directory, has the saver commit it, and maps each failure to a result code.
 */
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

public sealed partial class SavedLapReferenceService
{
    /// <summary>The step both save paths end in: download the lap artifact into the work directory, have the
    /// saver check it against the authorized digest and commit the copy, then drop the download. A delivery's
    /// copy still has to be acknowledged to the sender's service.</summary>
    private async Task<SocialSetupResult<SavedSocialLap>> DownloadAndSaveAsync(
        Guid accountId, SetupLibraryStore.SavedLapOrigin origin, Guid sourceId, SocialPublicationDto publication,
        string authorDisplay, string? serviceOrigin, string contentPath, string digestSha256, Guid? actionId,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_work);
        // The source id plus a fresh Guid makes the name unique per call; FileMode.CreateNew would
        // throw rather than overwrite an existing file.
        var file = Path.Combine(_work, $"{sourceId:N}-{Guid.NewGuid():N}.mpwlap");
        try
        {
            ChallengeDownloadResult download;
            // The stream is disposed at the end of this statement, before the saver opens the
            // file.
            await using (var destination = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                64 * 1024, FileOptions.Asynchronous))
                download = await _api.DownloadSocialLapAsync(contentPath, LapArtifactCodec.MaxCompressedBytes, destination,
                    cancellationToken).ConfigureAwait(false);
            // A failed download returns its mapped code; the finally block still deletes any
            // partial file.
            if (!download.Ok)
                return new SocialSetupResult<SavedSocialLap>(false, null, Generic(download.Code));

            try
            {
                // The saver receives the authorized digest and checks the downloaded file against
                // it.
                var copy = (await _saver.SaveLapAsync(accountId, origin, sourceId, publication.Id, publication.OwnerId,
                    authorDisplay, serviceOrigin!, digestSha256, file, actionId, cancellationToken).ConfigureAwait(false)).SavedCopy;
                // A null copy is reported as UNSUPPORTED_SCHEMA. The Boolean reports whether the
                // copy has an AckId.
                return copy is null
                    ? new SocialSetupResult<SavedSocialLap>(false, null, "UNSUPPORTED_SCHEMA")
                    : new SocialSetupResult<SavedSocialLap>(true, new SavedSocialLap(copy.LocalSavedCopyId, copy.AckId is not null));
            }
            catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
            {
                // Unreadable content or bad JSON maps to INVALID_ARTIFACT.
                return new SocialSetupResult<SavedSocialLap>(false, null, "INVALID_ARTIFACT");
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the saver maps to STATE_CONFLICT.
                return new SocialSetupResult<SavedSocialLap>(false, null, "STATE_CONFLICT");
            }
        }
        finally
        {
            // Delete errors are swallowed so that cleanup never replaces the result; in that case
            // the file stays in the work directory.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
