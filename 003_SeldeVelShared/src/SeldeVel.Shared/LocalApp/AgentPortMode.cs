namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Whether the agent listens on an OS-chosen port or the user's pinned one. The mode is
/// deliberately stored apart from the reported <c>port</c> so an automatic port only exists in
/// memory and never reads as a deliberate configuration choice.
/// </summary>
public enum AgentPortMode
{
    /// <summary>Bind port 0; the OS assigns one and the agent reports it.</summary>
    Auto,

    /// <summary>Bind the user's explicit 1024-65535 port.</summary>
    Custom
}
