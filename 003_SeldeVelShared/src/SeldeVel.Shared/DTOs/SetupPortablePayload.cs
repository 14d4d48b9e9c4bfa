/*
 * Carries one setup between libraries: where it belongs (simulator, car, track), who owns and
 * wrote it, and its content. The content comes as parsed sections, an optional summary, or raw
 * bytes or text. Format defaults to the versioned identifier, so a new payload carries it without
 * being set.
 */
namespace SeldeVel.Shared.DTOs;

/// <summary>A setup as it travels between libraries: identity, authorship and the native content.</summary>
public sealed class SetupPortablePayload
{
    public string Format { get; set; } = "seldevel.setup.v1";

    public string SimulatorId { get; set; } = string.Empty;
    public string CarId { get; set; } = string.Empty;
    public string TrackId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public string Visibility { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string OwnerDisplay { get; set; } = string.Empty;
    public string AuthorId { get; set; } = string.Empty;
    public string AuthorDisplay { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];

    public DateTime CreatedAt { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    /// <summary>
    /// Outer key is the section name, inner dictionary maps each key to its value text.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Sections { get; set; } = [];

    public SetupSnapshot? Summary { get; set; }

    /// <summary>
    /// RawBytes and RawText are both optional, and nothing here requires either one to be set.
    /// </summary>
    public byte[]? RawBytes { get; set; }

    public string? RawText { get; set; }
}
