/*
 * Builds a fixed catalog of extra lap-level export channels. Each entry pairs export metadata and
 * a LapChannelMask bit with compiled delegates that read and write one LapParquetRow property as a
 * double. Build runs once, during static initialization, and appends entries through its local
 * helpers Scalar and PerWheel. Accessors uses reflection and expression trees to compile the
 * delegates. The finished list is then indexed by channel id, which TryGet searches with ordinal
 * comparison, so a wrong property name fails the first use of the class rather than a later
 * lookup.
 */
using System.Linq.Expressions;
using System.Reflection;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Shared.Artifacts;

/// <summary>
/// Get and Set always exchange double, whatever the column's real type, so callers can treat every
/// extended channel alike.
/// </summary>
public sealed record ExtendedLapChannel(
    CompetitiveExportChannel Meta,
    LapChannelMask Bit,
    Func<LapParquetRow, double> Get,
    Action<LapParquetRow, double> Set);

/// <summary>Lap-level channels beyond LapExportChannelRegistry.FullSet.
/// Pure mapping of what the LapParquetRow columns already carry: no sampling, no
/// telemetry pipeline change. Every entry still needs its column's presence bit landed
/// before any direct writer emits it.</summary>
public static class LapExportExtendedChannelCatalog
{
    private const string Source = "ac.shared_memory";
    /// <summary>
    /// Marks values kept in whatever unit the simulator publishes, with no conversion applied.
    /// </summary>
    private const string SimUnit = "sim-native";
    /// <summary>
    /// The order here is the order PerWheel appends, and each suffix is added to both the property
    /// name and the id, for example TyreTemp plus FL gives property TyreTempFL and id tyreTempFL.
    /// </summary>
    private static readonly string[] Wheels = ["FL", "FR", "RL", "RR"];

    /// <summary>
    /// This must stay above ById, because static initializers run in textual order and ById reads
    /// Items.
    /// </summary>
    private static readonly IReadOnlyList<ExtendedLapChannel> Items = Build();
    /// <summary>
    /// ToDictionary throws on a repeated id, so adding an entry whose id already exists breaks type
    /// initialization. Ordinal comparison makes lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, ExtendedLapChannel> ById =
        Items.ToDictionary(item => item.Meta.ChannelId, StringComparer.Ordinal);

    /// <summary>Every extended channel. No writer emits these until its bit is landed.</summary>
    public static IReadOnlyList<ExtendedLapChannel> All => Items;

    /// <summary>
    /// For an unknown id this returns false and leaves channel null, despite the non-nullable out
    /// type.
    /// </summary>
    public static bool TryGet(string channelId, out ExtendedLapChannel channel) => ById.TryGetValue(channelId, out channel!);

    private static List<ExtendedLapChannel> Build()
    {
        var list = new List<ExtendedLapChannel>();
        // Every entry gets the same source and the same fixed metadata strings. Only the id,
        // primitive, unit and semantics vary, and primitive defaults to float64 unless the caller
        // passes int64, as the flag and ERS mode entries do.
        void Scalar(string property, string id, string unit, string semantics, LapChannelMask bit, string primitive = "float64")
        {
            var (get, set) = Accessors(property);
            list.Add(new ExtendedLapChannel(
                new CompetitiveExportChannel(id, primitive, unit, Source, "scalar-v1", semantics, "not captured"),
                bit, get, set));
        }
        // All four wheels share one mask bit, and each wheel's semantics text ends with the wheel
        // in parentheses, for example "tyre core temperature (FL)".
        void PerWheel(string propertyPrefix, string idPrefix, string unit, string semantics, LapChannelMask bit)
        {
            foreach (var wheel in Wheels)
                Scalar(propertyPrefix + wheel, idPrefix + wheel, unit, $"{semantics} ({wheel})", bit);
        }

        // The nine per-wheel groups add 36 entries ahead of the 35 scalars, 71 in all, and All
        // exposes them in this order.
        PerWheel("TyreTemp", "tyreTemp", "°C", "tyre core temperature", LapChannelMask.TyreCore);
        PerWheel("TyrePressure", "tyrePressure", SimUnit, "tyre pressure as the simulator publishes it", LapChannelMask.TyrePressure);
        PerWheel("Suspension", "suspension", SimUnit, "suspension travel as the simulator publishes it", LapChannelMask.Suspension);
        PerWheel("BrakeTemp", "brakeTemp", "°C", "brake disc temperature", LapChannelMask.BrakeTemp);
        PerWheel("TyreWear", "tyreWear", SimUnit, "tyre wear as the simulator publishes it", LapChannelMask.TyreWear);
        PerWheel("TyreInner", "tyreTempInner", "°C", "tyre inner temperature", LapChannelMask.TyreInner);
        PerWheel("TyreMiddle", "tyreTempMiddle", "°C", "tyre middle temperature", LapChannelMask.TyreMiddle);
        PerWheel("TyreOuter", "tyreTempOuter", "°C", "tyre outer temperature", LapChannelMask.TyreOuter);
        PerWheel("TyreCarcass", "tyreCarcass", "°C", "tyre carcass temperature", LapChannelMask.TyreCarcass);

        Scalar("FuelLiters", "fuel", "L", "fuel in the tank", LapChannelMask.Fuel);
        Scalar("TurboBoost", "turboBoost", SimUnit, "turbo boost as the simulator publishes it", LapChannelMask.Turbo);
        Scalar("BrakeBias", "brakeBias", SimUnit, "brake bias as the simulator publishes it", LapChannelMask.BrakeBias);
        Scalar("Drs", "drs", SimUnit, "drag reduction system state", LapChannelMask.Drs);
        Scalar("PitLimiterOn", "pitLimiter", "flag", "pit limiter engaged, 1 when on", LapChannelMask.PitLimiter, "int64");
        Scalar("Tc", "tc", SimUnit, "traction control level", LapChannelMask.Tc);
        // A level and its Max counterpart share one bit, so a single presence bit covers both
        // columns; the same holds for the slip, cut, ABS, engine map and anti-roll bar pairs.
        Scalar("TcMax", "tcMax", SimUnit, "highest traction control level of the car", LapChannelMask.Tc);
        Scalar("TcActive", "tcActive", "flag", "traction control intervening, 1 when active", LapChannelMask.TcActive, "int64");
        Scalar("TcSlip", "tcSlip", SimUnit, "traction control slip setting", LapChannelMask.TcSlip);
        Scalar("TcSlipMax", "tcSlipMax", SimUnit, "highest traction control slip setting", LapChannelMask.TcSlip);
        Scalar("TcCut", "tcCut", SimUnit, "traction control cut setting", LapChannelMask.TcCut);
        Scalar("TcCutMax", "tcCutMax", SimUnit, "highest traction control cut setting", LapChannelMask.TcCut);
        Scalar("Abs", "abs", SimUnit, "ABS level", LapChannelMask.Abs);
        Scalar("AbsMax", "absMax", SimUnit, "highest ABS level of the car", LapChannelMask.Abs);
        Scalar("AbsActive", "absActive", "flag", "ABS intervening, 1 when active", LapChannelMask.AbsActive, "int64");
        Scalar("BrakeMigration", "brakeMigration", SimUnit, "brake migration setting", LapChannelMask.Migration);
        Scalar("MotorMap", "motorMap", SimUnit, "engine map", LapChannelMask.MotorMap);
        Scalar("MotorMapMax", "motorMapMax", SimUnit, "highest engine map of the car", LapChannelMask.MotorMap);
        Scalar("FrontArb", "frontArb", SimUnit, "front anti-roll bar", LapChannelMask.FrontArb);
        Scalar("FrontArbMax", "frontArbMax", SimUnit, "highest front anti-roll bar setting", LapChannelMask.FrontArb);
        Scalar("RearArb", "rearArb", SimUnit, "rear anti-roll bar", LapChannelMask.RearArb);
        Scalar("RearArbMax", "rearArbMax", SimUnit, "highest rear anti-roll bar setting", LapChannelMask.RearArb);
        Scalar("LiftCoast", "liftCoast", SimUnit, "lift and coast state", LapChannelMask.LiftCoast);
        Scalar("KersCharge", "kersCharge", SimUnit, "KERS charge as the simulator publishes it", LapChannelMask.KersCharge);
        Scalar("KersInput", "kersInput", SimUnit, "KERS deploy input", LapChannelMask.KersInput);
        Scalar("VirtualEnergy", "virtualEnergy", SimUnit, "virtual energy as the simulator publishes it", LapChannelMask.VirtualEnergy);
        Scalar("StateOfCharge", "stateOfCharge", SimUnit, "battery state of charge", LapChannelMask.StateOfCharge);
        Scalar("BatteryFraction", "batteryFraction", SimUnit, "battery fraction", LapChannelMask.BatteryFraction);
        Scalar("RegenKw", "regenKw", "kW", "energy recovery power", LapChannelMask.Regen);
        Scalar("ErsMode", "ersMode", SimUnit, "ERS mode", LapChannelMask.ErsMode, "int64");
        Scalar("EngineBrake", "engineBrake", SimUnit, "engine braking setting", LapChannelMask.EngineBrake);
        Scalar("WaterTemp", "waterTemp", "°C", "engine water temperature", LapChannelMask.Water);
        Scalar("OilTemp", "oilTemp", "°C", "engine oil temperature", LapChannelMask.Oil);
        Scalar("RideHeightFront", "rideHeightFront", SimUnit, "front ride height as the simulator publishes it", LapChannelMask.RideHeight);
        Scalar("RideHeightRear", "rideHeightRear", SimUnit, "rear ride height as the simulator publishes it", LapChannelMask.RideHeight);
        return list;
    }

    /// <summary>Turns a LapParquetRow property into compiled Func/Action accessors once.
    /// A missing property is a build-time defect (the row and catalog disagree), not
    /// runtime data, so it throws rather than returning an empty channel.</summary>
    private static (Func<LapParquetRow, double>, Action<LapParquetRow, double>) Accessors(string property)
    {
        // The lookup is case-sensitive and matches public properties only, so a name that differs
        // from the LapParquetRow property only in case throws here.
        var info = typeof(LapParquetRow).GetProperty(property)
            ?? throw new InvalidOperationException($"LapParquetRow has no property '{property}'.");
        var rowParam = Expression.Parameter(typeof(LapParquetRow), "row");
        Expression member = Expression.Property(rowParam, info);
        // A bool column reads as 1.0 or 0.0. Any other type is converted to double, so an int 3
        // reads as 3.0.
        Expression readBody = info.PropertyType == typeof(bool) ? Expression.Condition(member, Expression.Constant(1.0), Expression.Constant(0.0)) : Expression.Convert(member, typeof(double));
        // Compilation happens once per entry, during static initialization, so later reads and
        // writes pay no reflection cost.
        var get = Expression.Lambda<Func<LapParquetRow, double>>(readBody, rowParam).Compile();
        var valueParam = Expression.Parameter(typeof(double), "value");
        // Writing to a bool column stores true for any non-zero value, so 0.5 becomes true. A
        // numeric column gets an unchecked conversion, so 2.7 written to an int column stores 2.
        Expression valueBody = info.PropertyType == typeof(bool) ? Expression.NotEqual(valueParam, Expression.Constant(0.0)) : Expression.Convert(valueParam, info.PropertyType);
        var set = Expression.Lambda<Action<LapParquetRow, double>>(
            Expression.Assign(Expression.Property(rowParam, info), valueBody), rowParam, valueParam).Compile();
        return (get, set);
    }
}
