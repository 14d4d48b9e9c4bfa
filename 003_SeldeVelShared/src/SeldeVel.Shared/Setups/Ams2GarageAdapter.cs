using System.Globalization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Adaptador AMS2 en modo lectura: no escribe parámetros mecánicos via bridge
/// (SMS) en esta versión. Expone valores en vivo y limita Guardar a reflejar
/// la configuración capturada.
/// </summary>
public sealed class Ams2GarageAdapter : ISetupGarageAdapter
{
    public string SimulatorId => "ams2";

    public SetupDocument ToDocument(SetupSnapshot snapshot, string carId)
    {
        // With no live section the result has no tabs. No fields are built from the snapshot
        // values alone.
        if (!Ams2LiveSetupCapture.HasLiveSection(snapshot))
        {
            // Documento vacío: no hay sección live capturada.
            return new SetupDocument
            {
                SimulatorId = SimulatorId,
                CarId = carId ?? string.Empty,
                HasLimits = false,
                Tabs = Array.Empty<SetupTab>()
            };
        }

        Dictionary<string, string> live = snapshot.Sections["ams2_live"];
        List<SetupField> electronicsFields = new();

        // Solo mostrar ayudas que vienen informadas en SMS. Evita "Abs 0" / "Tc 0"
        // engañosos cuando el coche no tiene asistencia activa: la ausencia de valor
        // significa "no disponible en telemetría compartida", no "off".
        if (IsPresentAid(live, "Abs"))
            electronicsFields.Add(Number("Abs", "Ayudas", "ABS", Get(live, "Abs", null)));
        if (IsPresentAid(live, "Tc"))
            electronicsFields.Add(Number("Tc", "Ayudas", "TC", Get(live, "Tc", null)));

        // Compound is always added, so once a live section exists the Ayudas tab always appears.
        // Its value is empty when the key is missing.
        electronicsFields.Add(ReadOnly("Compound", "Ayudas", "Compuesto",
            Get(live, "Compound", null)));

        // ERS is shown only when ErsMode parses as an integer above zero.
        if (live.TryGetValue("ErsMode", out string? ers) &&
            int.TryParse(ers, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ersValue) &&
            ersValue > 0)
        {
            electronicsFields.Add(ReadOnly("ErsMode", "Ayudas", "ERS",
                FormatErsMode(ersValue, live)));
        }

        // DRS: solo cuenta como ayuda si llega explícitamente activado.
        if (live.TryGetValue("Drs", out string? drs) && (drs == "1" || drs == "true"))
            electronicsFields.Add(ReadOnly("Drs", "Ayudas", "DRS", "Sí"));

        // P2P solo se muestra cuando SMS nos ha querido comunicar algún valor.
        if (live.TryGetValue("P2p", out string? p2p) && IsPresentAid(live, "P2p"))
            electronicsFields.Add(ReadOnly("P2p", "Ayudas", "P2P", FormatPercent(p2p)));

        List<SetupTab> tabs = new();

        // Wings show when either snapshot wing or either live wing value is nonzero. Each field
        // prefers the live text and falls back to the snapshot value.
        if (HasWingValues(live, snapshot))
            tabs.Add(Tab("Aero", Card("Alas",
                Number("FrontWing", "Aero", "Alerón delantero", Get(live, "FrontWing", snapshot.FrontWing)),
                Number("RearWing", "Aero", "Alerón trasero", Get(live, "RearWing", snapshot.RearWing)))));

        // A live bias of 0 still counts as present, because IsPresentAid accepts any non-negative
        // number. The shown value always goes through FormatBias.
        if (IsPresentAid(live, "BrakeBias") || snapshot.FrontBrakeBias is > 0)
            tabs.Add(Tab("Frenos", Card("Reparto",
                Number("BrakeBias", "Frenos", "Bias delantero",
                    FormatBias(Get(live, "BrakeBias", snapshot.FrontBrakeBias))))));

        // The tyre tab is always added. A corner missing from both the live section and
        // TyrePressuresCold shows "0", because At returns 0f and Get formats it.
        tabs.Add(Tab("Neumáticos",
            new SetupCardModel
            {
                Title = "Presiones (PSI)", Kind = SetupCardKind.Corners,
                Fields = new[]
                {
                    Corner("PressureFL", "FL", At(snapshot.TyrePressuresCold, 0), live),
                    Corner("PressureFR", "FR", At(snapshot.TyrePressuresCold, 1), live),
                    Corner("PressureRL", "RL", At(snapshot.TyrePressuresCold, 2), live),
                    Corner("PressureRR", "RR", At(snapshot.TyrePressuresCold, 3), live)
                }
            }));

        if (electronicsFields.Count > 0)
            tabs.Add(Tab("Ayudas", Card("Electrónica", electronicsFields.ToArray())));

        return new SetupDocument
        {
            SimulatorId = SimulatorId,
            CarId = carId ?? string.Empty,
            HasLimits = false,
            Tabs = tabs.ToArray()
        };
    }

    /// <summary>
    /// Changes go onto a copy, so the result shares no arrays or section dictionaries with the
    /// original. RawText stays empty because no file text is produced here.
    /// </summary>
    public SetupGaragePayload ToPayload(SetupDocument document, SetupSnapshot original)
    {
        SetupSnapshot copy = Clone(original);
        Ams2LiveSetupCapture.ApplyLiveValues(copy, document);
        return new SetupGaragePayload { Snapshot = copy, RawText = string.Empty };
    }

    private static SetupTab Tab(string title, params SetupCardModel[] cards) =>
        new() { Title = title, Cards = cards };

    private static SetupCardModel Card(string title, params SetupField[] fields) =>
        new() { Title = title, Kind = SetupCardKind.Single, Fields = fields };

    /// <summary>
    /// Number and ReadOnly differ only in Kind and IsReadOnly.
    /// </summary>
    private static SetupField Number(string key, string tab, string label, string value) =>
        new()
        {
            Id = "ams2_live", Key = key, Tab = tab,
            Label = label, ShortLabel = label, DisplayValue = value,
            Kind = SetupFieldValueKind.Number
        };

    private static SetupField ReadOnly(string key, string tab, string label, string value) =>
        new()
        {
            Id = "ams2_live", Key = key, Tab = tab,
            Label = label, ShortLabel = label, DisplayValue = value,
            Kind = SetupFieldValueKind.ReadOnly, IsReadOnly = true
        };

    /// <summary>
    /// Looks up the same key in the live section and falls back to the cold pressure passed in.
    /// </summary>
    private static SetupField Corner(
        string key,
        string corner,
        float fallback,
        Dictionary<string, string> live) =>
        new()
        {
            Id = "ams2_live", Key = key, Tab = "Neumáticos",
            Label = "Presión " + corner, ShortLabel = "PSI", Corner = corner,
            DisplayValue = Get(live, key, fallback), Kind = SetupFieldValueKind.Number
        };

    /// <summary>
    /// Modes 1 to 5 map to names, and any other mode shows as its number. For example, mode 4 with
    /// ErsAuto "true" and Boost "0.5" gives "Attack · AUTO · 50%".
    /// </summary>
    private static string FormatErsMode(int mode, Dictionary<string, string> live)
    {
        string label = mode switch
        {
            1 => "Off",
            2 => "Build",
            3 => "Balanced",
            4 => "Attack",
            5 => "Qual",
            _ => mode.ToString(CultureInfo.InvariantCulture)
        };
        if (live.TryGetValue("ErsAuto", out string? auto) && (auto == "1" || auto == "true"))
            label += " · AUTO";
        if (live.TryGetValue("Boost", out string? boost) &&
            float.TryParse(boost, NumberStyles.Float, CultureInfo.InvariantCulture, out float b) &&
            b > 0.01f)
            label += " · " + FormatPercent(boost);
        return label;
    }

    /// <summary>
    /// Unparseable or non-positive text is returned unchanged. A value of 0.56 is read as a
    /// fraction and shows as 56.0 %, while 58 only gains a decimal; the current culture formats
    /// both.
    /// </summary>
    private static string FormatBias(string raw)
    {
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || v <= 0)
            return raw;
        // Valores hasta 1 se tratan como fracción y se muestran en porcentaje.
        if (v <= 1.01f) v *= 100;
        return $"{v:0.0} %";
    }


    /// <summary>
    /// Values above 1 are read as percentages and values up to 1 as fractions, so 0.75 and 75 both
    /// give 75%. Negative values clamp to 0%.
    /// </summary>
    private static string FormatPercent(string raw)
    {
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            return raw;
        if (v < 0f) v = 0f;
        if (v > 1f) v /= 100f;
        return $"{v * 100f:0}%";
    }


    /// <summary>
    /// Una ayuda solo se considera "informada" por SMS si su valor está presente
    /// en el live setup y es ≥ 0. AMS2 puede no llegar a poblar los campos de
    /// ABS/TC/P2P en coches sin asistencias, y mostrar un "0" derivado engañaría
    /// al piloto sobre el estado de la electrónica del coche.
    /// </summary>
    private static bool IsPresentAid(Dictionary<string, string> live, string key) =>
        live.TryGetValue(key, out string? raw)
        && !string.IsNullOrWhiteSpace(raw)
        && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
        && v >= 0f;

    private static bool HasWingValues(Dictionary<string, string> live, SetupSnapshot snapshot) =>
        snapshot.FrontWing != 0 ||
        snapshot.RearWing != 0 ||
        IsNonZero(live, "FrontWing") ||
        IsNonZero(live, "RearWing");

    /// <summary>
    /// A missing or unparseable key counts as zero.
    /// </summary>
    private static bool IsNonZero(Dictionary<string, string> live, string key) =>
        live.TryGetValue(key, out string? raw) &&
        float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) &&
        value != 0;

    /// <summary>
    /// A non-blank live string wins unchanged. Otherwise a float fallback is printed with up to
    /// three decimals and an int plainly; null or any other type gives an empty string.
    /// </summary>
    private static string Get(Dictionary<string, string> live, string key, object? fallback) =>
        live.TryGetValue(key, out string? raw) && !string.IsNullOrWhiteSpace(raw)
            ? raw!
            : fallback switch
            {
                float f => f.ToString("0.###", CultureInfo.InvariantCulture),
                int i => i.ToString(CultureInfo.InvariantCulture),
                _ => string.Empty
            };

    /// <summary>
    /// A null or too-short array gives 0f instead of throwing.
    /// </summary>
    private static float At(float[] values, int i) =>
        values is null || values.Length <= i ? 0f : values[i];

    /// <summary>
    /// Duplicates the arrays and every section dictionary with case-insensitive keys, and keeps
    /// RawBytes null when it is empty. RecordedAt is set to the current UTC time rather than
    /// copied.
    /// </summary>
    private static SetupSnapshot Clone(SetupSnapshot s)
    {
        SetupSnapshot c = new()
        {
            SetupName = s.SetupName,
            RecordedAt = DateTime.UtcNow,
            FrontBrakeBias = s.FrontBrakeBias,
            BrakePower = s.BrakePower,
            DifferentialPower = s.DifferentialPower,
            DifferentialCoast = s.DifferentialCoast,
            FrontWing = s.FrontWing,
            RearWing = s.RearWing,
            TyrePressuresCold = (float[])s.TyrePressuresCold.Clone(),
            CamberAngles = (float[])s.CamberAngles.Clone(),
            ToeAngles = (float[])s.ToeAngles.Clone(),
            RawBytes = s.RawBytes is { Length: > 0 } ? (byte[])s.RawBytes.Clone() : null,
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        };
        foreach (KeyValuePair<string, Dictionary<string, string>> kv in s.Sections)
            c.Sections[kv.Key] = new Dictionary<string, string>(kv.Value, StringComparer.OrdinalIgnoreCase);
        return c;
    }
}
