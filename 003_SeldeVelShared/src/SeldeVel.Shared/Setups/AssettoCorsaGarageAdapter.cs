using System.Globalization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

public sealed class AssettoCorsaGarageAdapter : ISetupGarageAdapter
{
    /// <summary>
    /// The delegate is invoked on each conversion, so a path that changes between calls takes
    /// effect on the next one. When no delegate is given, the default returns null.
    /// </summary>
    private readonly Func<string?> _installPath;

    public AssettoCorsaGarageAdapter(Func<string?>? installPath = null)
    {
        _installPath = installPath ?? (static () => null);
    }

    public string SimulatorId => AssettoCorsaContentNames.SimulatorId;

    public SetupDocument ToDocument(SetupSnapshot snapshot, string carId)
    {
        var root = _installPath();
        // A car folder recorded in the snapshot takes priority over the carId argument.
        var id = AssettoCorsaContentNames.TryGetCarFolderFromSnapshot(snapshot) ?? carId;
        id = AssettoCorsaContentNames.ResolveCarFolderId(root, id);
        var catalog = AssettoCorsaSetupCatalog.Load(root, id);
        var rows = BuildFields(snapshot, catalog);
        return new SetupDocument
        {
            SimulatorId = SimulatorId,
            CarId = id ?? string.Empty,
            HasLimits = catalog.HasLimits,
            Tabs = GroupIntoTabs(rows)
        };
    }

    public SetupGaragePayload ToPayload(SetupDocument document, SetupSnapshot original)
    {
        var root = _installPath();
        var catalog = AssettoCorsaSetupCatalog.Load(root, document.CarId);
        // Edits go into a copy, so the caller's original is left unchanged. Sections and keys that
        // have no editable field carry over as they are.
        var merged = Clone(original);

        foreach (var field in document.AllFields.Where(f => !f.IsReadOnly))
        {
            // The lookup result is not checked, so def may be null. Electronics sections get the
            // same default-range treatment as in BuildFields, so decoding and encoding see the
            // same definition.
            catalog.TryGetField(field.Id, out var def);
            if (AssettoCorsaSetupCatalog.IsElectronicsSection(field.Id) && !AssettoCorsaSetupCatalog.HasUsableRange(def))
                def = AssettoCorsaSetupCatalog.ApplyElectronicsDefaults(field.Id, def);

            // Encode decodes the original raw value to learn whether the file stores clicks, as
            // well as its step, scale and click count.
            var rawOriginal = GetRaw(original, field.Id, field.Key);
            var encoded = Encode(field, rawOriginal, def);
            if (!merged.Sections.TryGetValue(field.Id, out var sec))
            {
                sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                merged.Sections[field.Id] = sec;
            }
            sec[field.Key] = encoded;
        }

        // Parsing the serialized text again makes the returned Snapshot match RawText exactly.
        var raw = AssettoCorsaSetupIO.SerializeSections(merged);
        var parsed = AssettoCorsaSetupIO.ParseIni(raw, original.SetupName);
        return new SetupGaragePayload { Snapshot = parsed, RawText = raw };
    }

    private static List<SetupField> BuildFields(SetupSnapshot snapshot, AcSetupCatalog catalog)
    {
        var rows = new List<SetupField>();
        foreach (var (sectionId, section) in snapshot.Sections)
        {
            // CAR, GEARS, DISPLAY_METHOD and any section starting with "__" never become rows.
            if (SkipSection(sectionId)) continue;
            foreach (var (key, raw) in section)
            {
                catalog.TryGetField(sectionId, out var def);
                if (AssettoCorsaSetupCatalog.IsElectronicsSection(sectionId) && !AssettoCorsaSetupCatalog.HasUsableRange(def))
                    def = AssettoCorsaSetupCatalog.ApplyElectronicsDefaults(sectionId, def);

                // Only the VALUE key of a section becomes a row. A section without a VALUE key
                // produces nothing.
                if (!string.Equals(key, "VALUE", StringComparison.OrdinalIgnoreCase)) continue;
                rows.Add(CreateField(sectionId, key, raw, def, isReadOnly: false));
            }
        }

        // Drivetrain rows are added last, so they only fill in gears, final or reverse that the
        // snapshot did not already supply.
        InjectDrivetrain(rows, catalog);
        return rows;
    }

    private static SetupField CreateField(
        string sectionId,
        string key,
        string rawValue,
        AcSetupFieldDef? def,
        bool isReadOnly)
    {
        // Whether parsing succeeded is not checked; decoding goes ahead with whatever value comes
        // out.
        _ = AcSetupValueCodec.TryParseRaw(rawValue, out var raw);
        var decoded = AcSetupValueCodec.Decode(raw, def);
        var label = def?.DisplayName ?? sectionId;
        if (!string.Equals(key, "VALUE", StringComparison.OrdinalIgnoreCase))
            label = $"{label} · {key}";

        var (shortLabel, corner) = SplitCorner(sectionId, label);
        var step = decoded.DisplayStep;
        var displayLabels = def?.DiscreteLabels;
        // When a definition has discrete values but no labels, each value formatted at a 0.01 step
        // becomes a label. This turns the field into a named choice.
        if ((displayLabels is null || displayLabels.Count == 0) &&
            def?.DiscreteValues is { Count: > 0 } dv)
        {
            displayLabels = dv.Select(v => AcSetupValueCodec.FormatPhysical(v, 0.01)).ToList();
        }

        // Read-only takes precedence. After that, any labels make the field a named choice;
        // otherwise it is a number.
        var kind = isReadOnly
            ? SetupFieldValueKind.ReadOnly
            : displayLabels is { Count: > 0 }
                ? SetupFieldValueKind.NamedChoice
                : SetupFieldValueKind.Number;

        string display;
        if (kind == SetupFieldValueKind.NamedChoice)
        {
            // For choices the raw value is a label index. For example, a raw 2.6 with three labels
            // rounds to 3, is clamped to 2, and shows the third label.
            var idx = IndexFromRaw(raw, displayLabels!.Count);
            display = LabelForIndex(displayLabels!, idx);
        }
        else
        {
            // Read-only ratios show their absolute value, so a negative ratio displays as
            // positive.
            var physical = isReadOnly ? Math.Abs(raw) : decoded.Physical;
            display = AcSetupValueCodec.FormatPhysical(physical, isReadOnly ? 0.01 : step);
        }

        // A caption from the definition wins. Otherwise the fallback is a fixed-value note for
        // read-only rows, then a label count, then the formatted Min–Max range, then empty.
        var range = def?.RangeCaption;
        if (string.IsNullOrWhiteSpace(range))
        {
            if (isReadOnly)
                range = "Fijo del auto";
            else if (displayLabels is { Count: > 0 })
                range = $"{displayLabels.Count} relaciones";
            else if (def?.Min.HasValue == true && def.Max.HasValue == true)
                range = AcSetupValueCodec.FormatRange(def.Min.Value, def.Max.Value, step);
            else
                range = string.Empty;
        }

        // Click stepping is offered only for numeric fields, and only when the file stores clicks
        // or the definition sets a nonzero ShowClicksMode.
        var canStepClick = kind == SetupFieldValueKind.Number &&
            (decoded.StoresClicks || (def?.ShowClicksMode ?? 0) != 0);

        return new SetupField
        {
            Id = sectionId,
            Key = key,
            Tab = AssettoCorsaSetupCatalog.InferTab(sectionId, def?.Tab),
            Label = label,
            ShortLabel = shortLabel,
            Corner = string.IsNullOrWhiteSpace(corner) ? null : corner,
            DisplayValue = display,
            Kind = kind,
            Min = def?.Min,
            Max = def?.Max,
            Step = step > 0 ? step : def?.Step,
            Labels = displayLabels,
            RangeCaption = range,
            IsReadOnly = isReadOnly,
            ShowClickIndex = canStepClick,
            Help = def?.Help
        };
    }

    /// <summary>
    /// Each catalog forward gear gets a read-only GEAR_n row unless some existing row's id already
    /// parses to that gear number. For example, a snapshot with GEAR_1 to GEAR_4 and a six-gear
    /// catalog gains GEAR_5 and GEAR_6. Final and reverse are added only when no matching section
    /// exists and the catalog has that ratio.
    /// </summary>
    private static void InjectDrivetrain(List<SetupField> rows, AcSetupCatalog catalog)
    {
        var dt = catalog.Drivetrain;
        for (int i = 0; i < dt.ForwardGears.Count; i++)
        {
            var gear = i + 1;
            if (rows.Any(r => AssettoCorsaSetupCatalog.TryGearNumber(r.Id, out var n) && n == gear))
                continue;
            rows.Add(ReadOnlyRatio($"GEAR_{gear}", $"{gear}ª", dt.ForwardGears[i]));
        }

        if (!rows.Any(r => AssettoCorsaSetupCatalog.IsFinalSection(r.Id)) && dt.FinalRatio is { } fr)
            rows.Add(ReadOnlyRatio("FINAL_RATIO", "Relación final", fr));

        if (!rows.Any(r => AssettoCorsaSetupCatalog.IsReverseSection(r.Id)) && dt.ReverseRatio is { } rev)
            rows.Add(ReadOnlyRatio("GEAR_R", "Marcha atrás", rev));
    }

    /// <summary>
    /// The ratio is written as invariant text so that CreateField parses it back. The inline
    /// definition places the row in the Transmisión tab.
    /// </summary>
    private static SetupField ReadOnlyRatio(string id, string label, double value) =>
        CreateField(id, "VALUE", value.ToString(CultureInfo.InvariantCulture),
            new AcSetupFieldDef { SectionId = id, DisplayName = label, Tab = "Transmisión", RangeCaption = "Fijo del auto" },
            isReadOnly: true);

    /// <summary>
    /// Within each tab, rows that have a corner are grouped by family key. A family with at least
    /// two distinct corners becomes one Corners card, and its rows leave the single-row list. Every
    /// remaining row becomes its own card. Tabs sort by TabOrder, then by title.
    /// </summary>
    private static IReadOnlyList<SetupTab> GroupIntoTabs(List<SetupField> fields)
    {
        var tabs = new List<SetupTab>();
        foreach (var tabGroup in fields.GroupBy(f => f.Tab))
        {
            var rows = tabGroup.ToList();
            var cards = new List<SetupCardModel>();

            // The groups are materialized into a list before the loop removes their rows from
            // rows.
            foreach (var corners in rows.Where(r => r.Corner is not null)
                .GroupBy(r => FamilyKey(r.Id), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(x => x.Corner).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
                .ToList())
            {
                var ordered = new List<SetupField>();
                foreach (var c in new[] { "F", "FL", "FR", "RL", "RR" })
                {
                    var m = corners.FirstOrDefault(f => f.Corner == c);
                    if (m is not null) ordered.Add(m);
                }

                // Any family member not already placed is appended, such as a second field with
                // the same corner, so no field is dropped from the card.
                ordered.AddRange(corners.Where(f => ordered.All(x => !ReferenceEquals(x, f))));
                cards.Add(new SetupCardModel
                {
                    Title = corners.First().ShortLabel,
                    Kind = SetupCardKind.Corners,
                    Fields = ordered
                });
                foreach (var f in corners)
                    rows.Remove(f);
            }

            // Transmission rows sort by TransmissionSort, and equal keys sort by label. Rows in
            // other tabs keep their snapshot order.
            var singles = string.Equals(tabGroup.Key, "Transmisión", StringComparison.OrdinalIgnoreCase)
                ? rows.OrderBy(TransmissionSort).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
                : rows.AsEnumerable();
            foreach (var f in singles)
            {
                cards.Add(new SetupCardModel
                {
                    Title = f.Label,
                    Kind = f.Kind == SetupFieldValueKind.NamedChoice
                        ? SetupCardKind.NamedChoice
                        : SetupCardKind.Single,
                    Fields = [f]
                });
            }

            tabs.Add(new SetupTab { Title = tabGroup.Key, Cards = cards });
        }

        return tabs
            .OrderBy(t => TabOrder(t.Title))
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Gear ids return their gear number, so GEAR_3 gives 3. Unrecognized rows give 40, final gives
    /// 50 and reverse gives 60, so gears numbered below 40 come first and reverse comes last.
    /// </summary>
    private static int TransmissionSort(SetupField row)
    {
        if (AssettoCorsaSetupCatalog.TryGearNumber(row.Id, out var n))
            return n;
        if (AssettoCorsaSetupCatalog.IsFinalSection(row.Id))
            return 50;
        if (AssettoCorsaSetupCatalog.IsReverseSection(row.Id))
            return 60;
        return 40;
    }

    private static string Encode(SetupField field, string? originalRaw, AcSetupFieldDef? def)
    {
        // For a choice, the index of the label matching the trimmed display text is written,
        // ignoring case. A numeric display is used as an index instead, and anything else falls
        // back to 0.
        if (field.Kind == SetupFieldValueKind.NamedChoice)
        {
            var labels = field.Labels;
            if (labels is { Count: > 0 })
            {
                var idx = IndexOfLabel(labels, field.DisplayValue);
                if (idx < 0 && SetupDisplayFormat.TryParseNumber(field.DisplayValue, out var num))
                    idx = IndexFromRaw(num, labels.Count);
                return Math.Max(0, idx).ToString(CultureInfo.InvariantCulture);
            }
        }

        // Text that does not parse as a number is written back as is, trimmed.
        if (!SetupDisplayFormat.TryParseNumber(field.DisplayValue, out var physical))
            return field.DisplayValue.Trim();

        var discrete = def?.DiscreteValues;
        if (discrete is { Count: > 0 })
        {
            var best = 0;
            var bestDist = double.MaxValue;
            for (var i = 0; i < discrete.Count; i++)
            {
                var d = Math.Abs(discrete[i] - physical);
                // The strict comparison keeps the earlier index on a tie. For example, values 1.0
                // and 2.0 with physical 1.5 give index 0.
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best.ToString(CultureInfo.InvariantCulture);
        }

        _ = AcSetupValueCodec.TryParseRaw(originalRaw, out var rawOld);
        var old = AcSetupValueCodec.Decode(rawOld, def);
        // Min falls back from the field to the definition to 0. Step comes from the original
        // decode when it is positive, otherwise from the field, otherwise 1.
        var min = field.Min ?? def?.Min ?? 0;
        var step = old.DisplayStep > 0 ? old.DisplayStep : field.Step ?? 1;
        return AcSetupValueCodec.ToFileValue(
            physical,
            old.StoresClicks,
            min,
            step,
            old.MaxClicks ?? 0,
            old.FileScale);
    }

    private static string? GetRaw(SetupSnapshot snapshot, string sectionId, string key) =>
        snapshot.Sections.TryGetValue(sectionId, out var sec) && sec.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// The arrays and every section dictionary are copied, with case-insensitive keys, so that
    /// writing to the clone does not change the source. RecordedAt is set to the current UTC time.
    /// </summary>
    private static SetupSnapshot Clone(SetupSnapshot s)
    {
        var clone = new SetupSnapshot
        {
            SetupName = s.SetupName,
            RecordedAt = DateTime.UtcNow,
            FrontWing = s.FrontWing,
            RearWing = s.RearWing,
            FrontBrakeBias = s.FrontBrakeBias,
            BrakePower = s.BrakePower,
            DifferentialPower = s.DifferentialPower,
            DifferentialCoast = s.DifferentialCoast,
            TyrePressuresCold = (float[])s.TyrePressuresCold.Clone(),
            CamberAngles = (float[])s.CamberAngles.Clone(),
            ToeAngles = (float[])s.ToeAngles.Clone(),
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        };
        foreach (var (k, v) in s.Sections)
            clone.Sections[k] = new Dictionary<string, string>(v, StringComparer.OrdinalIgnoreCase);
        return clone;
    }

    private static bool SkipSection(string sectionId) =>
        sectionId.Equals("CAR", StringComparison.OrdinalIgnoreCase) ||
        sectionId.Equals("GEARS", StringComparison.OrdinalIgnoreCase) ||
        sectionId.Equals("DISPLAY_METHOD", StringComparison.OrdinalIgnoreCase) ||
        sectionId.StartsWith("__", StringComparison.Ordinal);

    /// <summary>
    /// Unknown tabs get 20 and sort last, ordered by title among themselves.
    /// </summary>
    private static int TabOrder(string? tab) => tab switch
    {
        "Aerodinámica" => 0,
        "Neumáticos" => 1,
        "Alineación" => 2,
        "Suspensión" => 3,
        "Amortiguación" => 4,
        "Barras" => 5,
        "Diferencial" => 6,
        "Frenos" => 7,
        "Electrónica" => 8,
        "Transmisión" or "Caja" => 9,
        "General" => 10,
        _ => 20
    };

    /// <summary>
    /// The corner comes from the section id first, then from the label. Each listed suffix found
    /// after position 0 cuts the label at its last occurrence and trims separators, so "Camber LF"
    /// becomes "Camber". A label that ends up blank falls back to the full name.
    /// </summary>
    private static (string ShortLabel, string? Corner) SplitCorner(string sectionId, string displayName)
    {
        var corner = DetectCorner(sectionId) ?? DetectCorner(displayName) ?? string.Empty;
        var shortLabel = displayName;
        foreach (var suffix in new[]
                 {
                     " LF", " RF", " LR", " RR", " FL", " FR", " RL", " HF",
                     "_LF", "_RF", "_LR", "_RR", "_FL", "_FR", "_RL", "_HF",
                     "Front left", "Front right", "Rear left", "Rear right"
                 })
        {
            var idx = shortLabel.LastIndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (idx > 0)
                shortLabel = shortLabel[..idx].Trim(' ', '-', '·', '_');
        }

        return (string.IsNullOrWhiteSpace(shortLabel) ? displayName : shortLabel, corner);
    }

    /// <summary>
    /// Checks run in order and the first match wins: HF gives F, LF or FL gives FL, RF or FR gives
    /// FR, LR or RL gives RL, and RR gives RR. A token counts only at the end of the text after a
    /// space or underscore, so "CAMBER_LR" gives RL.
    /// </summary>
    private static string? DetectCorner(string text)
    {
        var t = AssettoCorsaSetupCatalog.StripCompoundSuffix(text);
        if (t.EndsWith("_HF", StringComparison.OrdinalIgnoreCase) || HasToken(t, "HF"))
            return "F";
        if (t.EndsWith("_LF", StringComparison.OrdinalIgnoreCase) || HasToken(t, "LF") || HasToken(t, "FL"))
            return "FL";
        if (t.EndsWith("_RF", StringComparison.OrdinalIgnoreCase) || HasToken(t, "RF") || HasToken(t, "FR"))
            return "FR";
        if (t.EndsWith("_LR", StringComparison.OrdinalIgnoreCase) || HasToken(t, "LR") || HasToken(t, "RL"))
            return "RL";
        if (t.EndsWith("_RR", StringComparison.OrdinalIgnoreCase) || HasToken(t, "RR"))
            return "RR";
        return null;
    }

    /// <summary>
    /// One corner suffix is removed after stripping the compound suffix, so CAMBER_LF and CAMBER_RR
    /// share the key CAMBER.
    /// </summary>
    private static string FamilyKey(string sectionId)
    {
        var id = AssettoCorsaSetupCatalog.StripCompoundSuffix(sectionId);
        foreach (var suffix in new[] { "_LF", "_RF", "_LR", "_RR", "_FL", "_FR", "_RL", "_HF" })
        {
            if (id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return id[..^suffix.Length];
        }

        return id;
    }

    private static bool HasToken(string text, string token) =>
        text.EndsWith(" " + token, StringComparison.OrdinalIgnoreCase) ||
        text.EndsWith("_" + token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The index is clamped to the list, which must not be empty.
    /// </summary>
    private static string LabelForIndex(IReadOnlyList<string> labels, int index) =>
        labels[Math.Clamp(index, 0, labels.Count - 1)];

    /// <summary>
    /// Rounds half away from zero, then clamps into the list. For example, 1.5 gives 2 and -0.7
    /// gives 0. A count of zero or less always gives 0.
    /// </summary>
    private static int IndexFromRaw(double raw, int count)
    {
        if (count <= 0) return 0;
        var idx = (int)Math.Round(raw, MidpointRounding.AwayFromZero);
        return idx < 0 ? 0 : idx >= count ? count - 1 : idx;
    }

    /// <summary>
    /// Returns -1 when no label matches.
    /// </summary>
    private static int IndexOfLabel(IReadOnlyList<string> labels, string display)
    {
        for (var i = 0; i < labels.Count; i++)
        {
            if (string.Equals(display.Trim(), labels[i], StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
