using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// User-visible setup messages. Snapshot-only sims are covered yet have no
/// live read path, so they must not be announced as a real setup service.
/// </summary>
public static class SetupSupportMessage
{
    /// <summary>
    /// Returns the message for an unsupported game by connector.
    /// </summary>
    public static string Unsupported(ISetupConnector connector) =>
        Unsupported(connector.Status, connector.DisplayName);

    /// <summary>
    /// Returns the message for an unsupported game by status and name.
    /// </summary>
    public static string Unsupported(SetupConnectorStatus status, string displayName) =>
        status == SetupConnectorStatus.NotFileBased
            ? SeldeVel.Client.Localization.Loc.T("diary.simSetupsNotFileBased", displayName)
            : SeldeVel.Client.Localization.Loc.T("diary.simSupportSoon", displayName);
}
