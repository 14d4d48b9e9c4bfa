/*
 * Compares two setup documents field by field. Fields are matched by their (Id, Key) pair, and a
 * row is reported when the displayed values differ or the field exists on one side only.
 */
namespace SeldeVel.Shared.Setups;

public sealed record SetupFieldDiff(string FieldId, string Label, string? Corner, string? LeftValue, string? RightValue);

/// <summary>Field-by-field difference of two documents of the same adapter.</summary>
public static class SetupDocumentDiff
{
    public static IReadOnlyList<SetupFieldDiff> Diff(SetupDocument left, SetupDocument right)
    {
        // Only the first right-side field for each (Id, Key) pair is kept; later duplicates are
        // ignored.
        var rightFields = new Dictionary<(string, string), SetupField>();
        foreach (var field in right.AllFields)
            rightFields.TryAdd((field.Id, field.Key), field);

        var rows = new List<SetupFieldDiff>();
        var seen = new HashSet<(string, string)>();
        foreach (var field in left.AllFields)
        {
            // Left-side duplicates are skipped in the same way. The seen set later shows which
            // right-side fields already had a match.
            if (!seen.Add((field.Id, field.Key))) continue;
            rightFields.TryGetValue((field.Id, field.Key), out var other);
            if (other is null || !string.Equals(field.DisplayValue, other.DisplayValue, StringComparison.Ordinal))
                rows.Add(new SetupFieldDiff(field.Id, field.Label, field.Corner, field.DisplayValue, other?.DisplayValue));
        }

        // Right-only fields are added after all left-side rows, with a null left value.
        foreach (var (id, field) in rightFields)
        {
            if (!seen.Contains(id))
                rows.Add(new SetupFieldDiff(field.Id, field.Label, field.Corner, null, field.DisplayValue));
        }

        return rows;
    }
}
