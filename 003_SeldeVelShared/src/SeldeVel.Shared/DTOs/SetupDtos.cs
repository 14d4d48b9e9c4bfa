/*
 * Describes a car setup snapshot and the entry that attaches one to a session. Each snapshot keeps
 * both the parsed values and the raw source.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed class SessionSetupEntry
{
    /// <summary>
    /// A new Guid and a UTC timestamp are assigned at construction, so each entry built in code
    /// gets distinct values. On deserialization these defaults survive only when the JSON omits the
    /// property.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Source { get; set; } = "Auto";
    public string Label { get; set; } = string.Empty;
    public DateTime AttachedAt { get; set; } = DateTime.UtcNow;
    public SetupSnapshot Snapshot { get; set; } = new();
}

public class SetupSnapshot
{
    /// <summary>
    /// When NativeCarId is null it is left out of serialized JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NativeCarId { get; set; }

    public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
    public string SetupName { get; set; } = string.Empty;
    /// <summary>
    /// Each of the three per-corner arrays starts with four zeros, but nothing enforces that length
    /// when a different array is assigned.
    /// </summary>
    public float[] TyrePressuresCold { get; set; } = new float[4];
    public float[] CamberAngles { get; set; } = new float[4];
    public float[] ToeAngles { get; set; } = new float[4];
    public float? FrontBrakeBias { get; set; }
    public int? BrakePower { get; set; }
    public int? DifferentialPower { get; set; }
    public int? DifferentialCoast { get; set; }
    public int? FrontWing { get; set; }
    public int? RearWing { get; set; }
    public Dictionary<string, Dictionary<string, string>> Sections { get; set; } = [];

    public byte[]? RawBytes { get; set; }

    public string? RawText { get; set; }
}
