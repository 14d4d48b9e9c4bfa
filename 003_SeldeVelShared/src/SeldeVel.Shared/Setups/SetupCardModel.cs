/*
 * Holds one titled card of setup fields of a given kind.
 */
namespace SeldeVel.Shared.Setups;

public sealed class SetupCardModel
{
    public string Title { get; init; } = string.Empty;

    public SetupCardKind Kind { get; init; }

    public IReadOnlyList<SetupField> Fields { get; init; } = [];
}
