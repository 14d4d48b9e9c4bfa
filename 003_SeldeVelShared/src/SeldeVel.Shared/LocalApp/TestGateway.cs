namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// The client key a test gateway in front of the service expects in <c>X-SeldeVel-Gateway-Key</c>.
/// </summary>
public static class TestGateway
{
    /// <summary>
    /// The variable is read on every call with no caching, so a change applies at the next read.
    /// </summary>
    public const string ClientKeyEnvironmentVariable = "SELDEVEL_TEST_GATEWAY_KEY";

    /// <summary>The key, or null when none is configured (no header is sent).</summary>
    public static string? ReadClientKey() => Environment.GetEnvironmentVariable(ClientKeyEnvironmentVariable);
}
