/*
 * Groups setup cards under one tab title; cards default empty.
 */
namespace SeldeVel.Shared.Setups;

public sealed class SetupTab
{
    public string Title { get; init; } = string.Empty;

    public IReadOnlyList<SetupCardModel> Cards { get; init; } = [];
}
