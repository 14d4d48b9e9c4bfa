namespace SeldeVel.Client.ViewModels;

/// <summary>
/// Which lap columns carry observed data. Captures that prove their channels per sample
/// (PISTA) show "—" for a column whose channel was not observed; other simulators show all.
/// </summary>
public sealed record LapDisplayAvailability(
    bool BrakeTemps,
    bool TyreTemps,
    bool LateralG,
    bool BrakingG,
    bool Damage,
    bool Turbo,
    float? ObservedTopSpeedKmh = null)
{
    public static LapDisplayAvailability All { get; } = new(true, true, true, true, true, true);

    public static LapDisplayAvailability None { get; } = new(false, false, false, false, false, false);
}
