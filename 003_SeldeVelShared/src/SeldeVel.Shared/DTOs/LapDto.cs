namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Summary of one completed lap of a session: timing, fuel, tyres, brakes, peaks, averages and, where the
/// simulator publishes them, energy, virtual energy, state of charge and battery readings.
/// </summary>
public class LapDto
{
    /// <summary>1-based position of the lap in the session's recorded order (negative for rival overlays).</summary>
    public int SequenceIndex { get; set; }
    public int LapNumber { get; set; }
    public int LapTimeMs { get; set; }
    public bool IsValid { get; set; }
    public int SectorCount { get; set; }
    public bool IsUnderSafetyCar { get; set; }
    public int S1Ms { get; set; }
    public int S2Ms { get; set; }
    public int S3Ms { get; set; }

    public float FuelAtStart { get; set; }
    public float FuelConsumed { get; set; }
    public float RemainingFuel { get; set; }

    public float AvgTyreTempFL { get; set; }
    public float AvgTyreTempFR { get; set; }
    public float AvgTyreTempRL { get; set; }
    public float AvgTyreTempRR { get; set; }
    public float MaxTyreTempFL { get; set; }
    public float MaxTyreTempFR { get; set; }
    public float MaxTyreTempRL { get; set; }
    public float MaxTyreTempRR { get; set; }
    public float TyreWearDeltaFL { get; set; }
    public float TyreWearDeltaFR { get; set; }
    public float TyreWearDeltaRL { get; set; }
    public float TyreWearDeltaRR { get; set; }
    public float MaxBrakeTempFL { get; set; }
    public float MaxBrakeTempFR { get; set; }
    public float MaxBrakeTempRL { get; set; }
    public float MaxBrakeTempRR { get; set; }

    public float MaxSpeedKmh { get; set; }
    public float MaxRpm { get; set; }
    public float MaxGLateral { get; set; }
    public float MaxGBraking { get; set; }
    public float AvgThrottle { get; set; }
    public float AvgBrake { get; set; }

    /// <summary>Car damage at the end of the lap (front, rear, left, right, centre), as the simulator reports it.</summary>
    public float[] DamageAtEnd { get; set; } = new float[5];
    public int FinalPosition { get; set; }
    public float TurboBoostAtEnd { get; set; }
    public float PerformanceMeter { get; set; }
    public string TyreCompound { get; set; } = string.Empty;

    public float EnergyAtStart { get; set; }
    public float EnergyRemaining { get; set; }
    public float EnergyDelta { get; set; }
    public float AvgEnergyDeploy { get; set; }
    public float MinEnergy { get; set; }
    public float MaxEnergy { get; set; }

    public float VirtualEnergyAtStart { get; set; }
    public float VirtualEnergyRemaining { get; set; }
    public float VirtualEnergyConsumed { get; set; }
    public float StateOfChargeAtStart { get; set; }
    public float StateOfChargeRemaining { get; set; }
    public float StateOfChargeDelta { get; set; }
    public float BatteryFractionAtStart { get; set; }
    public float BatteryFractionRemaining { get; set; }
    public float BatteryFractionConsumed { get; set; }
}
