namespace SeldeVel.Shared.Setups;

/// <summary>A simulator setup as the garage shows it: tabs of cards of typed, value-addressed fields.</summary>
public sealed class SetupDocument
{
    public string SimulatorId { get; init; } = string.Empty;

    public string CarId { get; init; } = string.Empty;

    /// <summary>True when at least part of the document knows the game's limits and can be edited.</summary>
    public bool HasLimits { get; init; }

    public IReadOnlyList<SetupTab> Tabs { get; init; } = [];

    public IEnumerable<SetupField> AllFields => Tabs.SelectMany(t => t.Cards).SelectMany(c => c.Fields);
}
