namespace SeldeVel.Shared.DTOs;

/// <summary>The values the pilot's recorded sessions take, offered as choices in the session filters.</summary>
public sealed class SessionFiltersDto
{
    public List<string> Simulators { get; set; } = [];
    public List<string> CarModels { get; set; } = [];
    public List<string> TrackNames { get; set; } = [];
    public List<string> SessionTypes { get; set; } = [];
}
