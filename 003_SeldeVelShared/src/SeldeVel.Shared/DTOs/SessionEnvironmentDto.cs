/*
 * A settable bag of floats, ints and booleans for one session: weather, a few car settings, fuel,
 * scheduled length and which driver aids and power systems the car has. It has no logic or
 * validation, so every member starts at zero or false until a caller fills it.
 */
namespace SeldeVel.Shared.DTOs;

public class SessionEnvironmentDto
{
    public float WindSpeed { get; set; }
    public float CloudBrightness { get; set; }
    public float RainDensity { get; set; }
    public float BrakeBias { get; set; }
    public float FrontWing { get; set; }
    public float RearWing { get; set; }
    public float FuelCapacity { get; set; }
    public float ScheduledMinutes { get; set; }
    public int ScheduledLaps { get; set; }

    public int AdditionalLaps { get; set; }

    public bool IsSeasonPack2026 { get; set; }

    public bool HasErs { get; set; }

    public int ErsMode { get; set; }

    public bool ErsAuto { get; set; }

    public bool HasDrs { get; set; }

    public bool HasTurbo { get; set; }

    public bool HasBoost { get; set; }

    public float BoostAmount { get; set; }

    public bool HasElectricEnergy { get; set; }

    public bool HasAbs { get; set; }

    public bool HasTc { get; set; }

    public bool HasWings { get; set; }
}
