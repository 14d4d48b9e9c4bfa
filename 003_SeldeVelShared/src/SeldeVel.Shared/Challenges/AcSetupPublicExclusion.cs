namespace SeldeVel.Shared.Challenges;

/// <summary>A known non-physical Kunos key removed from the public hardware profile.</summary>
public sealed record AcSetupPublicExclusion(string IniSection, string IniKey);
