namespace SeldeVel.Shared.Setups;

/// <summary>The closed set of control shapes the car-visual mapping output may use.</summary>
public enum SetupCardKind
{
    /// <summary>A whole-car value, for example anti-roll bar stiffness.</summary>
    Single,

    /// <summary>The familiar four-corner control. Corner count is not assumed from this.</summary>
    Corners,

    /// <summary>A discrete, named choice with extra safety-relevant consequences.</summary>
    NamedChoice
}
