namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Simplified lap summary record for race engineering analysis.
/// Summarizes all relevant information for a completed lap.
/// </summary>
[Obsolete("Use SeldeVel.Shared.DTOs.LapDto instead. This class is kept for reference only.")]
public class LapSummary
{
    /// <summary>Lap number in the session.</summary>
    public int LapNumber { get; set; }
    
    /// <summary>Lap time in milliseconds.</summary>
    public int LapTimeMs { get; set; }
    
    /// <summary>Whether the lap was valid.</summary>
    public bool IsValid { get; set; }
    
    /// <summary>Sector 1 time in milliseconds.</summary>
    public int S1Ms { get; set; }
    
    /// <summary>Sector 2 time in milliseconds.</summary>
    public int S2Ms { get; set; }
    
    /// <summary>Sector 3 time in milliseconds.</summary>
    public int S3Ms { get; set; }
    
    /// <summary>Fuel consumed during the lap in liters.</summary>
    public float FuelConsumed { get; set; }
    
    /// <summary>Remaining fuel at the end of the lap in liters.</summary>
    public float RemainingFuel { get; set; }
    
    /// <summary>Average front-left tyre wear during the lap.</summary>
    public float AvgTyreWearFL { get; set; }
    
    /// <summary>Average front-right tyre wear during the lap.</summary>
    public float AvgTyreWearFR { get; set; }
    
    /// <summary>Average rear-left tyre wear during the lap.</summary>
    public float AvgTyreWearRL { get; set; }
    
    /// <summary>Average rear-right tyre wear during the lap.</summary>
    public float AvgTyreWearRR { get; set; }
    
    /// <summary>Maximum engine RPM recorded during the lap.</summary>
    public float MaxRpm { get; set; }
    
    /// <summary>Maximum speed recorded during the lap in km/h.</summary>
    public float MaxSpeedKmh { get; set; }
    
    /// <summary>Track name where the lap was completed.</summary>
    public string TrackName { get; set; } = string.Empty;
    
    /// <summary>Car model/name driven during the lap.</summary>
    public string CarModel { get; set; } = string.Empty;
    
    /// <summary>Timestamp of the lap completion (UTC).</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
