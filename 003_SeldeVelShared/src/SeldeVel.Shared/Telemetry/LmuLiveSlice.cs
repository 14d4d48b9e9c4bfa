/*
 * Two data holders for LMU. LmuLiveSlice carries scalar values that System.Text.Json serializes.
 * Its player sample, field list, scoring rows and garage snapshot are marked JsonIgnore, so they
 * are left out of JSON and come back null after deserialization. LmuGarageSnapshot uses nullable
 * values so an unread reading stays null instead of zero.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry;

/// <summary>LMU garage-side data: damage, brake wear, pit service times and weather forecasts.</summary>
public sealed class LmuGarageSnapshot
{
    public float? AeroDamage { get; set; }
    public float? BrakeWearFL { get; set; }
    public float? BrakeWearFR { get; set; }
    public float? BrakeWearRL { get; set; }
    public float? BrakeWearRR { get; set; }
    public float? SuspensionDamageFL { get; set; }
    public float? SuspensionDamageFR { get; set; }
    public float? SuspensionDamageRL { get; set; }
    public float? SuspensionDamageRR { get; set; }
    public float? MaxVirtualEnergy { get; set; }

    // Pit stop times.
    public float? PitStopSeconds { get; set; }
    public float? RepairSeconds { get; set; }

    /// <summary>
    /// Defaults to true, unlike every other flag here.
    /// </summary>
    public bool RepairReadEnabled { get; set; } = true;
    public string? ForecastPractice { get; set; }
    public string? ForecastQualify { get; set; }
    public string? ForecastRace { get; set; }
}

public sealed class LmuLiveSlice
{
    public bool TelemetryAdvanced { get; set; }
    public bool ScoringAdvanced { get; set; }
    /// <summary>
    /// Defaults to an empty string, so it is never null unless it is set to null.
    /// </summary>
    public string VehFilename { get; set; } = string.Empty;
    public float VirtualEnergy { get; set; }
    public float StateOfCharge { get; set; }
    public float BatteryChargeFraction { get; set; }
    public float VisualSteeringWheelRange { get; set; }
    public bool LapInvalidated { get; set; }
    public byte CountLapFlag { get; set; }

    /// <summary>
    /// LapChannelPublisher reads Player to decide LMU channels, and a null Player leaves only the
    /// base set.
    /// </summary>
    [JsonIgnore] public LmuPlayerSample? Player { get; set; }
    [JsonIgnore] public List<LmuFieldCar>? Field { get; set; }
    [JsonIgnore] public List<LmuScoringRow>? ScoringRows { get; set; }
    [JsonIgnore] public LmuGarageSnapshot? Garage { get; set; }
}
