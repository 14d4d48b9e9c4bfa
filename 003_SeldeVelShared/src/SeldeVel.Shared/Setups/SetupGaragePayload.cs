using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>What a garage adapter writes back: the edited snapshot and, for text formats, its native text.</summary>
public sealed class SetupGaragePayload
{
    public SetupSnapshot Snapshot { get; init; } = new();

    public string? RawText { get; init; }
}
