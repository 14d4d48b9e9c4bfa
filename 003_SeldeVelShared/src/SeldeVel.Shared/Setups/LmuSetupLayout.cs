using System;
using System.Text.RegularExpressions;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// How garage settings are arranged on the setup page, and where a saved value
/// belongs in it. Kept free of UI types and pure, so it can be unit-tested.
///
/// Settings are grouped into five tabs: powertrain, wheels, suspension,
/// dampers and chassis, with anything unrecognised placed under Other.
/// </summary>
public static class LmuSetupLayout
{
    /// <summary>
    /// Corner is null for settings that are not per wheel. Label is usually a text key, but for
    /// Other it may already be readable text from Humanize.
    /// </summary>
    public readonly record struct Place(string Tab, string Label, string? Corner);

    // The tabs a setting can land on. "Other" catches whatever is left, so an
    // unknown setting is still placed rather than dropped.
    public const string Powertrain = "lmu.tab.powertrain";
    /// <summary>
    /// A new tab also needs a case in TabOrder, or it sorts at 20 together with Other.
    /// </summary>
    public const string Wheels = "lmu.tab.wheels";
    public const string Suspension = "lmu.tab.suspension";
    public const string Dampers = "lmu.tab.dampers";
    public const string Chassis = "lmu.tab.chassis";

    // Display order of corners: side and axle values first, then FL, FR, RL, RR.
    private static readonly string[] CornerOrder = { "L", "R", "F", "FL", "FR", "RL", "RR" };

    /// <summary>
    /// Where a setting lands on this page, from the file the garage wrote.
    /// The BASIC section is skipped entirely. Settings that differ per
    /// corner sit inside a section named for that corner.
    /// </summary>
    public static Place? PlaceFile(string section, string key)
    {
        // A null result means the entry is not shown at all; it is different from being placed
        // under Other.
        if (section.Equals("BASIC", StringComparison.OrdinalIgnoreCase))
            return null;

        // The symmetry flag and free-text notes are not settings.
        if (key.Equals("Symmetric", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Notes", StringComparison.OrdinalIgnoreCase))
            return null;

        // Wheel sections are checked before the section switch, so only they carry a corner.
        // Unknown keys in them still keep their corner when they fall to Other.
        var corner = WheelSection(section);
        if (corner is not null)
            return FromToken(TokenFromFileKey(key), corner);

        // Wing and fender sections name the setting themselves; the others are
        // placed by their key.
        return section.ToUpperInvariant() switch
        {
            "GENERAL" => FromToken(TokenFromFileKey(key), null),
            "FRONTWING" => Named("FRONT_WING", null),
            "REARWING" => Named("REAR_WING", null),
            "LEFTFENDER" => Named("FENDER", null, "lmu.fenderLeft"),
            "RIGHTFENDER" => Named("FENDER", null, "lmu.fenderRight"),
            "BODYAERO" => FromToken(TokenFromFileKey(key), null),
            "SUSPENSION" => FromToken(TokenFromFileKey(key), null),
            "CONTROLS" => FromToken(TokenFromFileKey(key), null),
            "ENGINE" => FromToken(TokenFromFileKey(key), null),
            "DRIVELINE" => FromToken(TokenFromFileKey(key), null),
            _ => Named("OTHER", null, Humanize(key)),
        };
    }

    /// <summary>
    /// The same place, from a captured setting id: "WM_..-W_corner" for a wheel,
    /// "VM_.." for the vehicle, and anything else under Other.
    /// </summary>
    public static Place? PlaceCapture(string id)
    {
        // The greedy token group stops at the last "-W_". Both groups are upper-cased below so
        // they match the table and CornerOrder. Example: "WM_Camber-W_fl" gives token CAMBER and
        // corner FL.
        var wheel = Regex.Match(id, @"^WM_(.+)-W_(FL|FR|RL|RR)$", RegexOptions.IgnoreCase);
        if (wheel.Success)
            return FromToken(wheel.Groups[1].Value.ToUpperInvariant(), wheel.Groups[2].Value.ToUpperInvariant());

        // Example: "VM_FUEL_LEVEL" becomes token FUEL_LEVEL with no corner.
        if (id.StartsWith("VM_", StringComparison.OrdinalIgnoreCase))
            return FromToken(id[3..].ToUpperInvariant(), null);

        // The whole id is humanized, prefix included, so an id with an unrecognised corner still
        // shows up here instead of being lost.
        return Named("OTHER", null, Humanize(id));
    }

    /// <summary>
    /// Turns a setting token into a place.
    /// </summary>
    private static Place? FromToken(string token, string? corner) => Named(token, corner);

    /// <summary>
    /// The switch compares tokens ordinally and case-sensitively, so callers must pass tokens that
    /// are already upper-case.
    /// </summary>
    private static Place? Named(string token, string? corner, string? labelOverride = null)
    {
        // A token that matches no row goes on to GearOrOther, which covers numbered gears, chassis
        // adjustments and the Other fallback.
        var (tab, label) = token switch
        {
            // Fuel, energy and pit stops.
            "FUEL" or "FUEL_LEVEL" => (Powertrain, "lmu.fuel"),
            "FUELCAPACITY" or "FUEL_CAPACITY" => (Powertrain, "lmu.fuelCapacity"),
            "VIRTUALENERGY" or "VIRTUAL_ENERGY" => (Powertrain, "lmu.virtualEnergy"),
            "NUM_PITSTOPS" or "NUMPITSTOPS" => (Powertrain, "lmu.pitStops"),
            "PITSTOP1" or "PITSTOP_1" => (Powertrain, "lmu.pitStop|1"),
            "PITSTOP2" or "PITSTOP_2" => (Powertrain, "lmu.pitStop|2"),
            "PITSTOP3" or "PITSTOP_3" => (Powertrain, "lmu.pitStop|3"),
            "WATERRADIATOR" or "WATER_RADIATOR" => (Powertrain, "lmu.waterRadiator"),
            "OIL_RADIATOR" or "OILRADIATOR" => (Powertrain, "lmu.oilRadiator"),

            // Electronics and engine.
            "TC" or "TRACTION_CONTROL" => (Powertrain, "lmu.tc"),
            "TRACTIONCONTROLMAP" => (Powertrain, "lmu.tcMap"),
            "TCPOWERCUTMAP" or "TRACTIONCONTROLPOWERCUTMAP" => (Powertrain, "lmu.tcCut"),
            "TCSLIPANGLEMAP" or "TRACTIONCONTROLSLIPANGLEMAP" => (Powertrain, "lmu.tcSlip"),
            "ABS" or "ANTILOCK_BRAKES" or "ANTILOCKBRAKESYSTEMMAP" => (Wheels, "lmu.abs"),
            "REV_LIMITER" or "REVLIMIT" => (Powertrain, "lmu.revLimit"),
            "ENGINEMIXTURE" or "ENGINE_MIXTURE" => (Powertrain, "lmu.mixture"),
            "ENGINE_BOOST" or "ENGINEBOOST" => (Powertrain, "lmu.boost"),
            "ENGINEBRAKINGMAP" or "ENGINE_BRAKEMAP" => (Powertrain, "lmu.engineBrake"),
            "REGEN_LEVEL" or "REGENERATIONMAP" => (Powertrain, "lmu.regen"),
            "ELECTRICMOTORMAP" or "ELECTRIC_MOTOR_MAP" => (Powertrain, "lmu.electricMotor"),

            // Gearing and the differential sit with the powertrain.
            "FINALDRIVE" or "GEAR_FINAL" => (Powertrain, "lmu.finalDrive"),
            "GEAR_REVERSE" or "REVERSE" => (Powertrain, "lmu.reverse"),
            "RATIOSET" or "RATIO_SET" => (Powertrain, "lmu.ratioSet"),
            "GEAR_AUTOUPSHIFT" or "GEARAUTOUPSHIFT" => (Powertrain, "lmu.autoUp"),
            "GEAR_AUTODOWNSHIFT" or "GEARAUTODOWNSHIFT" => (Powertrain, "lmu.autoDown"),
            "DIFF_POWER" or "DIFFPOWER" => (Powertrain, "lmu.diffPower"),
            "DIFF_COAST" or "DIFFCOAST" => (Powertrain, "lmu.diffCoast"),
            "DIFF_PRELOAD" or "DIFFPRELOAD" => (Powertrain, "lmu.diffPreload"),
            "DIFFPUMP" or "DIFF_PUMP" => (Powertrain, "lmu.diffPump"),
            "FRONTDIFFPOWER" or "FRONT_DIFF_POWER" => (Powertrain, "lmu.frontDiffPower"),
            "FRONTDIFFCOAST" or "FRONT_DIFF_COAST" => (Powertrain, "lmu.frontDiffCoast"),
            "FRONTDIFFPRELOAD" or "FRONT_DIFF_PRELOAD" => (Powertrain, "lmu.frontDiffPreload"),
            "FRONTDIFFPUMP" or "FRONT_DIFF_PUMP" => (Powertrain, "lmu.frontDiffPump"),
            "TORQUE_SPLIT" or "REARSPLIT" => (Powertrain, "lmu.torqueSplit"),

            // Tyres and brakes.
            "PRESSURE" => (Wheels, "lmu.pressure"),
            "COMPOUND" => (Wheels, "lmu.compound"),
            "FRONT_TIRE_COMPOUND" => (Wheels, "lmu.frontCompound"),
            "REAR_TIRE_COMPOUND" => (Wheels, "lmu.rearCompound"),
            "CAMBER" => (Wheels, "lmu.camber"),
            "BRAKE_DUCTS" or "BRAKEDUCT" => (Wheels, "lmu.brakeDuct"),
            "BRAKEDUCTREAR" or "BRAKE_DUCTS_REAR" => (Wheels, "lmu.brakeDuctRear"),
            "BRAKE_BALANCE" or "REARBRAKE" => (Wheels, "lmu.brakeBalance"),
            "BRAKEMIGRATION" or "BRAKE_MIGRATION" => (Wheels, "lmu.brakeMigration"),
            "BRAKEPRESSURE" or "BRAKE_PRESSURE" => (Wheels, "lmu.brakePressure"),
            "HANDBRAKEPRESS" or "HANDBRAKE_PRESSURE" => (Wheels, "lmu.handbrake"),
            "HANDFRONTBRAKEPRESS" or "HANDFRONTBRAKE_PRESSURE" => (Wheels, "lmu.handbrakeFront"),
            "BRAKEDISC" => (Wheels, "lmu.brakeDisc"),
            "BRAKEPAD" => (Wheels, "lmu.brakePad"),

            // Springs, packers and ride heights.
            "SPRING" => (Suspension, "lmu.spring"),
            "TENDERSPRING" or "TENDERSPRINGTRAVEL" => (Suspension, labelOverride ?? TenderLabel(token)),
            "SPRINGRUBBER" or "SRUBBER" => (Suspension, "lmu.bumpRubber"),
            "PACKERS" or "PACKER" => (Suspension, "lmu.packer"),
            "RIDEHEIGHT" => (Suspension, "lmu.rideHeight"),
            "FRONT3RDSPRING" or "FRONT_3RD_SPRING" => (Suspension, "lmu.front3rdSpring"),
            "REAR3RDSPRING" or "REAR_3RD_SPRING" => (Suspension, "lmu.rear3rdSpring"),
            "FRONT3RDPACKER" or "FRONT_3RD_PACKERS" => (Suspension, "lmu.front3rdPacker"),
            "REAR3RDPACKER" or "REAR_3RD_PACKERS" => (Suspension, "lmu.rear3rdPacker"),
            "FRONT_3RD_TENDERSPRING" or "FRONT3RDTENDERSPRING" => (Suspension, "lmu.front3rdTender"),
            "REAR3RDTENDERSPRING" or "REAR_3RD_TENDERSPRING" => (Suspension, "lmu.rear3rdTender"),
            "FRONT3RDTENDERTRAVEL" or "FRONT_3RD_TENDERSPRINGTRAVEL" => (Suspension, "lmu.front3rdTravel"),
            "REAR_3RD_TENDERSPRINGTRAVEL" or "REAR3RDTENDERTRAVEL" => (Suspension, "lmu.rear3rdTravel"),

            // Damping.
            "SLOWBUMP" => (Dampers, "lmu.slowBump"),
            "FASTBUMP" => (Dampers, "lmu.fastBump"),
            "SLOWREBOUND" => (Dampers, "lmu.slowRebound"),
            "FASTREBOUND" => (Dampers, "lmu.fastRebound"),
            "FRONT3RDSLOWBUMP" or "FRONT_3RD_SLOWBUMP" => (Dampers, "lmu.front3rdSlowBump"),
            "FRONT3RDFASTBUMP" or "FRONT_3RD_FASTBUMP" => (Dampers, "lmu.front3rdFastBump"),
            "FRONT3RDSLOWREBOUND" or "FRONT_3RD_SLOWREBOUND" => (Dampers, "lmu.front3rdSlowRebound"),
            "FRONT3RDFASTREBOUND" or "FRONT_3RD_FASTREBOUND" => (Dampers, "lmu.front3rdFastRebound"),
            "REAR3RDSLOWBUMP" or "REAR_3RD_SLOWBUMP" => (Dampers, "lmu.rear3rdSlowBump"),
            "REAR3RDFASTBUMP" or "REAR_3RD_FASTBUMP" => (Dampers, "lmu.rear3rdFastBump"),
            "REAR3RDSLOWREBOUND" or "REAR_3RD_SLOWREBOUND" => (Dampers, "lmu.rear3rdSlowRebound"),
            "REAR3RDFASTREBOUND" or "REAR_3RD_FASTREBOUND" => (Dampers, "lmu.rear3rdFastRebound"),

            // Aero and the body itself.
            "FRONT_WING" or "FW" => (Chassis, "lmu.frontWing"),
            "REAR_WING" or "RW" => (Chassis, "lmu.rearWing"),
            "LEFT_FENDER_FLARE" or "FENDER" => (Chassis, "lmu.fenderLeft"),
            "RIGHT_FENDER_FLARE" => (Chassis, "lmu.fenderRight"),
            "FRONTTOEIN" or "FRONT_TOEIN" => (Chassis, "lmu.frontToe"),
            "REAR_TOEIN" or "REARTOEIN" => (Chassis, "lmu.rearToe"),
            "FRONTTOEOFFSET" or "FRONT_TOEOFFSET" => (Chassis, "lmu.frontToeOffset"),
            "REARTOEOFFSET" or "REAR_TOEOFFSET" => (Chassis, "lmu.rearToeOffset"),
            "FRONTANTISWAY" or "FRONT_ANTISWAY" => (Chassis, "lmu.frontArb"),
            "REARANTISWAY" or "REAR_ANTISWAY" => (Chassis, "lmu.rearArb"),
            "LEFTCASTER" or "LEFT_CASTER" => (Chassis, "lmu.leftCaster"),
            "RIGHT_CASTER" or "RIGHTCASTER" => (Chassis, "lmu.rightCaster"),
            "FRONTWHEELTRACK" or "FRONT_WHEEL_TRACK" => (Chassis, "lmu.frontTrack"),
            "REARWHEELTRACK" or "REAR_WHEEL_TRACK" => (Chassis, "lmu.rearTrack"),
            "STEER_LOCK" or "STEERLOCK" => (Chassis, "lmu.steerLock"),

            // Weight distribution.
            "WEIGHT_DISTRIB" => (Chassis, "lmu.weightLong"),
            "WEIGHT_LATERAL" => (Chassis, "lmu.weightLat"),
            "WEIGHT_VERTICAL" => (Chassis, "lmu.weightVert"),
            "WEIGHT_WEDGE" or "WEDGE" => (Chassis, "lmu.wedge"),

            "OTHER" => ("setups.tabOther", labelOverride ?? "lmu.setting"),

            _ => GearOrOther(token, labelOverride),
        };

        // labelOverride replaces the table label for every token, not only for Other. This is how
        // the right fender section lands as lmu.fenderRight even though the FENDER row says left.
        return tab is null || label is null ? null : new Place(tab, labelOverride ?? label, corner);
    }

    private static (string? Tab, string? Label) GearOrOther(string token, string? labelOverride)
    {
        // Matches both GEAR3 and GEAR_3. The digits are kept as text, so GEAR_03 gives
        // lmu.gear|03.
        var gear = Regex.Match(token, @"^GEAR_?(\d+)$", RegexOptions.IgnoreCase);
        if (gear.Success)
            return (Powertrain, $"lmu.gear|{gear.Groups[1].Value}"); // a specific ratio, not GEAR_AUTO alone

        // This cannot overlap the gear pattern above, because that one requires only digits after
        // GEAR_.
        var gearRpm = Regex.Match(token, @"^GEAR_UPSHIFT_RPM_(\d+)$", RegexOptions.IgnoreCase);
        if (gearRpm.Success)
            return (Powertrain, $"lmu.gearRpm|{gearRpm.Groups[1].Value}");

        // The garage calls chassis adjustments zero-based; drivers see them from 1.
        var adj = Regex.Match(token, @"^CHASSIS_ADJ_(\d+)$", RegexOptions.IgnoreCase);
        // Example: CHASSIS_ADJ_0 gives lmu.chassisAdj|1. Digits too long for an int fail TryParse
        // and fall through to the CHASSIS prefix check below.
        if (adj.Success && int.TryParse(adj.Groups[1].Value, out var n))
            return (Chassis, $"lmu.chassisAdj|{n + 1}");

        // Named chassis controls without their own label still belong with the car.
        if (token.StartsWith("CHASSIS", StringComparison.OrdinalIgnoreCase))
            return (Chassis, labelOverride ?? Humanize(token));

        // This tab is none of the five constants, so TabOrder gives it 20 and it sorts last.
        return ("setups.tabOther", labelOverride ?? Humanize(token));
    }

    private static string TenderLabel(string token)
        => token.Contains("TRAVEL", StringComparison.OrdinalIgnoreCase) ? "lmu.tenderTravel" : "lmu.tender";

    /// <summary>Maps a per-wheel section name to its corner.</summary>
    private static string? WheelSection(string section) => section.ToUpperInvariant() switch
    {
        "FRONTLEFT" => "FL",
        "FRONTRIGHT" => "FR",
        "REARLEFT" => "RL",
        "REARRIGHT" => "RR",
        _ => null,
    };

    /// <summary>Strips a trailing &quot;Setting&quot; from a file key and upper-cases the rest.</summary>
    private static string TokenFromFileKey(string key)
    {
        // Example: "RearBrakeSetting" becomes REARBRAKE, which the table places as brake balance.
        var stripped = key.EndsWith("Setting", StringComparison.OrdinalIgnoreCase)
            ? key[..^"Setting".Length] : key;
        return stripped.ToUpperInvariant();
    }

    private static string Humanize(string key)
    {
        var stripped = key.EndsWith("Setting", StringComparison.OrdinalIgnoreCase)
            ? key[..^"Setting".Length] : key;
        // Camel-case words are split before lowering, so all-caps tokens are split only at
        // underscores and hyphens. Example: "TireWearSetting" becomes "Tire Wear".
        var spaced = Regex.Replace(stripped.Replace('_', ' ').Replace('-', ' '), "([a-z])([A-Z])", "$1 $2");
        // Lowering first matters because ToTitleCase leaves all-upper-case words unchanged. The
        // result follows the current culture.
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(spaced.ToLowerInvariant());
    }

    /// <summary>Order of the tabs for display.</summary>
    public static int TabOrder(string tab) => tab switch
    {
        Powertrain => 0,
        Wheels => 1,
        Suspension => 2,
        Dampers => 3,
        Chassis => 4,
        _ => 20,
    };

    /// <summary>
    /// Known corners sort 0 to 6, an unknown corner sorts at 40, and no corner sorts at 50, so
    /// shared values come after all per-corner ones. Example: "rl" gives 5.
    /// </summary>
    public static int CornerSort(string? corner)
    {
        if (string.IsNullOrEmpty(corner))
            return 50;
        var i = Array.IndexOf(CornerOrder, corner.ToUpperInvariant());
        return i < 0 ? 40 : i;
    }
}
