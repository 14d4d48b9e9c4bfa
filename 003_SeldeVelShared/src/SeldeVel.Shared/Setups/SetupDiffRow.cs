namespace SeldeVel.Shared.Setups;

/// <summary>One differing value of two setups: where it sits and its value on each side.</summary>
public sealed class SetupDiffRow
{
    public string Section { get; init; } = string.Empty;
    public string? Corner { get; init; }
    public string Key { get; init; } = string.Empty;
    public string? LeftValue { get; init; }
    public string? RightValue { get; init; }
}
