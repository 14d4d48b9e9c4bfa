using System.Globalization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Convierte un setup de LMU (persistido o recién capturado) en campos editables de la
/// garage, y vuelve a escribirlo conservando lo que no se editó. La posición de cada
/// control viene del espejo de la IU en juego (<see cref="LmuSetupLayout"/>), con títulos
/// en inglés.
/// </summary>
public sealed class LmuGarageAdapter : ISetupGarageAdapter
{
  /// <summary>Rangos por clase de vehículo.</summary>
  private readonly Func<string, IReadOnlyDictionary<string, LmuSettingRange>>? _rangesForClass;

  public string SimulatorId => "lmu";

  /// <summary>
  /// When no provider is given, file fields never get a range, so every control read from a file is
  /// shown read-only.
  /// </summary>
  public LmuGarageAdapter(Func<string, IReadOnlyDictionary<string, LmuSettingRange>>? rangesForClass = null)
  {
    _rangesForClass = rangesForClass;
  }

  public static bool IsCapture(SetupSnapshot snapshot)
  {
    if (snapshot is null) return false;
    // Any snapshot with raw text counts as a file, even if its sections look like capture entries.
    if (!string.IsNullOrEmpty(snapshot.RawText)) return false; // la captura no trae texto
    return snapshot.Sections.Values.Any(IsCaptureSection);
  }

  public SetupDocument ToDocument(SetupSnapshot snapshot, string carId)
  {
    var fields = IsCapture(snapshot) ? CaptureFields(snapshot) : FileFields(snapshot);
    return new SetupDocument
    {
      SimulatorId = SimulatorId,
      CarId = carId ?? string.Empty,
      HasLimits = fields.Any(f => f.Min.HasValue && f.Max.HasValue && !f.IsReadOnly),
      Tabs = Group(fields)
    };
  }

  public SetupGaragePayload ToPayload(SetupDocument document, SetupSnapshot original)
  {
    // Edits go into a copy so the caller's snapshot keeps its old values; the returned text
    // travels in the payload's RawText, not in the snapshot.
    var snap = Clone(original);
    snap.RawBytes = null;
    snap.RawText = null;

    // Same test as IsCapture's first check: raw text present means the edits are written into the
    // file text, otherwise into the section maps.
    if (!string.IsNullOrEmpty(original.RawText))
    {
      return new SetupGaragePayload { Snapshot = snap, RawText = ApplyFileEdits(snap, document, original.RawText) };
    }

    ApplyCaptureEdits(snap, document);
    return new SetupGaragePayload { Snapshot = snap, RawText = string.Empty };
  }

  /// <summary>
  /// Setup de archivo (los que salvamos nosotros). Se presenta por su comentario, que es
  /// el nombre con el que el piloto lo vería en el juego: "FWX_FW" en lugar de
  /// "4D_FrontWing". La identidad sigue siendo la sección, que es lo que escribimos.
  /// </summary>
  private List<SetupField> FileFields(SetupSnapshot snapshot)
  {
    // Keyed by section + "\n" + key, the same key built below and in ApplyFileEdits.
    var comments = Comments(snapshot.RawText);

    // Rangos de todos los controles para la clase del vehículo, cuando existen.
    var vehicleClass = LmuSetupIO.ReadVehicleClass(snapshot.RawText);
    IReadOnlyDictionary<string, LmuSettingRange>? ranges = null;
    // Without a provider or a class name, ranges stays null and no field from this file is
    // editable.
    if (_rangesForClass is not null && !string.IsNullOrWhiteSpace(vehicleClass))
    {
      ranges = _rangesForClass(vehicleClass);
    }

    var fields = new List<SetupField>();

    foreach (var section in snapshot.Sections)
    {
      foreach (var entry in section.Value)
      {
        comments.TryGetValue(section.Key + "\n" + entry.Key, out var comment);

        // Los controles bloqueados no se muestran.
        if (LmuSetupRangeStore.IsLockedComment(comment))
        {
          continue;
        }

        // Entries with no place in the layout are left out of the document; they stay in the
        // snapshot and in the written file.
        var place = LmuSetupLayout.PlaceFile(section.Key, entry.Key);
        if (place is null)
        {
          continue;
        }

        LmuSettingRange? range = null;
        if (ranges is not null && ranges.TryGetValue(entry.Key, out var found))
        {
          range = found;
        }

        // Integer style only: "12" parses, "1.5" or a text value fails and makes the field
        // read-only.
        var valid = double.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw);
        // Needs more than two positions and a current value inside the range. Example: range 0..40
        // and value "12" is editable with anchor 12; a range 0..1, or value "45", stays read-only.
        var editable = range is not null && range.Max - range.Min > 1 && valid && raw >= range.Min && raw <= range.Max;

        fields.Add(new SetupField
        {
          Id = section.Key,
          Key = entry.Key,
          Tab = place.Value.Tab,
          Label = place.Value.Label,
          ShortLabel = place.Value.Label,
          Corner = place.Value.Corner,
          DisplayValue = !string.IsNullOrWhiteSpace(comment) ? comment : entry.Value,
          Kind = editable ? SetupFieldValueKind.Number : SetupFieldValueKind.ReadOnly,
          IsReadOnly = !editable,
          Min = editable ? range!.Min : null,
          Max = editable ? range!.Max : null,
          Step = editable ? 1 : null,
          AnchorValue = editable ? raw : null,
          AnchorLabel = editable && !string.IsNullOrWhiteSpace(comment) ? comment : null
        });
      }
    }

    return fields;
  }

  private static List<SetupField> CaptureFields(SetupSnapshot snapshot)
  {
    var fields = new List<SetupField>();

    foreach (var section in snapshot.Sections)
    {
      if (!IsCaptureSection(section.Value))
      {
        continue;
      }

      var map = section.Value;
      // The indexer cannot throw here: IsCaptureSection requires a "value" key.
      var value = map["value"];
      map.TryGetValue("stringValue", out var comment);
      var hasMin = TryDouble(map, "minValue", out var min);
      var hasMax = TryDouble(map, "maxValue", out var max);

      // Los controles bloqueados no se muestran.
      if (LmuSetupRangeStore.IsLockedComment(comment))
      {
        continue;
      }

      var place = LmuSetupLayout.PlaceCapture(section.Key);
      if (place is null)
      {
        continue;
      }

      // Only the bounds decide editability; unlike the file path, the current value is not checked
      // against them. A value that does not parse as a float leaves AnchorValue null.
      var editable = hasMin && hasMax && max - min > 1;
      fields.Add(new SetupField
      {
        Id = section.Key,
        Key = "value",
        Tab = place.Value.Tab,
        Label = place.Value.Label,
        ShortLabel = place.Value.Label,
        Corner = place.Value.Corner,
        DisplayValue = !string.IsNullOrWhiteSpace(comment) ? comment : value,
        Kind = editable ? SetupFieldValueKind.Number : SetupFieldValueKind.ReadOnly,
        IsReadOnly = !editable,
        Min = editable ? min : null,
        Max = editable ? max : null,
        Step = editable ? 1 : null,
        AnchorValue = editable && TryDouble(value, out var anchor) ? anchor : null,
        AnchorLabel = editable && !string.IsNullOrWhiteSpace(comment) ? comment : null
      });
    }

    return fields;
  }

  /// <summary>Escribe los controles de una captura en su mapa de valores.</summary>
  private static void ApplyCaptureEdits(SetupSnapshot snap, SetupDocument document)
  {
    foreach (var field in document.AllFields)
    {
      if (field.IsReadOnly || !snap.Sections.TryGetValue(field.Id, out var map) || !map.ContainsKey("value"))
      {
        continue;
      }

      var current = map["value"];
      map.TryGetValue("stringValue", out var comment);
      // A display that still equals the note it was built from means the field was not touched, so
      // nothing is written.
      if (!string.IsNullOrEmpty(comment) && string.Equals(field.DisplayValue, comment, StringComparison.Ordinal))
      {
        continue;
      }

      // Text that is neither the original note nor a number is ignored and the old value kept.
      if (!SetupDisplayFormat.TryParseNumber(field.DisplayValue, out var number))
      {
        continue;
      }

      // Rounds half away from zero and writes an integer string: 2.5 becomes "3", -2.5 becomes
      // "-3".
      var text = Math.Round(number, MidpointRounding.AwayFromZero)
        .ToString("0", CultureInfo.InvariantCulture);
      if (!string.Equals(text, current, StringComparison.Ordinal))
      {
        map["value"] = text;
        // The old note described the previous value, so it is dropped together with it.
        map.Remove("stringValue");
      }
    }
  }

  /// <summary>Escribe los controles de un archivo de setup, línea a línea.</summary>
  private static string ApplyFileEdits(SetupSnapshot snap, SetupDocument document, string raw)
  {
    // Por (sección, clave): hay claves repetidas en secciones distintas, como PRESSUREm.
    var comments = Comments(raw);
    // Case-insensitive so that section and key spellings in the file match the parsed ones.
    var edits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    foreach (var field in document.AllFields)
    {
      if (field.IsReadOnly || !snap.Sections.TryGetValue(field.Id, out var map) || !map.TryGetValue(field.Key, out var current))
      {
        continue;
      }

      var joined = field.Id + "\n" + field.Key;
      comments.TryGetValue(joined, out var comment);
      if (!string.IsNullOrEmpty(comment) && string.Equals(field.DisplayValue, comment, StringComparison.Ordinal))
      {
        continue;
      }

      if (!SetupDisplayFormat.TryParseNumber(field.DisplayValue, out var number))
      {
        continue;
      }

      var text = Math.Round(number, MidpointRounding.AwayFromZero)
        .ToString("0", CultureInfo.InvariantCulture);
      if (!string.Equals(text, current, StringComparison.Ordinal))
      {
        edits[joined] = text;
        // The section map is updated too, so the payload snapshot agrees with the rewritten text.
        map[field.Key] = text;
      }
    }

    // With nothing changed the original text is returned untouched.
    if (edits.Count == 0)
    {
      return raw;
    }

    // Línea a línea, para no tocar nada más que el valor: comentarios, "//Running",
    // orden de las claves y separador de decimales se quedan como están.
    var lines = raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    // One CRLF anywhere makes every line end in CRLF on output.
    var newline = raw.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
    string? section = null;

    for (var i = 0; i < lines.Length; i++)
    {
      var line = lines[i];
      var trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
      {
        continue;
      }

      // A header needs at least one character between the brackets; "[]" is not a section.
      if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
      {
        section = trimmed[1..^1].Trim();
        continue;
      }

      // Lines before the first section, such as VehicleClassSetting, are never rewritten.
      if (section is null)
      {
        continue;
      }

      var eq = trimmed.IndexOf('=');
      if (eq <= 0)
      {
        continue;
      }

      var key = trimmed[..eq].Trim();
      if (!edits.TryGetValue(section + "\n" + key, out var value))
      {
        continue;
      }

      // The indentation is kept but the line is rebuilt as key=value, so spacing around "=" and
      // any inline "//" note after the old value are not carried over.
      var indent = line[..(line.Length - line.TrimStart().Length)];
      lines[i] = indent + key + "=" + value;
    }

    // Rejoining all lines, blanks included, keeps the line count and order as in the input.
    return string.Join(newline, lines);
  }

  /// <summary>
  /// Walks the text with the same section and key rules as the parser, so its keys line up with
  /// snapshot sections and entries.
  /// </summary>
  private static Dictionary<string, string> Comments(string? raw)
  {
    var comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (string.IsNullOrEmpty(raw))
    {
      return comments;
    }

    string? section = null;
    foreach (var line in raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
    {
      var trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
      {
        continue;
      }

      if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
      {
        section = trimmed[1..^1].Trim();
        continue;
      }

      if (section is null)
      {
        continue;
      }

      var eq = trimmed.IndexOf('=');
      if (eq <= 0)
      {
        continue;
      }

      var key = trimmed[..eq].Trim();
      // Only integer values with a note are kept: "90 // 525 kg/cm" stores "525 kg/cm"; "abc // x"
      // or "90" store nothing.
      if (LmuSetupIO.TryInteger(trimmed[(eq + 1)..].Trim(), out _, out var comment) && !string.IsNullOrWhiteSpace(comment))
      {
        comments[section + "\n" + key] = comment;
      }
    }

    return comments;
  }

  private static bool IsCaptureSection(Dictionary<string, string> map)
  {
    // "value" alone is not enough; at least one of the note or bound keys must sit beside it.
    return map.ContainsKey("value")
      && (map.ContainsKey("stringValue") || map.ContainsKey("minValue") || map.ContainsKey("maxValue"));
  }

  /// <summary>
  /// Agrupa los campos por pestaña. Los controles "alrededor del coche" con el mismo
  /// nombre en corner distinto —LH/RH— forman un grupo que se pinta como una rueda.
  /// </summary>
  private static IReadOnlyList<SetupTab> Group(List<SetupField> fields)
  {
    var tabs = new List<SetupTab>();

    foreach (var tabGroup in fields.GroupBy(f => f.Tab))
    {
      var rows = tabGroup.ToList();
      var cards = new List<SetupCardModel>();

      // Cornered fields sharing a short label (ignoring case) on at least two distinct corners
      // become one card; a label found on a single corner stays a plain card.
      var families = rows
        .Where(row => !string.IsNullOrWhiteSpace(row.Corner))
        .GroupBy(row => row.ShortLabel, StringComparer.OrdinalIgnoreCase)
        .Where(family => family.Select(row => row.Corner).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
        .ToList();

      foreach (var family in families)
      {
        cards.Add(new SetupCardModel
        {
          Title = family.Key,
          Kind = SetupCardKind.Corners,
          Fields = family.OrderBy(row => LmuSetupLayout.CornerSort(row.Corner)).ToList()
        });

        foreach (var row in family)
        {
          // Removed so the same fields are not added again as single cards below.
          rows.Remove(row);
        }
      }

      foreach (var row in rows)
      {
        cards.Add(new SetupCardModel
        {
          Title = row.Label,
          Kind = SetupCardKind.Single,
          Fields = new[] { row }
        });
      }

      tabs.Add(new SetupTab { Title = tabGroup.Key, Cards = cards });
    }

    // Tabs are built in order of first appearance, then sorted by the layout's tab order.
    return tabs.OrderBy(tab => LmuSetupLayout.TabOrder(tab.Title)).ToList();
  }

  private static bool TryDouble(Dictionary<string, string> map, string key, out double value)
  {
    value = 0;
    // Missing keys leave value at 0 and return false.
    return map.TryGetValue(key, out var text) && TryDouble(text, out value);
  }

  private static bool TryDouble(string? raw, out double value)
  {
    // Float style with the invariant culture: "1.5", "-3" and "1e2" parse; comma decimals do not.
    return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
  }

  /// <summary>
  /// Sections are copied one level deep into new case-insensitive dictionaries, so writes to the
  /// copy's maps leave the source's maps unchanged; RawText and RawBytes are not copied.
  /// </summary>
  private static SetupSnapshot Clone(SetupSnapshot source)
  {
    var copy = new SetupSnapshot
    {
      SetupName = source.SetupName,
      RecordedAt = source.RecordedAt,
      FrontBrakeBias = source.FrontBrakeBias,
      BrakePower = source.BrakePower,
      DifferentialPower = source.DifferentialPower,
      DifferentialCoast = source.DifferentialCoast,
      FrontWing = source.FrontWing,
      RearWing = source.RearWing,
      TyrePressuresCold = (float[])source.TyrePressuresCold.Clone(),
      CamberAngles = (float[])source.CamberAngles.Clone(),
      ToeAngles = (float[])source.ToeAngles.Clone(),
      Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
    };

    foreach (var section in source.Sections)
    {
      copy.Sections[section.Key] = new Dictionary<string, string>(section.Value, StringComparer.OrdinalIgnoreCase);
    }

    return copy;
  }
}
