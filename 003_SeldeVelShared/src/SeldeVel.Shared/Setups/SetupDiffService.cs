/*
 * Compares two setup snapshots section by section and key by key, and returns one row for each
 * value that differs. Normalize first folds each snapshot into case-insensitive dictionaries. Diff
 * then walks the union of names from both sides in sorted order.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Section-by-section difference of two snapshots, for setups no garage adapter presents:
/// every key whose value differs or exists on one side only, in section and key order
/// (names compared without case).
/// </summary>
public static class SetupDiffService
{
    public static List<SetupDiffRow> Diff(SetupSnapshot? left, SetupSnapshot? right)
    {
        // A null snapshot normalizes to no sections, so every key of the other side is reported
        // with null on this side.
        var leftSections = Normalize(left);
        var rightSections = Normalize(right);
        var rows = new List<SetupDiffRow>();
        foreach (var section in leftSections.Keys.Union(rightSections.Keys, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            leftSections.TryGetValue(section, out var leftValues);
            rightSections.TryGetValue(section, out var rightValues);
            // A section present on only one side gets an empty dictionary, so each of its keys
            // reports as missing on the other side.
            leftValues ??= new(StringComparer.OrdinalIgnoreCase);
            rightValues ??= new(StringComparer.OrdinalIgnoreCase);
            foreach (var key in leftValues.Keys.Union(rightValues.Keys, StringComparer.OrdinalIgnoreCase)
                         .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                leftValues.TryGetValue(key, out var leftValue);
                rightValues.TryGetValue(key, out var rightValue);
                // Values are compared exactly, so "2.5" against "2.50" makes a row. A key missing
                // on one side compares null with a value and always makes a row.
                if (string.Equals(leftValue, rightValue, StringComparison.Ordinal)) continue;
                // Corner is left null in these rows.
                rows.Add(new SetupDiffRow { Section = section, Key = key, LeftValue = leftValue, RightValue = rightValue });
            }
        }

        return rows;
    }

    private static Dictionary<string, Dictionary<string, string>> Normalize(SetupSnapshot? snapshot)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in snapshot?.Sections ?? [])
        {
            // Section names that differ only in case merge into one dictionary: [Tyres] followed
            // by [TYRES] becomes a single section under the first spelling. For a repeated key,
            // the later value overwrites the earlier one.
            if (!sections.TryGetValue(name, out var target))
                sections[name] = target = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in values) target[key] = value;
        }

        return sections;
    }
}
