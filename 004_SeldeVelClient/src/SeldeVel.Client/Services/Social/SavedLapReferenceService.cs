using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
namespace SeldeVel.Client.Services.Social;

/// <summary>One lap saved from social content: its local copy and whether the user
/// still has to acknowledge it.</summary>
public sealed record SavedSocialLap(Guid LocalSavedCopyId, bool RequiresAcknowledgement);

/// <summary>
/// Saving content the app did NOT author as an analysis reference. Two
/// independent paths -- a direct delivery and a friends-feed lap -- both ending in
/// the same download-and-save step.
/// </summary>
public sealed partial class SavedLapReferenceService
{
    private readonly ISocialLapApi _api;
    private readonly ReceivedArtifactSaveService _saver;
    private readonly string _work;

    public SavedLapReferenceService(ISocialLapApi api, ReceivedArtifactSaveService saver, string? workDirectory = null)
    {
        _api = api; _saver = saver;
        _work = workDirectory ?? Path.Combine(Path.GetTempPath(), "seldevel-saved-laps");
    }

    /// <summary>Save one delivery's lap. The publication must be the SAME publication
    /// the delivery names, be a lap, and the delivery delivered with content; anything
    /// else is NOT_AVAILABLE (the shared oracle envelope).</summary>
    public async Task<SocialSetupResult<SavedSocialLap>> SaveDirectAsync(
        Guid accountId, string authorDisplay, Guid publicationId, Guid deliveryId,
        string serviceOrigin, Guid? actionId = null, CancellationToken cancellationToken = default)
    {
        // A delivery save also needs a service origin, unlike the friends path.
        if (accountId == Guid.Empty || publicationId == Guid.Empty || deliveryId == Guid.Empty
            || string.IsNullOrWhiteSpace(serviceOrigin))
            return new SocialSetupResult<SavedSocialLap>(false, null, "INVALID_REQUEST");

        var pub = await _api.PublicationAsync(publicationId, cancellationToken).ConfigureAwait(false);
        // The publication must name this delivery, and the delivery below must name the
        // publication back. Both directions are checked.
        if (!pub.Success || pub.Data is not { Kind: "lap" } p || p.DeliveryId != deliveryId)
            return new SocialSetupResult<SavedSocialLap>(false, null, Generic(pub.Code));
        var del = await _api.DeliveryAsync(deliveryId, cancellationToken).ConfigureAwait(false);
        if (!del.Success || del.Data is not { State: PersonalDeliveryState.Pending, ContentPath.Length: > 0 } d
            || d.PublicationId != publicationId)
            return new SocialSetupResult<SavedSocialLap>(false, null, Generic(del.Code));
        // For deliveries, the delivery id is the source id and the delivery's digest is the
        // authorized one.
        return await DownloadAndSaveAsync(
            accountId, SetupLibraryStore.SavedLapOrigin.Delivery, deliveryId, p, authorDisplay,
            serviceOrigin, d.ContentPath!, d.DigestSha256, actionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Save one friends-feed lap (public/admin lanes: AccessVia "friends").
    /// The feed card is the delivery fact -- no inbox behind it.</summary>
    public async Task<SocialSetupResult<SavedSocialLap>> SaveFriendsAsync(
        Guid accountId, string authorDisplay, Guid publicationId,
        Guid? actionId = null, CancellationToken cancellationToken = default)
    {
        if (accountId == Guid.Empty || publicationId == Guid.Empty)
            return new SocialSetupResult<SavedSocialLap>(false, null, "INVALID_REQUEST");
        var pub = await _api.PublicationAsync(publicationId, cancellationToken).ConfigureAwait(false);
        if (!pub.Success || pub.Data is not { Kind: "lap", AccessVia: "friends", ContentPath.Length: > 0 } p)
            return new SocialSetupResult<SavedSocialLap>(false, null, Generic(pub.Code));
        // For friends laps, the publication id is the source id, no service origin is passed, and
        // the publication's own digest is authorized.
        return await DownloadAndSaveAsync(
            accountId, SetupLibraryStore.SavedLapOrigin.Friends, publicationId, p, authorDisplay,
            null, p.ContentPath!, p.ArtifactDigestSha256, actionId, cancellationToken).ConfigureAwait(false);
    }

    // The shared public oracle envelope: delivery problems map to NOT_AVAILABLE here;
    // pass-through is limited to transport conditions a retry can cure.
    private static string Generic(string? code) => code switch
    {
        "NETWORK_ERROR" or "UNAUTHENTICATED" or "INVALID_RESPONSE" or "TOO_LARGE" => code!,
        _ => "NOT_AVAILABLE",
    };
}
