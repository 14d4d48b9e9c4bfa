namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// Outcome of emptying the trash. <see cref="Attempted"/> total trash
/// candidates, <see cref="Deleted"/> successfully removed,
/// <see cref="Failed"/> left behind.
/// </summary>
public readonly record struct TrashEmptyResult(
    int Attempted,
    int Deleted,
    int Failed);
