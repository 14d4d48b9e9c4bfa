using System.Reflection;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Versioning;

namespace SeldeVel.Client.Services;

/// <summary>The Client's version: its number, the release channel it was built for and the build metadata after '+'.</summary>
public sealed record ClientVersion(ProductVersion Number, string? BuildMetadata)
{
    /// <summary>"beta" for a beta pre-release, else "stable".</summary>
    public string Channel => Number.PreRelease.StartsWith("beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";

    /// <summary>major.minor.patch[-prerelease].</summary>
    public string ToShortDisplay()
    {
        var core = $"{Number.Number.Major}.{Number.Number.Minor}.{Number.Number.Build}";
        return Number.PreRelease.Length == 0 ? core : $"{core}-{Number.PreRelease}";
    }

    public override string ToString() => ToShortDisplay();

    /// <summary>Parses an informational version such as 1.4.0-beta.2+3f2a1c; null when it does not parse.</summary>
    public static ClientVersion? Parse(string? informational)
    {
        var text = informational?.Trim() ?? string.Empty;
        var plus = text.IndexOf('+');
        // Everything after the first '+' is metadata. For example, 1.4.0-beta.2+3f2a1c parses
        // "1.4.0-beta.2" and keeps "3f2a1c". A trailing '+' gives empty metadata, not null.
        var metadata = plus < 0 ? null : text[(plus + 1)..];
        return ProductVersion.TryParse(plus < 0 ? text : text[..plus], out var number) ? new ClientVersion(number, metadata) : null;
    }
}

/// <summary>
/// The running Client's version as the UI shows it, and whether the bundled Agent binary was built for another
/// version (read once, at first use).
/// </summary>
public sealed class ClientVersionStatus
{
    /// <summary>
    /// Lazy&lt;T&gt; builds the status once per process on first access. Its default mode lets only
    /// one thread run Create.
    /// </summary>
    private static readonly Lazy<ClientVersionStatus> Lazy = new(Create);

    public static ClientVersionStatus Current => Lazy.Value;

    public ClientVersion Version { get; }

    /// <summary>True when the bundled Agent binary reports a version other than the Client's.</summary>
    public bool AgentMismatch { get; }

    public string ShortDisplay => "v" + Version.ToShortDisplay();

    public string FullDisplay => string.IsNullOrEmpty(Version.BuildMetadata)
        ? $"{ShortDisplay} ({Version.Channel})"
        : $"{ShortDisplay}+{Version.BuildMetadata} ({Version.Channel})";

    private ClientVersionStatus(string informational, string? agentVersion)
    {
        // An unparsable version falls back to 0.0.0, so Version is never null.
        Version = ClientVersion.Parse(informational) ?? new ClientVersion(new ProductVersion(new Version(0, 0, 0, 0), string.Empty), null);
        // When the Agent version cannot be read, no mismatch is reported.
        AgentMismatch = agentVersion is not null && !AgentCompatibility.IsCompatible(agentVersion, Version.ToString());
    }

    private static ClientVersionStatus Create()
    {
        // GetEntryAssembly can return null, for example under a test host, so this assembly stands
        // in.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ClientVersionStatus).Assembly;
        // The informational version is preferred because it can carry the pre-release and the
        // build metadata. After it come the assembly version and then "0.0.0".
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                            ?? assembly.GetName().Version?.ToString()
                            ?? "0.0.0";
        return new ClientVersionStatus(informational, AgentVersionProbe.TryReadInformationalVersion());
    }
}
