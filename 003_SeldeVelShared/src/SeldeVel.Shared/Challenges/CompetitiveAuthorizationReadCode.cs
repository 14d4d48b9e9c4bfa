/*
 * Nine outcomes with implicit values 0-8 in declaration order, so inserting or reordering members
 * renumbers them.
 */
namespace SeldeVel.Shared.Challenges;

public enum CompetitiveAuthorizationReadCode
{
    Ok,
    Missing,
    TooLarge,
    Unreadable,
    Malformed,
    UnsupportedVersion,
    Incomplete,
    DigestMismatch,
    NotRestrictedToUser
}
