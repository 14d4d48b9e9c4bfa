/*
 * Holds display data for one pilot in social discovery. The accept, reject, cancel and remove
 * flags come from the relationship's capabilities and are false when Relationship is null;
 * CanUnblock depends only on IsBlocked.
 */
using System;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.ViewModels.Social;

/// <summary>
/// One row of social pilot discovery: identity fields plus the relationship state and the
/// actions it allows.
/// </summary>
public sealed class SocialPilotRow
{
    public required Guid PilotId { get; init; }
    public required string Nickname { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Country { get; init; }
    public SocialRelationshipModel? Relationship { get; init; }
    public bool IsBlocked { get; init; }

    public bool CanAccept => Relationship?.Capabilities.CanAcceptFriendRequest == true;
    public bool CanReject => Relationship?.Capabilities.CanRejectFriendRequest == true;
    public bool CanCancel => Relationship?.Capabilities.CanCancelFriendRequest == true;
    public bool CanRemove => Relationship?.Capabilities.CanRemoveFriend == true;
    /// <summary>
    /// Blocking is offered whenever a relationship object exists, whatever its state or
    /// capabilities.
    /// </summary>
    public bool CanBlock => Relationship is not null;
    public bool CanUnblock => IsBlocked;

    /// <summary>Relationship wording alongside badges — state is never colour-only.</summary>
    public string StateText
    {
        get
        {
            // Relationship state outranks IsBlocked: a row whose state is friends and whose
            // IsBlocked is true shows the friends text. A missing or unrecognised state falls back
            // to the blocked text or to an empty string.
            if (Relationship?.State == "pending_sent")
            {
                return Loc.T("social.relationship.pendingSent");
            }

            if (Relationship?.State == "pending_received")
            {
                return Loc.T("social.relationship.pendingReceived");
            }

            if (Relationship?.State == "friends")
            {
                return Loc.T("social.relationship.friends");
            }

            return IsBlocked ? Loc.T("social.relationship.blocked") : string.Empty;
        }
    }

    /// <summary>
    /// False only when no relationship text applies and the row is not blocked.
    /// </summary>
    public bool HasState => StateText.Length > 0;
}
