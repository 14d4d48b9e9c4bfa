/*
 * Tells the caller whether the attempt ended and whether another candidate is needed.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record CandidateAdvance(bool AttemptTerminated, bool NextCandidateRequired);
