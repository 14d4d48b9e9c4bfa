/*
 * Tests for setup library pieces: the AMS2 connector keeping native files as opaque bytes, a diff
 * between two setup snapshots, and mapping LMU track titles found in a log to setup folders. Each
 * test works in a fresh temporary folder under _root, which Dispose removes.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Tests;

public sealed class SetupLibraryTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name gives each test instance its own tree; nothing creates the folder
    /// until a test does.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "seldevel-library-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void AnAms2NativeFileIsKeptAsBytesAndWrittenBackUnchanged()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "ams2")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "quali.vts"), [1, 2, 3, 250]);
        // The text file checks that ListSetups skips other extensions, since exactly one setup
        // must be listed.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a setup");
        var connector = new Ams2SetupConnector();

        var listed = Assert.Single(connector.ListSetups(folder, "formula_v10", "interlagos"));
        Assert.Equal("quali.vts", listed.NativeName);
        // ReadSetup gets empty car and track arguments; the snapshot must be blob-only, carrying
        // the file's bytes, which the write below has to reproduce byte for byte.
        var snapshot = connector.ReadSetup(folder, "", "", listed.NativeName)!;
        Assert.True(Ams2LiveSetupCapture.IsBlobOnly(snapshot));
        Assert.Equal("quali.vts", snapshot.SetupName);

        var target = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        connector.WriteSetup(target, "", "", snapshot.SetupName, snapshot);
        Assert.Equal([1, 2, 3, 250], File.ReadAllBytes(Path.Combine(target, "quali.vts")));
        // Writing refuses a name that climbs out of the target folder, a name with another
        // extension, and an empty snapshot that has no bytes to write.
        Assert.Throws<ArgumentException>(() => connector.WriteSetup(target, "", "", "../quali.vts", snapshot));
        Assert.Throws<ArgumentException>(() => connector.WriteSetup(target, "", "", "quali.ini", snapshot));
        Assert.Throws<InvalidOperationException>(() => connector.WriteSetup(target, "", "", "live.vts", new SetupSnapshot()));
    }

    [Fact]
    public void SnapshotsDifferByEveryChangedOrOneSidedValueWhateverTheNamesCase()
    {
        // Section and key names differ only in case between left and right ("WING" vs "wing"), so
        // the diff must match them case-insensitively; MODE is equal on both sides and must not
        // appear.
        var left = new SetupSnapshot { Sections = new() { ["WING"] = new() { ["VALUE"] = "4", ["MODE"] = "1" }, ["TYRES"] = new() { ["FL"] = "26" } } };
        var right = new SetupSnapshot { Sections = new() { ["wing"] = new() { ["value"] = "6", ["MODE"] = "1" }, ["FUEL"] = new() { ["VALUE"] = "40" } } };

        var rows = SetupDiffService.Diff(left, right);

        // Rows come back ordered by section: FUEL exists only on the right and TYRES only on the
        // left, each with null on the missing side, and WING/VALUE changed from 4 to 6.
        Assert.Equal(
            [("FUEL", "VALUE", null, "40"), ("TYRES", "FL", "26", null), ("WING", "VALUE", "4", "6")],
            rows.Select(r => (r.Section.ToUpperInvariant(), r.Key.ToUpperInvariant(), r.LeftValue, r.RightValue)));
        // A snapshot compared with itself yields no rows.
        Assert.Empty(SetupDiffService.Diff(left, left));
    }

    [Fact]
    public void LmuTrackTitlesFromTheLogLeadASessionsTrackToItsSetupFolder()
    {
        var root = @"C:\Games\LMU\UserData\player\Settings";
        // The second line names the temporary mod file and the third lies outside the settings
        // root, so only the first line may produce a folder-to-title entry.
        var trace = """
            [12.3] Loading setup "C:\Games\LMU\UserData\player\Settings\Sebring\quali.svm" for track "Sebring International Raceway"
            [14.0] Loading setup "C:\Games\LMU\UserData\player\Settings\Sebring\TempModFile.svm" for track "Other"
            [15.1] Loading setup "D:\Elsewhere\Monza\race.svm" for track "Autodromo Nazionale Monza"
            """;

        var observed = LmuSetupLog.TrackTitles(trace, root);
        Assert.Equal(new Dictionary<string, string> { ["Sebring"] = "Sebring International Raceway" }, observed);

        // Merge lets the freshly observed title replace the stored "Old title" for Sebring while
        // keeping Portimao, which the log did not mention.
        var titles = LmuTrackNames.Merge(new Dictionary<string, string> { ["Sebring"] = "Old title", ["Portimao"] = "Algarve" }, observed);
        // Lookups ignore case: a folder gives its title, a title gives its folder, a folder name
        // is accepted as is, and an unknown name gives null.
        Assert.Equal("Sebring International Raceway", LmuTrackNames.Display("sebring", titles));
        Assert.Equal("Sebring", LmuTrackNames.Folder("sebring international raceway", titles, null));
        Assert.Equal("Portimao", LmuTrackNames.Folder("Portimao", titles, null));
        Assert.Null(LmuTrackNames.Folder("Spa", titles, null));
        // Same is false here because the merged map holds more than the observed one.
        Assert.False(LmuTrackNames.Same(observed, titles));
    }
}
