/*
 * Handshake failure reasons and link states for the local agent connection.
 */
namespace SeldeVel.Client.Services;

public enum LocalAgentHandshakeFailure
{
    Missing,
    Mismatch,
    Incompatible
}

public enum LocalAgentLinkKind
{
    AgentOff,
    Waiting,
    Active,
    Unavailable,
    MixedVersions,
    RecordUnavailable
}
