namespace SeldeVel.Shared.Setups;

/// <summary>Native index range of one LMU garage control.</summary>
public sealed record LmuSettingRange(double Min, double Max);
