/*
 * Records a started process by id, executable path and UTC start time.
 */
namespace SeldeVel.Client.Services.Challenges;

public sealed record ChallengeProcessBinding(
    int ProcessId,
    string ExecutablePath,
    DateTimeOffset StartedAtUtc);
