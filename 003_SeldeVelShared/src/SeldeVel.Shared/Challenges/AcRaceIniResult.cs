/*
 * Outcome of building race.ini text: a success flag, a status code and optional text.
 */
namespace SeldeVel.Shared.Challenges;

public sealed record AcRaceIniResult(bool Ok, string Code, string? Text)
{
    public static AcRaceIniResult Fail(string code) => new(false, code, null);
}
