/*
 * Holds a driver's name, nationality and nation code as plain strings.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record AcDriverIdentity(string Name, string Nationality, string NationCode);
