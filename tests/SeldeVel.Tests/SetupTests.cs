/*
 * Tests for setup handling: Assetto Corsa files, number formatting, content hashing, session setup
 * JSON, LMU garage capture and competitive setup copies. WriteAcFiles builds a minimal install
 * with a car's setup.ini limits and a saved race.ini under a per-instance temp root, which Dispose
 * deletes. The two Assetto Corsa tests use it, one reading the file into a document and one
 * writing an edit back.
 */
using System.Security.Cryptography;
using System.Text;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Tests;

public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test instance in its own tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "seldevel-setups-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    // An Assetto Corsa install holding the car's setup.ini (the game's limits) and a saved setup of it.
    private (string Install, string SetupFile) WriteAcFiles()
    {
        var install = Path.Combine(_root, "assettocorsa");
        var data = Directory.CreateDirectory(Path.Combine(install, "content", "cars", "test_gt3", "data")).FullName;
        // Camber entries hide clicks and give a range in degrees, while the wing shows clicks and
        // a range in whole steps; the tests below rely on this contrast.
        File.WriteAllText(Path.Combine(data, "setup.ini"), """
            [CAMBER_LF]
            SHOW_CLICKS=0
            TAB=ALIGNMENT
            NAME=Camber LF
            MIN=-4.0
            MAX=0.0
            STEP=0.1

            [CAMBER_RF]
            SHOW_CLICKS=0
            TAB=ALIGNMENT
            NAME=Camber RF
            MIN=-4.0
            MAX=0.0
            STEP=0.1

            [WING_1]
            SHOW_CLICKS=1
            TAB=AERO
            NAME=Rear wing
            MIN=0
            MAX=11
            STEP=1
            """);
        var setups = Directory.CreateDirectory(Path.Combine(_root, "setups", "test_gt3", "monza")).FullName;
        var setupFile = Path.Combine(setups, "race.ini");
        // Camber is stored as -25 and -31, which the document shows as -2.5 and -3.1 degrees; the
        // [CAR] MODEL matches the car folder name.
        File.WriteAllText(setupFile, """
            [CAMBER_LF]
            VALUE=-25

            [CAMBER_RF]
            VALUE=-31

            [WING_1]
            VALUE=4

            [CAR]
            MODEL=test_gt3
            """);
        return (install, setupFile);
    }

    [Fact]
    public void AssettoCorsaSetupFileBecomesADocumentWithTheGamesLimits()
    {
        var (install, setupFile) = WriteAcFiles();
        // The raw text from the out parameter is discarded, and the null-forgiving operator
        // assumes the read succeeds.
        var snapshot = AssettoCorsaSetupIO.ReadSetupFile(setupFile, out _)!;

        // The adapter is given a function returning the install path, from which it finds the
        // car's setup.ini limits, as HasLimits confirms.
        var document = new AssettoCorsaGarageAdapter(() => install).ToDocument(snapshot, "Test GT3");

        Assert.Equal("assetto_corsa", document.SimulatorId);
        Assert.Equal("test_gt3", document.CarId);
        Assert.True(document.HasLimits);
        // Tab titles are shown in Spanish, and the aero tab comes first even though ALIGNMENT is
        // listed first in setup.ini.
        Assert.Equal(["Aerodinámica", "Alineación"], document.Tabs.Select(t => t.Title));

        // The file stores camber in tenths; the limits say degrees, so the value is shown scaled.
        var camber = Assert.Single(document.Tabs[1].Cards);
        // CAMBER_LF and CAMBER_RF are merged into one corner card, labelled FL and FR.
        Assert.Equal(SetupCardKind.Corners, camber.Kind);
        Assert.Equal(["FL", "FR"], camber.Fields.Select(f => f.Corner));
        Assert.Equal(["-2.5", "-3.1"], camber.Fields.Select(f => f.DisplayValue));
        Assert.All(camber.Fields, f => Assert.Equal((-4.0, 0.0, 0.1), (f.Min!.Value, f.Max!.Value, f.Step!.Value)));

        // The wing is the only field on the aero tab, and with clicks shown its stored 4 is
        // displayed unscaled.
        var wing = Assert.Single(document.Tabs[0].Cards.SelectMany(c => c.Fields));
        Assert.Equal(("Rear wing", "4", SetupFieldValueKind.Number), (wing.Label, wing.DisplayValue, wing.Kind));
    }

    [Fact]
    public void AnEditedAssettoCorsaValueGoesBackInTheFilesOwnScale()
    {
        var (install, setupFile) = WriteAcFiles();
        var snapshot = AssettoCorsaSetupIO.ReadSetupFile(setupFile, out _)!;
        var adapter = new AssettoCorsaGarageAdapter(() => install);
        var document = adapter.ToDocument(snapshot, "test_gt3");

        // The edit uses a comma as the decimal mark; -3.2 degrees in tenths is -32 in the file.
        document.AllFields.Single(f => f.Id == "CAMBER_LF").DisplayValue = "-3,2";
        var payload = adapter.ToPayload(document, snapshot);

        Assert.Equal("-32", payload.Snapshot.Sections["CAMBER_LF"]["VALUE"]);
        // The untouched right camber keeps its stored value.
        Assert.Equal("-31", payload.Snapshot.Sections["CAMBER_RF"]["VALUE"]);
        // RawText is rebuilt from the sections, so the new value appears in INI form under its
        // section header, using the platform newline.
        Assert.Contains("[CAMBER_LF]" + Environment.NewLine + "VALUE=-32", payload.RawText);
    }

    [Fact]
    public void NumbersReadWithEitherDecimalMarkAndShowWithTheirStepsDecimals()
    {
        // Surrounding spaces are ignored and either a comma or a point works as the decimal mark;
        // text with units and NaN are rejected.
        Assert.True(SetupDisplayFormat.TryParseNumber(" 2,5 ", out var comma));
        Assert.True(SetupDisplayFormat.TryParseNumber("2.5", out var point));
        Assert.Equal(2.5, comma);
        Assert.Equal(comma, point);
        Assert.False(SetupDisplayFormat.TryParseNumber("525 kg/cm", out _));
        Assert.False(SetupDisplayFormat.TryParseNumber("NaN", out _));

        // Output is rounded to the step's decimals: step 0.05 has two, so 27.349999 becomes 27.35;
        // step 1 has none, so 2.6 becomes 3; -0.01 at step 0.1 rounds to zero and prints as 0 with
        // no minus sign.
        Assert.Equal("27.35", SetupDisplayFormat.FormatNumber(27.349999, 0.05));
        Assert.Equal("3", SetupDisplayFormat.FormatNumber(2.6, 1));
        Assert.Equal("0", SetupDisplayFormat.FormatNumber(-0.01, 0.1));
        // A range joins its two formatted ends with an en dash.
        Assert.Equal("-4 – 0", SetupDisplayFormat.FormatRange(-4, 0, 1));
        // Text after the semicolon is dropped and the rest trimmed.
        Assert.Equal("12", SetupDisplayFormat.StripInlineComment(" 12 ; clicks"));
    }

    [Fact]
    public void ContentHashFollowsTheNativeTextElseTheSectionsInAnyOrder()
    {
        const string text = "[WING_1]\nVALUE=4\n";
        var parsed = AssettoCorsaSetupIO.ParseIni(text, "race");
        // When native text is given, the hash is the lowercase hex SHA-256 of its UTF-8 bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
            SetupContentHasher.Compute(parsed, text));
        // The parsed sections then play no part: an empty snapshot with the same text gives the
        // same hash.
        Assert.Equal(SetupContentHasher.Compute(parsed, text), SetupContentHasher.Compute(new SetupSnapshot(), text));

        // Builds a snapshot whose section and key maps ignore case, so the test can vary the
        // names' case.
        SetupSnapshot Sections(params (string Section, string Key, string Value)[] values)
        {
            var snapshot = new SetupSnapshot { Sections = new(StringComparer.OrdinalIgnoreCase) };
            foreach (var (section, key, value) in values)
            {
                if (!snapshot.Sections.TryGetValue(section, out var map))
                    snapshot.Sections[section] = map = new(StringComparer.OrdinalIgnoreCase);
                map[key] = value;
            }

            return snapshot;
        }

        // With null or empty text the hash comes from the sections: their order and name case do
        // not change it, a changed value does, and the result is 64 lowercase hex characters.
        var a = SetupContentHasher.Compute(Sections(("WING_1", "VALUE", "4"), ("ABS", "VALUE", "2")), null);
        Assert.Equal(a, SetupContentHasher.Compute(Sections(("abs", "value", "2"), ("wing_1", "VALUE", "4")), ""));
        Assert.NotEqual(a, SetupContentHasher.Compute(Sections(("WING_1", "VALUE", "5"), ("ABS", "VALUE", "2")), null));
        Assert.Matches("^[0-9a-f]{64}$", a);
    }

    [Fact]
    public void SessionSetupsReadOldBareSnapshotsAsTheAutomaticSetup()
    {
        // A current entry wraps the snapshot with an id, a source and a label.
        var entry = SessionSetupJson.Create(new SetupSnapshot { SetupName = "quali" }, "Library", "Quali");
        var json = SessionSetupJson.Serialize([entry]);
        // Splices into the serialized array a bare snapshot object without the entry wrapper, plus
        // a plain string.
        var legacy = "[" + json[1..^1] + ",{\"SetupName\":\"old\",\"Sections\":{}},\"junk\"]";

        var read = SessionSetupJson.Deserialize(legacy);

        // The string is dropped, and the bare snapshot comes back wrapped with the source Auto.
        Assert.Equal(2, read.Count);
        Assert.Equal((entry.Id, "Library", "Quali", "quali"), (read[0].Id, read[0].Source, read[0].Label, read[0].Snapshot.SetupName));
        Assert.Equal(("Auto", "old"), (read[1].Source, read[1].Snapshot.SetupName));
        // Unparseable JSON yields an empty list rather than an exception.
        Assert.Empty(SessionSetupJson.Deserialize("not json"));
    }

    [Fact]
    public void AnLmuGarageEntryThatIsNotANumberIsKeptAsText()
    {
        // Each garage entry becomes a section: the numbers 3 and 9 are kept as strings, the
        // boolean true becomes "True", and minValue false is left out.
        var read = SessionSetupCapture.FromLmuPlayerGarage("""{"TC":{"value":3,"minValue":0,"maxValue":9},"Lights":{"value":true,"minValue":false}}""");

        Assert.Equal(("3", "9"), (read!.Sections["TC"]["value"], read.Sections["TC"]["maxValue"]));
        Assert.Equal(("True", false), (read.Sections["Lights"]["value"], read.Sections["Lights"].ContainsKey("minValue")));
    }

    [Fact]
    public async Task CompetitiveSetupCopyReadsBackAndRefusesContentThatNoLongerMatchesItsHash()
    {
        var lapId = Guid.NewGuid();
        // Build wraps the native setup bytes for a lap into encoded bytes together with their
        // SHA-256 digest.
        var copy = CompetitiveSetupCopy.Build(lapId, "test_gt3", "monza", Encoding.UTF8.GetBytes("[WING_1]\nVALUE=4\n"), "complete", 0, []);

        // Reading back must give the same digest, parse the wrapped INI into sections and record
        // the native form as text.
        var read = await SetupArtifactCodec.ReadAsync(new MemoryStream(copy.Bytes));
        Assert.Equal(copy.DigestSha256, read.DigestSha256);
        Assert.Equal(("4", "text"), (read.Artifact!.Payload.Sections["WING_1"]["VALUE"], read.Artifact.NativeRepresentation));

        // Changing the embedded value without updating the stored hash must make the read throw.
        var tampered = Encoding.UTF8.GetString(copy.Bytes).Replace("VALUE=4", "VALUE=9");
        await Assert.ThrowsAsync<InvalidDataException>(() => SetupArtifactCodec.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(tampered))));
    }
}
