using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Result of a launch attempt, optionally carrying the launched challenge process binding.
/// </summary>
public sealed record OwnedLaunchResult(
    LaunchOutcome Outcome,
    ChallengeProcessBinding? ProcessBinding);
