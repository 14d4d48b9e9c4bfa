/*
 * Builds the requirement details shown for a challenge from the frozen car and track selection,
 * the content manifest and the event's own links. Car and track downloads come from the manifest's
 * authorized mod releases, and they are cleared when both resolve to the same address. A shared
 * set of seen URIs is seeded with those downloads and the patch page, so the link list (Steam,
 * Content Manager, event links, then release and dependency sources, in that order) never repeats
 * them or itself. Instructions are the distinct texts from releases and dependencies, or a generic
 * mod hint.
 */
namespace SeldeVel.Client.Services.Challenges;

using System.Text.Json;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

/// <summary>
/// Client-local requirement guidance: the fixed Steam and Content Manager links, then the event links and the sources of the manifest's authorized mod releases and dependencies, leaving out the car and track downloads and the patch page. Only absolute HTTP(S) URLs are shown.
/// </summary>
public static class ChallengeContentPresentation
{
    private const string Steam = "https://store.steampowered.com/app/244210/Assetto_Corsa/";
    private const string ContentManager = "https://acstuff.club/app/";

    /// <summary>
    /// A null package or any kind other than "included" or "dlc" yields an empty string.
    /// </summary>
    public static string Package(ChallengeContentPackageDto? package) => package?.Kind switch
    {
        "included" => Loc.T("challenges.package.base"),
        "dlc" => Loc.T("challenges.package.dlc", package.DisplayName),
        _ => string.Empty,
    };

    public static ChallengeRequirementDetails Requirements(
        FrozenCompetitiveContentSelectionDto? selection,
        ContentManifestDto manifest,
        IReadOnlyList<string> eventLinks)
    {
        // Only provenance entries whose sourceType is exactly this string count as releases for
        // downloads, sources and instructions.
        var releases = manifest.Provenance.Where(entry => Read(entry, "sourceType") == "AUTHORIZED_MOD_RELEASE").ToArray();
        var carMod = selection?.Car.Origin == "mod";
        var trackMod = selection?.Track.Origin == "mod";
        // The version must match only when both items are mods; with a car mod and a stock track,
        // every release source counts toward the car.
        var car = carMod ? Download(releases, selection!.Car.ContentVersion, trackMod) : null;
        var track = trackMod ? Download(releases, selection!.Track.ContentVersion, carMod) : null;
        // This also holds when both are null; when both resolve to one address, neither download
        // is shown.
        if (car == track)
        {
            track = null;
            car = null;
        }
        var links = new List<ChallengeRequirementLink>();
        var seen = new HashSet<Uri>();
        // Seeding the seen set keeps these addresses out of the link list, since Add skips
        // anything already present.
        foreach (var address in new[] { car, track, "https://acstuff.club/patch/" })
        {
            var safe = WebUri(address);
            if (safe is not null) seen.Add(safe);
        }
        Add(Steam, Loc.T("challenges.requirementAc"));
        Add(ContentManager, Loc.T("challenges.requirementContentManager"));
        foreach (var link in eventLinks) Add(link);
        foreach (var entry in releases.Concat(manifest.Dependencies))
        {
            Add(Read(entry, "source"));
            Add(Read(entry, "officialSource"));
        }
        var instructions = releases.Concat(manifest.Dependencies)
            .Select(entry => Read(entry, "instructions"))
            .OfType<string>().Distinct().ToArray();
        // Several instructions are joined one per line; with none, the hint appears only if at
        // least one release exists.
        var text = instructions.Length > 0
            ? string.Join("\n", instructions)
            : releases.Length > 0 ? Loc.T("challenges.installModHint") : string.Empty;
        return new ChallengeRequirementDetails(car, track, text, links);

        static string? Download(JsonElement[] releases, string version, bool needsVersionMatch)
        {
            var urls = releases.Where(entry => !needsVersionMatch || Read(entry, "version") == version)
                .Select(entry => WebUri(Read(entry, "source"))).OfType<Uri>().Distinct().ToArray();
            // Exactly one distinct HTTP(S) source gives a download; zero or several give null.
            return urls.Length == 1 ? urls[0].AbsoluteUri : null;
        }

        static Uri? WebUri(string? address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http"
            ? uri
            : null;

        static string? Read(JsonElement entry, string name)
        {
            // Missing, non-string, empty or whitespace-only values, and non-object entries, all
            // read as null; other values are trimmed.
            return entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() is { Length: > 0 } text ? text : null
                : null;
        }

        void Add(string? address, string? label = null)
        {
            var uri = WebUri(address);
            if (uri is null || !seen.Add(uri)) return;
            links.Add(new ChallengeRequirementLink(label ?? $"{uri.Host}{uri.AbsolutePath}".TrimEnd('/'), uri.AbsoluteUri));
        }
    }
}
