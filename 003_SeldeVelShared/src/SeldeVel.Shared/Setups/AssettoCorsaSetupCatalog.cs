/*
 * Builds a per-car catalog of setup field definitions (display name, tab, range, step and optional
 * discrete options) from the car's data files, reading each loose file under the car folder or,
 * failing that, an entry of the car's data.acd. Load caches one catalog per install path and car
 * id. LoadCore parses setup.ini into fields, then runs enrichment steps that read ratios.rto,
 * final.rto, electronics.ini with its lut files, tyres.ini and car.ini, and add or overwrite
 * entries in that same dictionary. drivetrain.ini is read separately into AcDrivetrainInfo. The
 * public helpers sort section ids into Spanish tab names and map between ids that name the same
 * setting.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace SeldeVel.Shared.Setups;

public static class AssettoCorsaSetupCatalog
{
    /// <summary>
    /// Keyed by "install|car" and compared case-insensitively. No code here removes entries, so a
    /// car's files are read at most once per key for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AcSetupCatalog> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the cached catalog for this install path and car, building it on first request.
    /// </summary>
    public static AcSetupCatalog Load(string? acInstallPath, string carFolderId)
    {
        // A blank car id returns a new empty catalog and is not cached.
        if (string.IsNullOrWhiteSpace(carFolderId))
            return new AcSetupCatalog();

        // A null install path joins as an empty string, giving a key like "|car". Its catalog
        // holds no file data, because ReadCarDataFile returns null without an install path, so
        // Fields is empty and HasLimits is false.
        var cacheKey = acInstallPath + "|" + carFolderId;
        // ConcurrentDictionary.GetOrAdd can run the factory more than once when callers race on
        // the same key, but only one result is stored and returned to all of them.
        return Cache.GetOrAdd(cacheKey, _ => LoadCore(acInstallPath, carFolderId));
    }

    private static AcSetupCatalog LoadCore(string? acInstallPath, string carFolderId)
    {
        // Parsing setup.ini must come before the Enrich steps. Each of them reads the entry parsed
        // from setup.ini, if any, to keep its name and help, and EnrichFinals only runs when
        // setup.ini contains a final-ratio section.
        var setupIni = ReadSetupIni(acInstallPath, carFolderId);
        var fields = string.IsNullOrWhiteSpace(setupIni)
            ? new Dictionary<string, AcSetupFieldDef>(StringComparer.OrdinalIgnoreCase)
            : ParseSetupIni(setupIni);

        EnrichGears(fields, acInstallPath, carFolderId);
        EnrichFinals(fields, acInstallPath, carFolderId);
        EnrichElectronics(fields, acInstallPath, carFolderId);
        EnrichTyres(fields, acInstallPath, carFolderId);
        EnrichFuel(fields, acInstallPath, carFolderId);

        // HasLimits counts every field, including those added only by the enrichment steps, so a
        // car without setup.ini but with ratios.rto still reports true.
        return new AcSetupCatalog
        {
            Fields = fields,
            Drivetrain = ReadDrivetrain(acInstallPath, carFolderId),
            HasLimits = fields.Count > 0
        };
    }

    /// <summary>
    /// The loose file content/cars/&lt;id&gt;/data/&lt;fileName&gt; takes priority. If it is
    /// missing, or reading it throws (the exception is swallowed), the same name is looked up in
    /// the car's data.acd. Returns null when no install path is given.
    /// </summary>
    private static string? ReadCarDataFile(string? acInstallPath, string carFolderId, string fileName)
    {
        if (string.IsNullOrWhiteSpace(acInstallPath))
            return null;

        var carRoot = Path.Combine(acInstallPath, "content", "cars", carFolderId);
        var path = Path.Combine(carRoot, "data", fileName);
        if (File.Exists(path))
        {
            try { return File.ReadAllText(path); }
            catch { }
        }

        return AssettoCorsaAcdReader.TryReadEntry(Path.Combine(carRoot, "data.acd"), fileName);
    }

    private static string? ReadSetupIni(string? acInstallPath, string carFolderId)
    {
        return ReadCarDataFile(acInstallPath, carFolderId, "setup.ini");
    }

    /// <summary>
    /// Turns each [SECTION] into one field keyed by its section id. Key=value lines before the
    /// first header are ignored. A later duplicate section replaces an earlier one, and a repeated
    /// key within a section keeps its last value. Flush writes out the section being collected, so
    /// it runs before each new header and once more after the loop so the last section is not lost.
    /// </summary>
    internal static Dictionary<string, AcSetupFieldDef> ParseSetupIni(string content)
    {
        var result = new Dictionary<string, AcSetupFieldDef>(StringComparer.OrdinalIgnoreCase);
        string? section = null;
        var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        void Flush()
        {
            if (string.IsNullOrWhiteSpace(section))
                return;

            // Without a NAME, the raw section id becomes the display name. The enrichment steps
            // treat that case as "no name" and replace it.
            var name = Get(bag, "NAME") ?? section!;
            var tab = Get(bag, "TAB");
            // MIN, MAX and STEP become null when absent or unparsable. SHOW_CLICKS defaults to 0.
            result[section!] = new AcSetupFieldDef
            {
                SectionId = section!,
                DisplayName = name,
                Tab = InferTab(section!, tab),
                Help = Get(bag, "HELP"),
                Min = ParseNum(Get(bag, "MIN")),
                Max = ParseNum(Get(bag, "MAX")),
                Step = ParseNum(Get(bag, "STEP")),
                ShowClicksMode = ParseInt(Get(bag, "SHOW_CLICKS")) ?? 0
            };
        }

        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                Flush();
                section = line[1..^1].Trim();
                // Each section gets a fresh bag, so keys never carry over from the previous
                // section.
                bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var eq = line.IndexOf('=');
            // Skips lines with no '=' or with '=' as the first character, and any pair that
            // appears before a header.
            if (eq <= 0 || section is null)
                continue;

            bag[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        Flush();
        return result;
    }

    /// <summary>
    /// The TAB label from setup.ini wins when it maps to a specific tab. Only when it is missing or
    /// maps to a generic bucket (Otros/Other/Misc) does the section id decide. Example: "CAMBER_LF"
    /// with no TAB gives "Otros" from HumanizeTab, so it falls through to the id rules and returns
    /// "Alineación".
    /// </summary>
    public static string InferTab(string sectionId, string? tab)
    {
        var fromAc = HumanizeTab(tab ?? "");
        if (!string.Equals(fromAc, "Otros", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fromAc, "Other", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fromAc, "Misc", StringComparison.OrdinalIgnoreCase))
        {
            return fromAc;
        }

        // Removes a compound suffix before matching, so "PRESSURE_LF_C2" is matched as
        // "PRESSURE_LF" and lands in "Neumáticos".
        var id = StripCompoundSuffix(sectionId);
        if (IsGearSection(id) || IsFinalSection(id) || IsReverseSection(id))
            return "Transmisión";

        // The first matching block wins, so order matters. "BRAKE_CURVE_X" returns "General"
        // because that block runs before the Frenos block, which would match any BRAKE prefix.
        // Likewise "BRAKE_PEDAL" is caught earlier by the PEDAL check.
        if (id.StartsWith("DIFF", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("CENTER_DIFF", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("AWD_", StringComparison.OrdinalIgnoreCase))
        {
            return "Diferencial";
        }

        if (id.Equals("ABS", StringComparison.OrdinalIgnoreCase)
            || id.Equals("TRACTION_CONTROL", StringComparison.OrdinalIgnoreCase)
            || id.Equals("TC", StringComparison.OrdinalIgnoreCase))
        {
            return "Electrónica";
        }

        if (id.Equals("FUEL", StringComparison.OrdinalIgnoreCase)
            || id.Equals("ENGINE_LIMITER", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("ENGINE_MAP", StringComparison.OrdinalIgnoreCase)
            || id.Equals("COAST_TORQUE_MULT", StringComparison.OrdinalIgnoreCase)
            || id.Contains("PEDAL", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("GAS_CURVE", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("BRAKE_CURVE", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("THROTTLE_CURVE", StringComparison.OrdinalIgnoreCase))
        {
            return "General";
        }

        if (id.Equals("TYRES", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("PRESSURE", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("TYRE_", StringComparison.OrdinalIgnoreCase))
        {
            return "Neumáticos";
        }

        if (id.StartsWith("WING", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("SPLITTER", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("RIDE_HEIGHT", StringComparison.OrdinalIgnoreCase))
        {
            return "Aerodinámica";
        }

        if (id.StartsWith("CAMBER", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("TOE", StringComparison.OrdinalIgnoreCase))
        {
            return "Alineación";
        }

        if (id.StartsWith("DAMP", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("DAMPER", StringComparison.OrdinalIgnoreCase))
        {
            return "Amortiguación";
        }

        if (id.StartsWith("ARB", StringComparison.OrdinalIgnoreCase)
            || id.Contains("ANTIROLL", StringComparison.OrdinalIgnoreCase)
            || id.Contains("ANTI_ROLL", StringComparison.OrdinalIgnoreCase))
        {
            return "Barras";
        }

        // Any id containing BIAS lands here, e.g. "FRONT_BIAS" or "REAR_BIAS".
        if (id.Contains("BIAS", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("BRAKE", StringComparison.OrdinalIgnoreCase)
            || id.Equals("FRONT_BIAS", StringComparison.OrdinalIgnoreCase))
        {
            return "Frenos";
        }

        if (id.StartsWith("SPRING", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("ROD_LENGTH", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("PACKER", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("BUMP_STOP", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("BUMPSTOP", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("PROGRESSIVE", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("HELPER_SPRING", StringComparison.OrdinalIgnoreCase))
        {
            return "Suspensión";
        }

        return "Otros";
    }

    /// <summary>
    /// Removes a trailing "_C&lt;digits&gt;" segment, with C in either case. Example: "TYRES_C3"
    /// becomes "TYRES". The last '_' must not be the first character and must be followed by at
    /// least two characters, so "TYRES_C" and "_C1" come back unchanged, as does "CAMBER_LF", whose
    /// suffix does not start with C.
    /// </summary>
    public static string StripCompoundSuffix(string sectionId)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
            return sectionId;

        var idx = sectionId.LastIndexOf('_');
        if (idx <= 0 || idx >= sectionId.Length - 2)
            return sectionId;

        var suffix = sectionId[(idx + 1)..];
        if (suffix.Length >= 2 && (suffix[0] == 'C' || suffix[0] == 'c') && suffix.Skip(1).All(char.IsDigit))
            return sectionId[..idx];

        return sectionId;
    }

    /// <summary>
    /// Matches any INTERNAL_GEAR_ prefix, or a GEAR_ id that has at least one character after
    /// "GEAR_" and ends in a digit. So "GEAR_10" counts, while "GEAR_R" does not and is handled by
    /// IsReverseSection.
    /// </summary>
    public static bool IsGearSection(string sectionId)
    {
        return sectionId.StartsWith("INTERNAL_GEAR_", StringComparison.OrdinalIgnoreCase)
            || (sectionId.StartsWith("GEAR_", StringComparison.OrdinalIgnoreCase)
                && sectionId.Length > 5
                && char.IsDigit(sectionId[^1]));
    }

    public static bool IsFinalSection(string sectionId)
    {
        return sectionId.Equals("FINAL_RATIO", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("FINAL_GEAR_RATIO", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("FINAL_GEAR", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("FINAL", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsReverseSection(string sectionId)
    {
        return sectionId.Equals("GEAR_R", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("GEAR_REVERSE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the other id that names the same setting. INTERNAL_GEAR_n is numbered one above the
    /// gear it represents, so "INTERNAL_GEAR_3" maps to "GEAR_2". FINAL_RATIO maps to
    /// FINAL_GEAR_RATIO, and the other final ids map to FINAL_RATIO. TC and TRACTION_CONTROL map to
    /// each other. Any other gear id, including "INTERNAL_GEAR_1", returns itself. Everything else,
    /// such as "GEAR_R", returns null.
    /// </summary>
    public static string? ResolveCatalogId(string sectionId)
    {
        if (sectionId.StartsWith("INTERNAL_GEAR_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(sectionId["INTERNAL_GEAR_".Length..], out var setupGear)
            && setupGear >= 2)
        {
            return "GEAR_" + (setupGear - 1);
        }

        if (sectionId.Equals("FINAL_RATIO", StringComparison.OrdinalIgnoreCase))
            return "FINAL_GEAR_RATIO";

        if (sectionId.Equals("FINAL_GEAR_RATIO", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("FINAL_GEAR", StringComparison.OrdinalIgnoreCase)
            || sectionId.Equals("FINAL", StringComparison.OrdinalIgnoreCase))
        {
            return "FINAL_RATIO";
        }

        if (sectionId.Equals("TC", StringComparison.OrdinalIgnoreCase))
            return "TRACTION_CONTROL";
        if (sectionId.Equals("TRACTION_CONTROL", StringComparison.OrdinalIgnoreCase))
            return "TC";

        if (IsGearSection(sectionId))
            return sectionId;

        return null;
    }

    /// <summary>
    /// Same result as ResolveCatalogId, including its final-ratio and TC mappings.
    /// </summary>
    public static string? GearCatalogId(string sectionId) => ResolveCatalogId(sectionId);

    /// <summary>
    /// Gets the displayed gear number using the same offset as ResolveCatalogId: "INTERNAL_GEAR_4"
    /// gives 3 and "GEAR_2" gives 2. "GEAR_R", "GEAR_0" and "INTERNAL_GEAR_1" return false and
    /// leave number at 0.
    /// </summary>
    public static bool TryGearNumber(string sectionId, out int number)
    {
        number = 0;
        if (sectionId.StartsWith("INTERNAL_GEAR_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(sectionId["INTERNAL_GEAR_".Length..], out var direct)
            && direct >= 2)
        {
            number = direct - 1;
            return true;
        }

        if (sectionId.StartsWith("GEAR_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(sectionId["GEAR_".Length..], out var flat)
            && flat > 0)
        {
            number = flat;
            return true;
        }

        return false;
    }

    /// <summary>
    /// When ratios.rto yields any values, defines GEAR_1..GEAR_8 and
    /// INTERNAL_GEAR_2..INTERNAL_GEAR_9 whether or not setup.ini has them. Each gets the same ratio
    /// list as its discrete choices. Any limits from setup.ini are replaced, and only the name and
    /// help are kept.
    /// </summary>
    private static void EnrichGears(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId)
    {
        var ratios = ReadRatios(acInstallPath, carFolderId);
        if (ratios.Count == 0)
            return;

        static void AddGear(
            Dictionary<string, AcSetupFieldDef> targetFields,
            IReadOnlyList<double> catalogRatios,
            string id,
            string displayName)
        {
            // prev may be null. A display name equal to the raw id counts as missing, so the
            // ordinal label replaces it.
            targetFields.TryGetValue(id, out var prev);
            targetFields[id] = new AcSetupFieldDef
            {
                SectionId = id,
                DisplayName = string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == id
                    ? displayName
                    : prev.DisplayName,
                Tab = "Transmisión",
                Help = prev?.Help,
                Min = catalogRatios[0],
                Max = catalogRatios[^1],
                Step = 0.01,
                ShowClicksMode = 2,
                DiscreteValues = catalogRatios
            };
        }

        for (var gear = 1; gear <= 8; gear++)
            AddGear(fields, ratios, "GEAR_" + gear, gear + "ª");

        // The label shifts down by one to match ResolveCatalogId, so INTERNAL_GEAR_2 is shown as
        // "1ª" and INTERNAL_GEAR_9 as "8ª".
        for (var @internal = 2; @internal <= 9; @internal++)
            AddGear(fields, ratios, "INTERNAL_GEAR_" + @internal, (@internal - 1) + "ª");
    }

    private static void EnrichFinals(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId)
    {
        // Runs only if setup.ini produced some final-ratio section, including a bare "FINAL".
        // Otherwise final.rto is not read.
        var hasFinalInSetup = fields.Keys.Any(IsFinalSection);
        if (!hasFinalInSetup)
            return;

        var ratios = ReadRatioFile(acInstallPath, carFolderId, "final.rto");
        if (ratios.Count == 0)
            return;

        static string FinalDisplayName(AcSetupFieldDef? prev, string id) =>
            string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == id
                ? "Relación final"
                : prev.DisplayName;

        // The three ids are always written together with the same final.rto list. A parsed "FINAL"
        // entry is not in this list and stays as setup.ini defined it.
        foreach (var id in new[] { "FINAL_RATIO", "FINAL_GEAR_RATIO", "FINAL_GEAR" })
        {
            fields.TryGetValue(id, out var prev);
            fields[id] = new AcSetupFieldDef
            {
                SectionId = id,
                DisplayName = FinalDisplayName(prev, id),
                Tab = "Transmisión",
                Help = prev?.Help,
                Min = ratios[0],
                Max = ratios[^1],
                Step = 0.01,
                ShowClicksMode = 2,
                DiscreteValues = ratios
            };
        }
    }

    /// <summary>
    /// Reads only the [GEARS] section of drivetrain.ini. Forward ratios come from GEAR_1 upward and
    /// stop at the first missing or unparsable key, with at most ten. Example: GEAR_1..GEAR_6 with
    /// COUNT=5 gives five ratios and GearCount 5. If COUNT is absent, GearCount is the number of
    /// ratios read. If COUNT is larger than that, GearCount reports COUNT while ForwardGears stays
    /// shorter.
    /// </summary>
    private static AcDrivetrainInfo ReadDrivetrain(string? acInstallPath, string carFolderId)
    {
        var content = ReadCarDataFile(acInstallPath, carFolderId, "drivetrain.ini");
        if (string.IsNullOrWhiteSpace(content))
            return new AcDrivetrainInfo();

        var section = "";
        var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Reaching any header after [GEARS] ends the scan, so later sections, and a second
                // [GEARS], are never read.
                if (section.Equals("GEARS", StringComparison.OrdinalIgnoreCase))
                    break;
                section = line[1..^1].Trim();
                continue;
            }

            if (!section.Equals("GEARS", StringComparison.OrdinalIgnoreCase))
                continue;

            var eq = line.IndexOf('=');
            if (eq <= 0)
                continue;

            bag[line[..eq].Trim()] = AcSetupValueCodec.StripInlineComment(line[(eq + 1)..].Trim());
        }

        var forward = new List<double>();
        for (var i = 1; i <= 10; i++)
        {
            if (!bag.TryGetValue("GEAR_" + i, out var raw) || !AcSetupValueCodec.TryParseRaw(raw, out var ratio))
                break;
            forward.Add(ratio);
        }

        var count = ParseInt(Get(bag, "COUNT")) ?? forward.Count;
        // COUNT of zero or below does nothing to the list, but it is still returned as GearCount.
        if (count > 0 && count < forward.Count)
            forward.RemoveRange(count, forward.Count - count);

        double? finalRatio = null;
        if (bag.TryGetValue("FINAL", out var fin) && AcSetupValueCodec.TryParseRaw(fin, out var finalRaw))
            finalRatio = finalRaw;

        double? reverseRatio = null;
        if (bag.TryGetValue("GEAR_R", out var rev) && AcSetupValueCodec.TryParseRaw(rev, out var revRaw))
            reverseRatio = revRaw;

        return new AcDrivetrainInfo
        {
            GearCount = count,
            FinalRatio = finalRatio,
            ReverseRatio = reverseRatio,
            ForwardGears = forward
        };
    }

    /// <summary>
    /// Accepts the same three ids that InferTab puts under "Electrónica".
    /// </summary>
    public static bool IsElectronicsSection(string sectionId) =>
        sectionId.Equals("ABS", StringComparison.OrdinalIgnoreCase)
        || sectionId.Equals("TRACTION_CONTROL", StringComparison.OrdinalIgnoreCase)
        || sectionId.Equals("TC", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs a min, a max, a positive step and a span of at least about one unit. The tolerance
    /// absorbs floating-point error in a span of exactly 1. Example: 0..1 step 1 gives true, and
    /// 0..0.5 gives false.
    /// </summary>
    public static bool HasUsableRange(AcSetupFieldDef? def) =>
        def is { Min: not null, Max: not null, Step: > 0 }
        && def.Max.Value - def.Min.Value >= 0.999999;

    /// <summary>
    /// Any id other than ABS, including "TC", comes out as TRACTION_CONTROL. The range is forced to
    /// 0..12 in steps of 1, while the name, help, click mode, discrete options and caption from
    /// prev are kept.
    /// </summary>
    public static AcSetupFieldDef ApplyElectronicsDefaults(string sectionId, AcSetupFieldDef? prev)
    {
        var isAbs = sectionId.Equals("ABS", StringComparison.OrdinalIgnoreCase);
        return new AcSetupFieldDef
        {
            SectionId = isAbs ? "ABS" : "TRACTION_CONTROL",
            DisplayName = string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == sectionId
                ? isAbs ? "ABS" : "Control de tracción"
                : prev.DisplayName,
            Tab = "Electrónica",
            Help = prev?.Help,
            Min = 0,
            Max = 12,
            Step = 1,
            ShowClicksMode = prev?.ShowClicksMode ?? 0,
            DiscreteValues = prev?.DiscreteValues,
            DiscreteLabels = prev?.DiscreteLabels,
            RangeCaption = prev?.RangeCaption
        };
    }

    /// <summary>
    /// Without electronics.ini, any ABS or TRACTION_CONTROL definition from setup.ini is left
    /// exactly as parsed.
    /// </summary>
    private static void EnrichElectronics(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId)
    {
        var electronicsIni = ReadCarDataFile(acInstallPath, carFolderId, "electronics.ini");
        if (string.IsNullOrWhiteSpace(electronicsIni))
            return;

        TryAddElectronicsLevel(fields, acInstallPath, carFolderId, electronicsIni, "ABS", "ABS", "abs.lut");
        TryAddElectronicsLevel(fields, acInstallPath, carFolderId, electronicsIni, "TRACTION_CONTROL", "Control de tracción", "tc.lut");
    }

    private static void TryAddElectronicsLevel(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId,
        string electronicsIni,
        string sectionId,
        string displayName,
        string defaultLut)
    {
        // Skips the setting when electronics.ini has no such section and setup.ini did not define
        // it. Only the exact id passed is looked up, so a field parsed as "TC" is not consulted
        // here.
        var section = ReadIniSection(electronicsIni, sectionId);
        if (section.Count == 0 && !fields.ContainsKey(sectionId))
            return;

        fields.TryGetValue(sectionId, out var prev);
        // A setup.ini definition that starts at 0 and has a usable range is kept. Any other
        // definition is rebuilt as 0..maxClick in steps of 1.
        if (prev is { Min: 0 } && HasUsableRange(prev))
            return;

        var curve = Get(section, "CURVE");
        // The section's CURVE key names the lut file. Without it, abs.lut or tc.lut is used.
        var lutName = string.IsNullOrWhiteSpace(curve) ? defaultLut : curve;
        var maxClick = ReadElectronicsClickMax(acInstallPath, carFolderId, lutName);

        fields[sectionId] = new AcSetupFieldDef
        {
            SectionId = sectionId,
            DisplayName = string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == sectionId
                ? displayName
                : prev.DisplayName,
            Tab = "Electrónica",
            Help = prev?.Help,
            Min = 0,
            Max = maxClick,
            Step = 1,
            ShowClicksMode = prev?.ShowClicksMode ?? 0
        };
    }

    /// <summary>
    /// Returns the highest level in the lut's first column, but never less than 12. The result is
    /// exactly 12 when the file is missing, when any first-column value is non-integer or outside
    /// 0..20, or when fewer than two distinct levels are found. Example: levels 0..15 give 15, and
    /// levels 0..8 give 12.
    /// </summary>
    private static int ReadElectronicsClickMax(
        string? acInstallPath,
        string carFolderId,
        string fileName)
    {
        var content = ReadCarDataFile(acInstallPath, carFolderId, fileName);
        if (string.IsNullOrWhiteSpace(content))
            return 12;

        var clicks = new HashSet<int>();
        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            var first = line;
            // Separators are tried in this fixed order, and the first one found after position 0
            // cuts the token. A line with none of them is parsed whole.
            foreach (var sep in new[] { '|', ',', ';', ' ', '\t' })
            {
                var idx = first.IndexOf(sep);
                if (idx > 0)
                {
                    first = first[..idx].Trim();
                    break;
                }
            }

            if (!AcSetupValueCodec.TryParseRaw(first, out var raw0))
                continue;

            // A single non-integer level makes the whole result 12, rather than skipping that
            // line.
            if (Math.Abs(raw0 - Math.Round(raw0, MidpointRounding.AwayFromZero)) > 1e-6)
                return 12;

            if (raw0 is < 0 or > 20)
                return 12;

            clicks.Add((int)Math.Round(raw0, MidpointRounding.AwayFromZero));
        }

        if (clicks.Count < 2)
            return 12;

        return Math.Max(clicks.Max(), 12);
    }

    /// <summary>
    /// Collects compounds from the front sections of tyres.ini ([FRONT], [FRONT_1], ...) in file
    /// order. Rear sections are ignored, so each compound is counted once. It then writes a TYRES
    /// field whose choices are positional indexes and whose labels are the compound names. This
    /// replaces any setup.ini limits, keeping only the name and help.
    /// </summary>
    private static void EnrichTyres(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId)
    {
        var content = ReadCarDataFile(acInstallPath, carFolderId, "tyres.ini");
        if (string.IsNullOrWhiteSpace(content))
            return;

        var names = new List<string>();
        var shorts = new List<string>();
        string? section = null;
        var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        void FlushTyre()
        {
            if (section is null || !IsFrontCompoundSection(section))
                return;

            var name = Get(bag, "NAME");
            var shortName = Get(bag, "SHORT_NAME");
            // The label prefers NAME, then SHORT_NAME, then the section id. The short caption
            // falls back to that label.
            var display = string.IsNullOrWhiteSpace(name) ? (shortName ?? section) : name;
            names.Add(display!);
            shorts.Add(string.IsNullOrWhiteSpace(shortName) ? display! : shortName!);
        }

        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                FlushTyre();
                section = line[1..^1].Trim();
                bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq <= 0 || section is null)
                continue;

            bag[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        FlushTyre();

        // With no front compounds found, any setup.ini TYRES entry is left untouched.
        if (names.Count == 0)
            return;

        fields.TryGetValue("TYRES", out var prev);
        // Values are positions, not compound ids. Three compounds give 0, 1, 2 and Max 2.
        var values = new double[names.Count];
        for (var i = 0; i < names.Count; i++)
            values[i] = i;

        fields["TYRES"] = new AcSetupFieldDef
        {
            SectionId = "TYRES",
            DisplayName = string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == "TYRES"
                ? "Compuesto"
                : prev.DisplayName,
            Tab = "Neumáticos",
            Help = prev?.Help,
            Min = 0,
            Max = names.Count - 1,
            Step = 1,
            ShowClicksMode = 0,
            DiscreteValues = values,
            DiscreteLabels = names,
            RangeCaption = shorts.Count > 0 ? string.Join(" · ", shorts) : null
        };
    }

    /// <summary>
    /// The part after "FRONT_" must parse as an integer, so a section like "FRONT_EXTRA" is not
    /// treated as a compound.
    /// </summary>
    private static bool IsFrontCompoundSection(string section) =>
        section.Equals("FRONT", StringComparison.OrdinalIgnoreCase)
        || (section.StartsWith("FRONT_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(section["FRONT_".Length..], out _));

    /// <summary>
    /// A FUEL entry from setup.ini with min, max and a positive step is kept as is. Otherwise
    /// MAX_FUEL from car.ini fills the gaps. Example: no FUEL in setup.ini and MAX_FUEL=65 gives
    /// 1..65 in steps of 1 under "General". When neither source has anything, no FUEL field is
    /// added.
    /// </summary>
    private static void EnrichFuel(
        Dictionary<string, AcSetupFieldDef> fields,
        string? acInstallPath,
        string carFolderId)
    {
        fields.TryGetValue("FUEL", out var prev);
        if (prev is { Min: not null, Max: not null, Step: > 0 })
            return;

        var car = ReadCarDataFile(acInstallPath, carFolderId, "car.ini");
        var fuelSection = ReadIniSection(car ?? "", "FUEL");
        var maxFuel = ParseNum(Get(fuelSection, "MAX_FUEL"));
        if (maxFuel is null && prev is null)
            return;

        FillLimits(
            fields,
            "FUEL",
            "Combustible",
            "General",
            prev?.Min ?? 1,
            prev?.Max ?? maxFuel ?? 100,
            prev?.Step ?? 1,
            prev);
    }

    /// <summary>
    /// Every non-null limit on prev wins, and the passed values only fill gaps. The tab is replaced
    /// only when prev has none or "Otros". An explicit rangeCaption overrides prev's caption.
    /// </summary>
    private static void FillLimits(
        Dictionary<string, AcSetupFieldDef> fields,
        string sectionId,
        string displayName,
        string tab,
        double min,
        double max,
        double step,
        AcSetupFieldDef? prev,
        string? rangeCaption = null)
    {
        fields[sectionId] = new AcSetupFieldDef
        {
            SectionId = sectionId,
            DisplayName = string.IsNullOrWhiteSpace(prev?.DisplayName) || prev.DisplayName == sectionId
                ? displayName
                : prev.DisplayName,
            Tab = string.IsNullOrWhiteSpace(prev?.Tab) || prev.Tab == "Otros" ? tab : prev.Tab,
            Help = prev?.Help,
            Min = prev?.Min ?? min,
            Max = prev?.Max ?? max,
            Step = prev?.Step ?? step,
            ShowClicksMode = prev?.ShowClicksMode ?? 0,
            DiscreteValues = prev?.DiscreteValues,
            DiscreteLabels = prev?.DiscreteLabels,
            RangeCaption = rangeCaption ?? prev?.RangeCaption
        };
    }

    /// <summary>
    /// Returns the key/value pairs of the first section whose name matches case-insensitively, and
    /// stops at the next header after it. A missing section or empty content gives an empty
    /// dictionary. Values are stored unprocessed here, and Get applies StripInlineComment when they
    /// are read.
    /// </summary>
    private static Dictionary<string, string> ReadIniSection(string content, string sectionId)
    {
        var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(content))
            return bag;

        string? section = null;
        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                if (section is not null && section.Equals(sectionId, StringComparison.OrdinalIgnoreCase))
                    break;
                section = line[1..^1].Trim();
                continue;
            }

            if (section is null || !section.Equals(sectionId, StringComparison.OrdinalIgnoreCase))
                continue;

            var eq = line.IndexOf('=');
            if (eq > 0)
                bag[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }

        return bag;
    }

    private static IReadOnlyList<double> ReadRatios(string? acInstallPath, string carFolderId)
    {
        return ReadRatioFile(acInstallPath, carFolderId, "ratios.rto");
    }

    /// <summary>
    /// Each remaining line contributes at most one value and unparsable lines are skipped. Order is
    /// kept as in the file, with no sorting or removal of duplicates, which callers rely on when
    /// taking the first and last values as Min and Max.
    /// </summary>
    private static IReadOnlyList<double> ReadRatioFile(string? acInstallPath, string carFolderId, string fileName)
    {
        var content = ReadCarDataFile(acInstallPath, carFolderId, fileName);
        if (string.IsNullOrWhiteSpace(content))
            return [];

        var list = new List<double>();
        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            // formato tipo "4|3.83" o solo número
            var pipe = line.LastIndexOf('|');
            var token = pipe >= 0 ? line[(pipe + 1)..].Trim() : line;
            if (AcSetupValueCodec.TryParseRaw(token, out var v))
                list.Add(v);
        }

        return list;
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant. Unknown labels are kept trimmed, and
    /// a blank label becomes "Otros", which sends InferTab on to its id rules.
    /// </summary>
    private static string HumanizeTab(string tab) => tab.ToUpperInvariant() switch
    {
        "AERO" => "Aerodinámica",
        "TYRES" or "TIRES" => "Neumáticos",
        "ALIGNMENT" => "Alineación",
        "HEAVE" or "SUSPENSION" or "SUSPENSIONS" or "SUSPENSION ADVANCED"
            or "SUSPENSION ADV." or "SUSPENSION ADV" or "SUSPENSION HEAVE" => "Suspensión",
        "DAMPER" or "DAMPERS" => "Amortiguación",
        "DIFF" or "DRIVETRAIN" or "DIFFERENTIAL" => "Diferencial",
        "ELECTRONICS" => "Electrónica",
        "BRAKE" or "BRAKES" => "Frenos",
        "GEARS" or "GEARBOX" or "TRANSMISSION" => "Transmisión",
        "PEDAL" or "PEDALS" or "GENERIC" or "GENERAL" => "General",
        "ARBS" or "ANTI-ROLL" or "BARRAS ESTABILIZADORAS" or "ANTIROLL" => "Barras",
        "MISC" or "OTHER" or "OTHERS" or "MISCELLANEOUS" => "Otros",
        _ => string.IsNullOrWhiteSpace(tab) ? "Otros" : tab.Trim()
    };

    /// <summary>
    /// A key whose value is blank counts as missing, so "NAME=" falls back just like an absent
    /// NAME.
    /// </summary>
    private static string? Get(Dictionary<string, string> bag, string key) =>
        bag.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
            ? AcSetupValueCodec.StripInlineComment(v)
            : null;

    /// <summary>
    /// Null for blank or unparsable text, so callers can use ?? defaults.
    /// </summary>
    private static double? ParseNum(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        return AcSetupValueCodec.TryParseRaw(raw, out var v) ? v : null;
    }

    /// <summary>
    /// Integer style only, in the invariant culture, so "3.0" or "2.5" gives null and the caller's
    /// default applies.
    /// </summary>
    private static int? ParseInt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        raw = AcSetupValueCodec.StripInlineComment(raw);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }
}
