using System.Globalization;
using System.Text.Json;
using SeldeVel.Shared.DTOs;
namespace SeldeVel.Shared.Setups;
/// <summary>Adapter de Setup Garage para PISTA Motorsport (archivos JSON nativos).</summary>
public sealed class PistaGarageAdapter : ISetupGarageAdapter
{
    /// <summary>
    /// Fixed tab order of the document; every tab appears even when it has no fields, and fields
    /// whose id has no tab mapping land in the extras tab.
    /// </summary>
    private static readonly string[] TabOrder = { "setups.pista.tab.general", "setups.pista.tab.aero", "setups.pista.tab.suspension", "setups.pista.tab.gearbox", "setups.pista.tab.brakes", "setups.pista.tab.extras" };

    private Func<string, PistaSetupRangeProfile>? profileForCar;
    public PistaGarageAdapter(Func<string, PistaSetupRangeProfile>? profileForCar = null)
    {
        this.profileForCar = profileForCar;
    }
    public string SimulatorId => "pista_motorsport";

    private const string TabPrefix = "setups.pista.tab.";

    public SetupDocument ToDocument(SetupSnapshot snapshot, string carId)
    {
        var profile = profileForCar?.Invoke(carId);
        // El perfil de rangos se aplica sólo si el setup es del mismo coche.
        if (snapshot.NativeCarId is { } sourceCarId && sourceCarId != carId)
        {
            profile = null;
        }
        // A missing section yields an empty field list, and each tab then holds only the
        // placeholder card.
        var fields = snapshot.Sections.GetValueOrDefault("setupGuardados", new Dictionary<string, string>())
            .Select(pair =>
            {
                // If the text does not parse, value stays 0 and is used only for the range check;
                // the raw text is still shown as the display value of a non-editable field.
                double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                // A profile that reports a different CarId is ignored, and a parameter with no
                // entry in the profile gets no range.
                var range = profile?.CarId == carId ? profile.Fields.GetValueOrDefault(pair.Key) : null;
                // A field is editable only when its stored native value is one the range accepts;
                // an out-of-range stored value leaves the field read-only instead of being
                // clamped.
                var editable = range is not null && range.Accepts(value);
                var discrete = editable && range!.Options.Count > 0;
                // A field is adjustable only with more than one option, or with Maximum above
                // Minimum; a range that allows a single value still drives the display but is
                // marked read-only.
                var adjustable = editable && (discrete ? range.Options.Count > 1 : range.Maximum > range.Minimum);
                // The display value is the label of the option matching within 1e-6, or the native
                // value divided by DisplayDivisor (native 25 with divisor 10 shows "2.5"), or the
                // untouched raw text.
                var display = discrete
                    ? range!.Options.First(o => Math.Abs(o.Value - value) < 1e-6).Label
                    : editable
                        ? (value / range!.DisplayDivisor).ToString("G", CultureInfo.InvariantCulture)
                        : pair.Value;
                return new SetupField
                {
                    Id = pair.Key,
                    Key = "valor",
                    Tab = TabFor(pair.Key),
                    Label = Label(pair.Key),
                    ShortLabel = Label(pair.Key),
                    DisplayValue = display,
                    Kind = discrete ? SetupFieldValueKind.NamedChoice : adjustable ? SetupFieldValueKind.Number : SetupFieldValueKind.ReadOnly,
                    IsReadOnly = !adjustable,
                    // Un único valor acreditado no debe parecer editable. Choice cambia mediante etiquetas desde
                    // la tarjeta, sin límites ni paso numéricos.
                    Min = adjustable && !discrete ? range!.Minimum / range.DisplayDivisor : null,
                    Max = adjustable && !discrete ? range!.Maximum / range.DisplayDivisor : null,
                    Step = adjustable && !discrete ? range!.Step / range.DisplayDivisor : null,
                    SnapToMinimumStep = false,
                    Labels = discrete ? range!.Options.Select(o => o.Label).ToArray() : null
                };
            })
            .ToArray();
        var tabs = TabOrder.Select(tab =>
        {
            // Each field becomes its own card, titled with the field label.
            var cards = fields.Where(f => f.Tab == tab).Select(f => new SetupCardModel { Title = f.Label, Fields = new[] { f } }).ToArray();
            return new SetupTab { Title = tab, Cards = cards.Length > 0
                ? cards : new[] { new SetupCardModel { Title = "setups.pista.emptyTab", Fields = Array.Empty<SetupField>() } } };
        }).ToArray();
        // HasLimits is true when at least one field can be changed.
        return new SetupDocument { SimulatorId = SimulatorId, CarId = carId, HasLimits = fields.Any(f => !f.IsReadOnly), Tabs = tabs };
    }

    public SetupGaragePayload ToPayload(SetupDocument document, SetupSnapshot original)
    {
        // Garage no aplica un valor visible directamente: vuelve a la fuente nativa y revalida el valor nativo.
        // Así no se confía en un ID de coche distinto al del setup original.
        var profile = profileForCar?.Invoke(document.CarId);
        // Writing requires a profile for the document's car, a matching simulator id, and an
        // original snapshot that carries either no car id or the same one.
        if (profile is null || profile.CarId != document.CarId || document.SimulatorId != SimulatorId
            || original.NativeCarId is { } sourceCarId && sourceCarId != document.CarId)
        {
            throw new InvalidOperationException("PISTA installation must match the inspected range profile.");
        }
        var raw = original.RawBytes ?? throw new InvalidDataException("Native PISTA bytes are required.");
        var sourceNative = PistaSetupConnector.Parse(raw, original.SetupName)
            ?? throw new InvalidDataException("Invalid native setup.");
        var sourceFields = ToDocument(sourceNative, document.CarId).AllFields.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var visibleFields = document.AllFields.ToArray();
        // The edited document must hold exactly as many fields as the source, with no duplicate
        // ids; together with the lookup below, this makes the two id sets equal.
        if (visibleFields.Length != sourceFields.Count || visibleFields.Select(f => f.Id).Distinct().Count() != sourceFields.Count)
        {
            throw new InvalidDataException("PISTA parameter set changed.");
        }
        var updates = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in visibleFields)
        {
            if (!sourceFields.TryGetValue(field.Id, out var current))
            {
                throw new InvalidDataException("Unknown PISTA parameter.");
            }
            // Sólo los cambios reales se aplican; los campos sin cambios no se reescriben.
            if (field.DisplayValue == current.DisplayValue)
            {
                continue;
            }

            // A changed display value on a field that was read-only in the source, or on one with
            // no native range, aborts the whole write.
            if (current.IsReadOnly || !profile.Fields.TryGetValue(field.Id, out var nativeRange))
            {
                throw new InvalidDataException("Read-only PISTA parameter.");
            }
            double nativeValue;
            if (nativeRange.Options.Count > 0)
            {
                // Option labels must match exactly and identify one option only; duplicate labels
                // in the profile make the choice ambiguous, so they are rejected.
                var options = nativeRange.Options.Where(o => o.Label == field.DisplayValue).ToArray();
                if (options.Length != 1)
                {
                    throw new InvalidDataException("Unknown PISTA option.");
                }
                nativeValue = options[0].Value;
            }
            else if (!double.TryParse(field.DisplayValue.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var display))
            {
                throw new InvalidDataException("Invalid PISTA number.");
            }
            else
            {
                // The display value is scaled back to native units and rounded to 8 decimals to
                // absorb floating-point noise. With divisor 10, "2.5" gives 25 and passes, while
                // "2.55" gives 25.5 and is rejected as non-integer.
                nativeValue = Math.Round(display * nativeRange.DisplayDivisor, 8);
                if (Math.Abs(nativeValue - Math.Round(nativeValue)) > 1e-6)
                {
                    throw new InvalidDataException("PISTA native value must be an integer.");
                }
            }
            if (!nativeRange.Accepts(nativeValue))
            {
                throw new InvalidDataException("PISTA value is outside native limits.");
            }
            // La fuente nativa actual es la línea base: redondeos decimales de la UI no pueden decidir qué campos se aplican.
            var current2 = double.Parse(sourceNative.Sections["setupGuardados"][field.Id], CultureInfo.InvariantCulture);
            if (nativeValue != current2)
            {
                // Values are written in invariant "G" format, so 25 becomes "25".
                updates[field.Id] = nativeValue.ToString("G", CultureInfo.InvariantCulture);
            }
        }
        // With no updates, the bytes come back unchanged.
        var edited = PatchNativeValues(raw, updates);
        // Re-parsing gives a snapshot whose RawText and Sections agree with the patched bytes.
        var snapshot = PistaSetupConnector.Parse(edited, original.SetupName)!;
        // Keeps the original car id, falling back to the document's car when the original had
        // none.
        snapshot.NativeCarId = original.NativeCarId ?? document.CarId;
        return new SetupGaragePayload { Snapshot = snapshot, RawText = snapshot.RawText };
    }

    /// <summary>
    /// Streams the JSON once, remembering for each object its id string and the byte span of its
    /// valor token. At the object's end, if that id has an update, it records a (start, end, bytes)
    /// patch. Spans are offsets into raw, shifted past a UTF-8 BOM when present, and they arrive in
    /// document order, which the copy loop relies on.
    /// </summary>
    private static byte[] PatchNativeValues(byte[] raw, Dictionary<string, string> updates)
    {
        var start = raw.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var reader = new Utf8JsonReader(raw.AsSpan(start));
        var patches = new List<(int,int,byte[])>();
        string? currentId = null;
        // Los límites del token se guardan al observarlo, antes de llegar a EndObject.
        int valueStart = -1, valueEnd = -1;
        while (reader.Read())
        {
            // Resetting at each object start keeps an id or valor seen in one row from leaking
            // into the next.
            if (reader.TokenType == JsonTokenType.StartObject) { currentId = null; valueStart = valueEnd = -1; }
            if (reader.TokenType == JsonTokenType.EndObject && currentId != null && valueStart >= 0 && updates.TryGetValue(currentId, out var value))
            {
                // Se escribe sólo el campo `valor`: formato y claves fuera del alcance quedan intactos.
                patches.Add((valueStart, valueEnd, System.Text.Encoding.UTF8.GetBytes(value)));
            }
            if (reader.TokenType == JsonTokenType.EndObject) { currentId = null; valueStart = valueEnd = -1; }
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                // After the property name, Read moves onto its value; for valor, TokenStartIndex
                // and BytesConsumed then bracket exactly the number token.
                if (reader.ValueTextEquals("id")) { reader.Read(); currentId = reader.GetString(); }
                else if (reader.ValueTextEquals("valor")) { reader.Read(); valueStart = (int)reader.TokenStartIndex + start; valueEnd = (int)reader.BytesConsumed + start; }
            }
        }
        // Each update must match exactly one row; an id absent from the file leaves the counts
        // unequal and aborts the patch.
        if (patches.Count != updates.Count)
        {
            throw new InvalidDataException("Unresolved PISTA native field.");
        }
        using var ms = new MemoryStream();
        var offset = 0;
        foreach (var patch in patches)
        {
            // Copies the untouched bytes up to the old value, writes the new number, then resumes
            // after the old one; a BOM lies before every span, so the first write copies it
            // unchanged.
            ms.Write(raw, offset, patch.Item1 - offset);
            ms.Write(patch.Item3);
            offset = patch.Item2;
        }
        ms.Write(raw, offset, raw.Length - offset);
        return ms.ToArray();
    }

    /// <summary>
    /// Unlisted ids fall into the extras tab.
    /// </summary>
    private static string TabFor(string id) => id switch
    {
        "setupNafta" or "setupGomas" => TabPrefix + "general",
        "setupAleronDelantero" or "setupAleronTrasero" => TabPrefix + "aero",
        "setupAlturaDelantera" or "setupAlturaTrasera" or "setupBarraDelantera" or "setupBarraTrasera" or "setupEspiralesDD" or "setupEspiralesDI" or "setupEspiralesTD" or "setupEspiralesTI" => TabPrefix + "suspension",
        "setupRelacionFinal" or "setupRelacion1" or "setupRelacion2" or "setupRelacion3" or "setupRelacion4" or "setupRelacion5" or "setupRelacion6" => TabPrefix + "gearbox",
        "setupRepartoFreno" or "setupPresionFreno" => TabPrefix + "brakes",
        _ => TabPrefix + "extras",
    };

    /// <summary>
    /// Unknown ids use their own id as the label.
    /// </summary>
    private static string Label(string id) => id switch
    {
        "setupAleronDelantero" => "setups.pista.setupAleronDelantero",
        "setupAlturaDelantera" => "setups.pista.setupAlturaDelantera",
        "setupAleronTrasero" => "setups.pista.setupAleronTrasero",
        "setupRelacionFinal" => "setups.pista.setupRelacionFinal",
        "setupAlturaTrasera" => "setups.pista.setupAlturaTrasera",
        "setupNafta" => "setups.pista.setupNafta",
        "setupGomas" => "setups.pista.setupGomas",
        "setupBarraDelantera" => "setups.pista.setupBarraDelantera",
        "setupBarraTrasera" => "setups.pista.setupBarraTrasera",
        "setupRepartoFreno" => "setups.pista.setupRepartoFreno",
        "setupPresionFreno" => "setups.pista.setupPresionFreno",
        "setupEspiralesDD" => "setups.pista.setupEspiralesDD",
        "setupEspiralesDI" => "setups.pista.setupEspiralesDI",
        "setupEspiralesTD" => "setups.pista.setupEspiralesTD",
        "setupEspiralesTI" => "setups.pista.setupEspiralesTI",
        "setupRelacion1" => "setups.pista.setupRelacion1",
        "setupRelacion2" => "setups.pista.setupRelacion2",
        "setupRelacion3" => "setups.pista.setupRelacion3",
        "setupRelacion4" => "setups.pista.setupRelacion4",
        "setupRelacion5" => "setups.pista.setupRelacion5",
        "setupRelacion6" => "setups.pista.setupRelacion6",
        _ => id,
    };
}
