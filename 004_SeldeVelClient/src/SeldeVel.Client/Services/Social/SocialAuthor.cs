using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Services.Social;

// How the author of a shared lap is named on the diary's cards.
public static class SocialAuthorName
{
    // The declared author — "you" when the lap was shared by the pilot, otherwise the friend's name if known.
    public static string For(Guid ownerId, bool sharedByThePilot, IReadOnlyDictionary<Guid, string> friendNames)
    {
        // The pilot's own laps are always "you", whatever ownerId is. A friend with a missing or
        // blank name gets the unknown-author label.
        if (!sharedByThePilot)
            return friendNames.TryGetValue(ownerId, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : Loc.T("diary.social.unknownAuthor");
        return Loc.T("diary.social.you");
    }

    // The friend's name when the author is a known friend; null otherwise.
    public static string? Known(Guid ownerId, IReadOnlyDictionary<Guid, string> friendNames) =>
        friendNames.TryGetValue(ownerId, out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;
}
