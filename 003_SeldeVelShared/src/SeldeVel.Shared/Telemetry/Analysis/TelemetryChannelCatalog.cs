/*
 * Pairs each telemetry channel id with a display name, a unit and a group. A single static catalog
 * lists 18 channels in a fixed order.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

/// <summary>
/// Grupos lógicos e unidades por defecto. Las etiquetas son deliberadamente neutras
/// (sin marcas/sims) para que sea reutilizable.
/// </summary>
public sealed class TelemetryChannelDef
{
    /// <summary>
    /// Id, DisplayName and Unit are required in every initializer. Group defaults to "General", but
    /// each catalog entry sets its own.
    /// </summary>
    public required ChannelId Id { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Unit may be empty, as it is for Gear. Pedal inputs use "0-1" for a normalized range.
    /// </summary>
    public required string Unit { get; init; }
    public string Group { get; init; } = "General";

    /// <summary>
    /// Built once on first use of the type and shared by all callers. It covers speed, pedals,
    /// steering, RPM, gear, three G-force axes and per-corner tyre and brake temperatures.
    /// Distance, lap time, world position, tyre pressure and suspension ids, which
    /// TelemetryObservations.Bit maps, have no entry here.
    /// </summary>
    public static IReadOnlyList<TelemetryChannelDef> Catalog { get; } = new[]
    {
        new TelemetryChannelDef { Id = ChannelId.SpeedKmh,      DisplayName = "Speed",        Unit = "km/h", Group = "Vehicle"   },
        new TelemetryChannelDef { Id = ChannelId.Throttle,      DisplayName = "Throttle",     Unit = "0-1",  Group = "Inputs"    },
        new TelemetryChannelDef { Id = ChannelId.Brake,         DisplayName = "Brake",        Unit = "0-1",  Group = "Inputs"    },
        new TelemetryChannelDef { Id = ChannelId.Clutch,        DisplayName = "Clutch",       Unit = "0-1",  Group = "Inputs"    },
        new TelemetryChannelDef { Id = ChannelId.SteeringAngle, DisplayName = "Steering",     Unit = "deg",  Group = "Inputs"    },
        new TelemetryChannelDef { Id = ChannelId.Rpm,           DisplayName = "RPM",          Unit = "rpm",  Group = "Vehicle"   },
        new TelemetryChannelDef { Id = ChannelId.Gear,          DisplayName = "Gear",         Unit = "",     Group = "Vehicle"   },
        new TelemetryChannelDef { Id = ChannelId.AccGLateral,   DisplayName = "G Lateral",    Unit = "G",    Group = "Chassis"   },
        new TelemetryChannelDef { Id = ChannelId.AccGFrontal,   DisplayName = "G Longitudinal",Unit = "G",   Group = "Chassis"   },
        new TelemetryChannelDef { Id = ChannelId.AccGVertical,  DisplayName = "G Vertical",   Unit = "G",    Group = "Chassis"   },
        new TelemetryChannelDef { Id = ChannelId.TyreTempFL,    DisplayName = "Tyre Temp FL", Unit = "°C",   Group = "Tyres"     },
        new TelemetryChannelDef { Id = ChannelId.TyreTempFR,    DisplayName = "Tyre Temp FR", Unit = "°C",   Group = "Tyres"     },
        new TelemetryChannelDef { Id = ChannelId.TyreTempRL,    DisplayName = "Tyre Temp RL", Unit = "°C",   Group = "Tyres"     },
        new TelemetryChannelDef { Id = ChannelId.TyreTempRR,    DisplayName = "Tyre Temp RR", Unit = "°C",   Group = "Tyres"     },
        new TelemetryChannelDef { Id = ChannelId.BrakeTempFL,   DisplayName = "Brake Temp FL",Unit = "°C",   Group = "Brakes"    },
        new TelemetryChannelDef { Id = ChannelId.BrakeTempFR,   DisplayName = "Brake Temp FR",Unit = "°C",   Group = "Brakes"    },
        new TelemetryChannelDef { Id = ChannelId.BrakeTempRL,   DisplayName = "Brake Temp RL",Unit = "°C",   Group = "Brakes"    },
        new TelemetryChannelDef { Id = ChannelId.BrakeTempRR,   DisplayName = "Brake Temp RR",Unit = "°C",   Group = "Brakes"    }
    };
}
