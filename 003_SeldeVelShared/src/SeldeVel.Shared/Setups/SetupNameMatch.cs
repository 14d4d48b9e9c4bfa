namespace SeldeVel.Shared.Setups;

/// <summary>
/// How well a setup folder name (a car or track id such as "ks_ferrari_488_gt3") names what a
/// game reports ("Ferrari 488 GT3"). 0 is no match, 100 the same name written differently.
/// </summary>
public static class SetupNameMatch
{
    public const int StrongScore = 60;

    public static int Score(string? name, string? query)
    {
        var a = Tokens(name);
        var b = Tokens(query);
        if (a.Count == 0 || b.Count == 0) return 0;

        var compactA = string.Concat(a);
        var compactB = string.Concat(b);
        if (compactA == compactB) return 100;
        if (Math.Min(compactA.Length, compactB.Length) >= 3 && (compactA.Contains(compactB) || compactB.Contains(compactA)))
            return 80;

        // Otherwise: share of the shorter name's words that the other name has too.
        var common = a.Distinct().Count(b.Contains);
        return 70 * common / Math.Min(a.Distinct().Count(), b.Distinct().Count());
    }

    public static bool IsStrong(int score) => score >= StrongScore;

    private static List<string> Tokens(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return tokens;
        var current = new System.Text.StringBuilder();
        foreach (var c in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
                continue;
            }

            if (current.Length > 0) tokens.Add(current.ToString());
            current.Clear();
        }

        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }
}
