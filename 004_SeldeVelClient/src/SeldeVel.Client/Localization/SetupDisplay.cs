/*
 * Builds display strings for setups: a car/track line that falls back to a localized placeholder,
 * and a version label with an optional restoration suffix. A null input gives an empty string.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Localization;

/// <summary>Presentation-only setup labels. Server car/track ids remain untranslated truth.</summary>
public static class SetupDisplay
{
    public static string CarTrack(SetupSummaryDto? setup)
    {
        if (setup is null) return string.Empty;
        var car = setup.CarLabel;
        var track = setup.TrackLabel;
        if (!string.IsNullOrWhiteSpace(car) || !string.IsNullOrWhiteSpace(track))
            return (car + " · " + track).Trim(' ', '·');
        return Loc.T("setups.noCarTrack");
    }

    public static string Version(SetupVersionDto? version)
    {
        if (version is null) return string.Empty;
        var baseLabel = Loc.T("setups.versionN", version.Sequence);
        return version.IsRestoration
            ? baseLabel + Loc.T("setups.restorationSuffix")
            : baseLabel;
    }
}
