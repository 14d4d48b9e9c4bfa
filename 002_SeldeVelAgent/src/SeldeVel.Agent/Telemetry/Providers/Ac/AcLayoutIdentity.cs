using System;

namespace SeldeVel.Agent.Telemetry.Providers.Ac;

/// <summary>
/// Pins a derived lap to an AC track layout variant so a lap can only be
/// matched with data from the same variant.
/// </summary>
public static class AcLayoutIdentity
{
    /// <summary>The track's SDK-provided `configuration` value.</summary>
    public const string Named = "named";

    /// <summary>
    /// The shared-memory Track field with no configuration, accepted only when
    /// the shared-memory version proves the configuration field exists.
    /// </summary>
    public const string Default = "default";

    /// <summary>
    /// No trustworthy layout identity could be read this frame.
    /// </summary>
    public const string Unknown = "";

    private static readonly Version FirstVersionWithTrackConfiguration =
        new(1, 7);

    /// <summary>
    /// Classifies one validated snapshot.
    /// </summary>
    public static (string Kind, string Name) Classify(
        string? trackConfiguration,
        string? smVersion,
        string? track,
        string? carModel,
        bool wholePageRead)
    {
        // A null configuration means the field was not read, so neither a name nor an absence can
        // be claimed.
        if (trackConfiguration is null) return (Unknown, Unknown);
        var name = trackConfiguration.Trim();
        if (name.Length > 0) return (Named, name);
        // A blank configuration counts as the default layout only from a full page read with track
        // and car set. The version compares numerically by component, so "1.10" passes while "1"
        // fails to parse.
        var providerCanProveAbsence = wholePageRead &&
            !string.IsNullOrWhiteSpace(track) &&
            !string.IsNullOrWhiteSpace(carModel) &&
            Version.TryParse(smVersion?.Trim(), out var version) &&
            version >= FirstVersionWithTrackConfiguration;
        return providerCanProveAbsence ? (Default, Unknown) : (Unknown, Unknown);
    }
}
