/*
 * Builds and edits the ams2_live section of a SetupSnapshot, the only readable and editable part
 * of an AMS2 setup. FromFrame captures it from a live telemetry frame, FromStoredSession rebuilds
 * what a stored session kept, and ApplyLiveValues writes edited document fields back into both the
 * section and the snapshot's typed fields. Every value is stored as invariant text through Number.
 * HasLiveSection and IsBlobOnly tell a snapshot with live values apart from one that carries only
 * native bytes.
 */
using System.Globalization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// AMS2 exposes no setup file the product can read, only what the shared memory shows while
/// driving. Those values are kept in one snapshot section, <c>ams2_live</c>, that
/// <see cref="Ams2GarageAdapter"/> presents.
/// </summary>
public static class Ams2LiveSetupCapture
{
    /// <summary>
    /// Key of the section in SetupSnapshot.Sections; ApplyLiveValues also matches document field
    /// Ids against it.
    /// </summary>
    public const string SectionName = "ams2_live";

    /// <summary>
    /// Order is FL, FR, RL, RR, which matches indexes 0 to 3 of TyrePressures and
    /// TyrePressuresCold; ApplyLiveValues finds the corner by this index.
    /// </summary>
    private static readonly string[] PressureKeys = { "PressureFL", "PressureFR", "PressureRL", "PressureRR" };

    /// <summary>
    /// False for a null snapshot, null Sections, a missing section or an empty one.
    /// </summary>
    public static bool HasLiveSection(SetupSnapshot? snapshot) =>
        snapshot?.Sections is not null && snapshot.Sections.TryGetValue(SectionName, out var live) && live.Count > 0;

    /// <summary>A native AMS2 file carried as bytes only: nothing in it can be shown or edited.</summary>
    public static bool IsBlobOnly(SetupSnapshot? snapshot) =>
        snapshot?.RawBytes is { Length: > 0 } && !HasLiveSection(snapshot);

    public static SetupSnapshot FromFrame(TelemetryFrame frame)
    {
        // These keys are written on every call, even for a car without the aid: missing numbers
        // give "0" and a null compound an empty string.
        var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Abs"] = Number(frame.Abs),
            ["Tc"] = Number(frame.Tc),
            ["Compound"] = frame.TyreCompound ?? string.Empty,
            ["FrontWing"] = Number(frame.FrontWing),
            ["RearWing"] = Number(frame.RearWing),
            ["BrakeBias"] = Number(frame.BrakeBias),
            ["Drs"] = frame.DrsEnabled ? "1" : "0",
        };
        // A null or short pressure array gives 0 for the missing corners, so a two-value array
        // sets PressureRL and PressureRR to "0".
        for (var i = 0; i < PressureKeys.Length; i++)
            live[PressureKeys[i]] = Number(At(frame.TyrePressures, i));

        // A positive ERS power level stores mode, charging flag and charge as Boost; otherwise a
        // charge above 0.01 or any input stores the charge as P2p, and with neither no key is
        // added.
        if (frame.ErsPowerLevel > 0)
        {
            live["ErsMode"] = frame.ErsPowerLevel.ToString(CultureInfo.InvariantCulture);
            live["ErsAuto"] = frame.ErsIsCharging ? "1" : "0";
            live["Boost"] = Number(frame.KersCharge);
        }
        else if (frame.KersCharge > 0.01f || frame.KersInput > 0f)
        {
            live["P2p"] = Number(frame.KersCharge);
        }

        // The typed fields repeat the section: wings rounded to integers (7.6 becomes 8), and a
        // four-value cold pressure array is always set.
        return new SetupSnapshot
        {
            SetupName = "AMS2 live",
            RecordedAt = DateTime.UtcNow,
            FrontWing = (int)Math.Round(frame.FrontWing),
            RearWing = (int)Math.Round(frame.RearWing),
            FrontBrakeBias = frame.BrakeBias,
            TyrePressuresCold = Enumerable.Range(0, 4).Select(i => At(frame.TyrePressures, i)).ToArray(),
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase) { [SectionName] = live }
        };
    }

    /// <summary>
    /// What a stored session still tells about its setup: compound, ABS and TC levels (kept in the
    /// session's aid fields, -1 when the car has none) and the environment summary.
    /// </summary>
    public static SetupSnapshot? FromStoredSession(string? tyreCompound, float absSetting, float tcSetting, SessionEnvironmentDto? environment)
    {
        // Keys are added only when known. A negative level skips ABS or TC, and so does an
        // environment whose HasAbs or HasTc is false, but a null environment does not block them.
        var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(tyreCompound)) live["Compound"] = tyreCompound.Trim();
        if (absSetting >= 0 && environment?.HasAbs != false) live["Abs"] = Number(absSetting);
        if (tcSetting >= 0 && environment?.HasTc != false) live["Tc"] = Number(tcSetting);

        // Wings, brake bias and ERS or boost come only from the environment; without one the
        // section holds at most compound, ABS and TC.
        if (environment is not null)
        {
            if (environment.HasWings)
            {
                live["FrontWing"] = Number(environment.FrontWing);
                live["RearWing"] = Number(environment.RearWing);
            }

            // A bias of zero or less is left out here and from FrontBrakeBias.
            if (environment.BrakeBias > 0) live["BrakeBias"] = Number(environment.BrakeBias);
            if (environment.HasErs)
            {
                live["ErsMode"] = environment.ErsMode.ToString(CultureInfo.InvariantCulture);
                live["ErsAuto"] = environment.ErsAuto ? "1" : "0";
                live["Boost"] = Number(environment.BoostAmount);
            }
            else if (environment.HasBoost)
            {
                live["P2p"] = Number(environment.BoostAmount);
            }
        }

        // No compound, no aids and no environment values give null. Unlike FromFrame,
        // TyrePressuresCold is never set.
        if (live.Count == 0) return null;
        return new SetupSnapshot
        {
            SetupName = "AMS2",
            RecordedAt = DateTime.UtcNow,
            FrontWing = environment?.HasWings == true ? (int)Math.Round(environment.FrontWing) : null,
            RearWing = environment?.HasWings == true ? (int)Math.Round(environment.RearWing) : null,
            FrontBrakeBias = environment?.BrakeBias > 0 ? environment.BrakeBias : null,
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase) { [SectionName] = live }
        };
    }

    /// <summary>
    /// Writes the document's editable live values back into <paramref name="snapshot"/>. A brake bias
    /// shown as a percentage goes back as the fraction it was captured as.
    /// </summary>
    public static void ApplyLiveValues(SetupSnapshot snapshot, SetupDocument document)
    {
        // The section is created when absent so edits still land.
        if (!snapshot.Sections.TryGetValue(SectionName, out var live))
        {
            live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            snapshot.Sections[SectionName] = live;
        }

        foreach (var field in document.AllFields)
        {
            // Only editable fields whose Id is the section name are written; the field Key is the
            // entry key.
            if (field.IsReadOnly || field.Id != SectionName) continue;
            var text = field.DisplayValue.Trim();
            // A trailing percent sign is stripped before parsing. When the stored value is at most
            // 1.01 it was a fraction, so "55%" over a stored "0.55" becomes 0.55, while over a
            // stored "55" it stays 55. Unparsable text leaves the entry unchanged.
            var percent = text.EndsWith('%');
            if (!SetupDisplayFormat.TryParseNumber(percent ? text[..^1] : text, out var value)) continue;
            if (percent && live.TryGetValue(field.Key, out var old) && SetupDisplayFormat.TryParseNumber(old, out var before) && before <= 1.01)
                value /= 100;

            live[field.Key] = Number(value);
            // Pressure keys update TyrePressuresCold only when it holds exactly four values; keys
            // such as Abs change the section alone.
            switch (field.Key)
            {
                case "FrontWing": snapshot.FrontWing = (int)Math.Round(value); break;
                case "RearWing": snapshot.RearWing = (int)Math.Round(value); break;
                case "BrakeBias": snapshot.FrontBrakeBias = (float)value; break;
                default:
                    var corner = Array.IndexOf(PressureKeys, field.Key);
                    if (corner >= 0 && snapshot.TyrePressuresCold is { Length: 4 }) snapshot.TyrePressuresCold[corner] = (float)value;
                    break;
            }
        }
    }

    /// <summary>
    /// At most three decimals and no trailing zeros: 0.5625 gives "0.563" and 2.0 gives "2".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static float At(float[]? values, int i) => values is null || values.Length <= i ? 0f : values[i];
}
