/*
 * Maps session type strings to localized labels, matching on trimmed lowercase text, so " Race "
 * and "carrera" both get diary.typeRace. Blank input gives a dash, and unknown types come back as
 * passed, untrimmed.
 */
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Helpers
{
    public static class SessionTypeLabels
    {
        public static string Translate(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return "—";
            return type.Trim().ToLowerInvariant() switch
            {
                "practice" or "práctica" => Loc.T("diary.typePractice"),
                "test" => Loc.T("diary.typeTest"),
                "qualifying" or "qualy" => Loc.T("diary.typeQualy"),
                "formation" => Loc.T("diary.typeFormation"),
                "race" or "carrera" => Loc.T("diary.typeRace"),
                "time attack" => Loc.T("diary.typeTimeAttack"),
                "time trial" => Loc.T("diary.typeTimeTrial"),
                "sprint shootout" => Loc.T("diary.typeSprintShootout"),
                "hotlap" => Loc.T("diary.typeHotlap"),
                _ => type
            };
        }
    }
}
