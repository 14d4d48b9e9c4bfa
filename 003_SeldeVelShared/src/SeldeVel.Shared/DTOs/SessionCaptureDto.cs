namespace SeldeVel.Shared.DTOs;

/// <summary>
/// How a session was captured: the capture profile and schema, whether the extended handshake was confirmed,
/// which signals were present or missing, the source epochs, coverage gap codes, and the content fingerprints
/// and software versions the capture was made against.
/// </summary>
public class SessionCaptureDto
{
    public string CaptureProfile { get; set; } = string.Empty;
    public string Schema { get; set; } = string.Empty;
    public bool HandshakeConfirmed { get; set; }
    public List<string> PresentSignals { get; set; } = new();
    public List<string> MissingSignals { get; set; } = new();
    public List<string> SourceEpochIds { get; set; } = new();
    public List<string> Gaps { get; set; } = new();
    public Dictionary<string, string>? ContentFingerprints { get; set; }
    public Dictionary<string, string>? SoftwareVersions { get; set; }
    public double? LapSplineLengthMeters { get; set; }
    public double? NativeFuelCapacityLiters { get; set; }
}
