/*
 * Builds the list of shared setups that can be compared against a given setup. It first pages
 * through the friends list to map pilot ids to nicknames, then scans up to 40 received
 * publications. Each one is opened only after cheap filters pass, and it is kept only if it is for
 * the same simulator and car as the source. Matches are appended to `_socialCompareAll`, and the
 * cards are refreshed after each one, so results appear one by one while the loading flag is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    public async Task LoadSocialCompareCandidatesAsync(CompareCandidate source, CancellationToken cancellationToken = default)
    {
        IsSocialCompareLoading = true;
        try
        {
            // Must run before `_api` and `_socialReferences` are used below.
            EnsureSocialServices();
            // Maps pilot id to display name. A later page overwrites an earlier entry for the same
            // pilot.
            var usernames = new Dictionary<Guid, string>();
            string? cursor = null;
            try
            {
                // Pages of 100 friends, following `NextCursor` until it is null or cancellation is
                // requested; a failed or empty response ends paging early.
                do
                {
                    var relationships = await _api.RelationshipsAsync("friends", cursor, 100, default);
                    if (!relationships.Success || relationships.Data is null)
                        break;
                    foreach (var relationship in relationships.Data.Items)
                        usernames[relationship.PilotId] = relationship.Nickname ?? Loc.T("social.pilot");
                    cursor = relationships.Data.NextCursor;
                }
                while (cursor is not null && !cancellationToken.IsCancellationRequested);
            }
            catch
            {
            }
            var received = await _socialReferences.ListAsync("received", null, default);
            if (!received.Success || received.Data is null)
                return;
            // Only the first 40 received publications are examined, whatever their state, so
            // skipped ones still count toward the 40.
            foreach (var publication in received.Data.Items.Take(40))
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                // Cheap checks run before the network open: skip inactive entries, entries without
                // an access route, and the source setup itself.
                if (publication.State != "active" || publication.AccessVia is null || publication.Id == source.Id)
                    continue;
                // The simulator and car are known only from the opened payload, so the match check
                // must follow this call.
                var opened = await _socialReferences.OpenAsync(publication.Id, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                    return;
                if (!opened.Ok || opened.Value is null
                    || opened.Value.Artifact.Payload.SimulatorId != source.SimulatorId
                    || opened.Value.Artifact.Payload.CarId != source.CarId)
                    continue;
                var author = usernames.TryGetValue(publication.OwnerId, out var name)
                    ? name
                    : Loc.T("setups.compareFriendFallback");
                _socialCompareAll.Add(new CompareCandidate
                {
                    Id = publication.Id,
                    Name = opened.Value.Artifact.Payload.Name,
                    Track = opened.Value.Artifact.Payload.TrackId,
                    DateText = publication.PublishedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                    Origin = author,
                    IsOwn = false,
                    SimulatorId = opened.Value.Artifact.Payload.SimulatorId,
                    CarId = opened.Value.Artifact.Payload.CarId,
                    Snapshot = () => SocialSetupReferenceService.SnapshotOf(opened.Value!),
                });
                // Refreshing inside the loop lets each match show up as soon as it is found.
                RefreshSocialCompareCards();
                NotifySocialViewer();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // A cancelled load leaves the flag set, so it is not cleared while the caller is still
            // treating the load as in progress.
            if (!cancellationToken.IsCancellationRequested)
                IsSocialCompareLoading = false;
            NotifySocialViewer();
        }
    }
}
