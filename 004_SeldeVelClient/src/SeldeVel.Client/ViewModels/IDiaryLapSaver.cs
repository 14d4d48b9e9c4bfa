using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

/// <summary>Saves a lap a friend shared into the pilot's saved laps.</summary>
public interface IDiaryLapSaver
{
    Task<SocialSetupResult<SavedSocialLap>> SaveAsync(
        SocialPublicationDto publication,
        string knownAuthorName,
        Guid actionId,
        CancellationToken cancellationToken = default);
}
