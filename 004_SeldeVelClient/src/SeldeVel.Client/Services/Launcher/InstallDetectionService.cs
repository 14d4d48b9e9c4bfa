using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Launcher;

// A title counts as installed only when a concrete location shows the
// game is actually there: no presumptions, no assumed prefixes. Unknown titles
// and non-game tools have no probe, so they are never reported as installed.
public static class InstallDetectionService
{
    // Steam folder names under steamapps\common.
    private static readonly string[] AccFolders = { "Assetto Corsa Competizione" };
    private static readonly string[] LmuFolders = { "Le Mans Ultimate" };
    private static readonly string[] Ams2Folders = { "Automobilista 2" };

    /// <summary>
    /// RegistryKey and Executable are what the EA app and Epic scanners search for.
    /// </summary>
    private static readonly Dictionary<string, F1TitleProbe> F1Titles = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["f1_23"] = new("F1 23", "F1_23", "F1_23.exe"),
        ["f1_24"] = new("F1 24", "F1_24", "F1_24.exe"),
        // F1 25's season pack is an add-on with its own Steam app and Epic item.
        ["f1_25"] = new("F1 25", "F1_25", "F1_25.exe",
            SeasonPackSteamAppId: "4148930",
            SeasonPackEpicItemId: "d708d99c3e824ee1902bfd59de811081"),
    };

    private sealed record F1TitleProbe(
        string SteamFolder,
        string RegistryKey,
        string Executable,
        string? SeasonPackSteamAppId = null,
        string? SeasonPackEpicItemId = null);

    /// <summary>
    /// One pass over every registered title, so callers can work from the
    /// snapshot instead of detecting again.
    /// </summary>
    public static IReadOnlyDictionary<string, InstallEvidence> DetectAll()
    {
        var result = new Dictionary<string, InstallEvidence>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in SimulatorCatalog.All)
            result[entry.Id] = Detect(entry.Id);
        return result;
    }

    /// <summary>
    /// Evidence for one catalogue title, or <see cref="InstallEvidence.None"/>
    /// when nothing was found. Steam libraries are asked first, then the
    /// title's other sources.
    /// </summary>
    public static InstallEvidence Detect(string catalogId)
    {
        var title = SimulatorCatalog.Get(catalogId);
        // Coming-soon titles are reported as not installed even when files exist. An unknown ID
        // gives null here and still goes through the probes below.
        if (title?.IsComingSoon == true) return InstallEvidence.None;

        // catalogId must not be null; the instance Equals call would throw.
        if (catalogId.Equals("pista_motorsport", System.StringComparison.OrdinalIgnoreCase))
        {
            var pista = PistaInstallationDiscovery.FindSteam();
            return pista == null ? InstallEvidence.None : InstallEvidence.Found(pista.Root, pista.Source);
        }

        if (string.Equals(catalogId, "assetto_corsa", System.StringComparison.OrdinalIgnoreCase))
        {
            // Assetto Corsa's Steam folder name has no space.
            var acRoot = SteamLibraryScanner.FindCommonFolder("assettocorsa");
            return acRoot == null ? InstallEvidence.None : InstallEvidence.Found(acRoot, InstallSource.SteamLibrary);
        }

        if (string.Equals(catalogId, "acc", System.StringComparison.OrdinalIgnoreCase))
            return FindNamedSteamFolders(AccFolders);

        if (string.Equals(catalogId, "lmu", System.StringComparison.OrdinalIgnoreCase))
            return FindNamedSteamFolders(LmuFolders);

        if (string.Equals(catalogId, "ams2", System.StringComparison.OrdinalIgnoreCase))
            return FindNamedSteamFolders(Ams2Folders);

        if (F1Titles.TryGetValue(catalogId, out var f1))
            return DetectF1Title(f1);

        if (string.Equals(catalogId, "iracing", System.StringComparison.OrdinalIgnoreCase))
        {
            var steam = SteamLibraryScanner.FindCommonFolder("iRacing");
            if (steam != null) return InstallEvidence.Found(steam, InstallSource.SteamLibrary);

            var direct = WindowsInstallScanner.FindIRacing();
            if (direct != null)
            {
                // The source is ProgramFiles when an iRacing folder exists in either Program Files
                // folder, whether or not the found path lies there.
                var inProgramFiles = Directory.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "iRacing")) ||
                                     Directory.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "iRacing"));
                return InstallEvidence.Found(direct, inProgramFiles ? InstallSource.ProgramFiles : InstallSource.WindowsRegistry);
            }
        }

        // Also reached when iRacing is found neither in Steam nor by the Windows scan.
        return InstallEvidence.None;
    }

    /// <summary>
    /// Steam first - it records every version it sold - then EA app, then Epic.
    /// The first confirming source decides; the others are not even asked.
    /// </summary>
    private static InstallEvidence DetectF1Title(F1TitleProbe probe)
    {
        var steam = SteamLibraryScanner.FindCommonFolder(probe.SteamFolder);
        if (steam != null) return InstallEvidence.Found(steam, InstallSource.SteamLibrary);

        var fromEa = EaAppInstallScanner.FindInstallFolder(probe.RegistryKey, probe.Executable);
        if (fromEa != null) return InstallEvidence.Found(fromEa, InstallSource.EaApp);

        var epic = EpicManifestScanner.FindInstallFolder(probe.Executable);
        if (epic != null) return InstallEvidence.Found(epic, InstallSource.EpicStore);

        return InstallEvidence.None;
    }

    /// <summary>
    /// Whether the installed F1 25 has its season pack: a Steam install needs
    /// the add-on's app manifest, an Epic install the installed add-on item.
    /// Other sources are not checked.
    /// </summary>
    public static bool HasF125SeasonPack()
    {
        // Returns false rather than throwing if the F1 25 entry is ever removed from the table.
        if (!F1Titles.TryGetValue("f1_25", out var probe)) return false;

        var evidence = DetectF1Title(probe);
        if (!evidence.IsInstalled) return false;

        // An install found through the EA app always reports no season pack.
        return evidence.Source switch
        {
            InstallSource.SteamLibrary => probe.SeasonPackSteamAppId != null && HasSteamDlcManifest(probe.SeasonPackSteamAppId),
            InstallSource.EpicStore => probe.SeasonPackEpicItemId != null && EpicManifestScanner.HasInstalledAddOn(probe.Executable, probe.SeasonPackEpicItemId),
            _ => false,
        };
    }

    private static bool HasSteamDlcManifest(string appId)
    {
        // An add-on manifest in any Steam library counts; it is not checked against the library
        // that holds F1 25 itself.
        foreach (var root in SteamLibraryScanner.GetLibraryRoots())
        {
            var acf = Path.Combine(root, "steamapps", "appmanifest_" + appId + ".acf");
            try { if (File.Exists(acf)) return true; }
            catch { /* unreadable library contributes nothing */ }
        }
        return false;
    }

    private static InstallEvidence FindNamedSteamFolders(IEnumerable<string> names)
    {
        // The first name in list order that has a folder wins.
        foreach (var name in names)
        {
            var folder = SteamLibraryScanner.FindCommonFolder(name);
            if (folder != null) return InstallEvidence.Found(folder, InstallSource.SteamLibrary);
        }
        return InstallEvidence.None;
    }
}
