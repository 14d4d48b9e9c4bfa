/*
 * Separate enums for why an agent stop is requested and how it ended.
 */
namespace SeldeVel.Client.Services;

public enum AgentStopIntent
{
    UserInterfaceExit,
    ClientStartup,
    Restart,
    Update
}

public enum AgentStopOutcome
{
    NotRunning,
    StoppedGracefully,
    StoppedAfterTimeout,
    CompetitiveAttemptPreserved,
    CompetitiveStopTimedOut
}
