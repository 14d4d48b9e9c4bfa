/*
 * Turns a SetupDocument into tabs, then cards, then field rows for the garage view, and writes
 * edited values back. FromDocument builds one group per tab, one card per document card and one
 * row per field through SetupFieldRow.From. ApplyEdits matches rows to document fields by "Id:Key"
 * and copies their text across. Translate resolves catalog keys, which may carry one argument
 * after a pipe.
 */
using System.Collections.Generic;
using System.Linq;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public sealed class SetupFieldGroup
{
    public string Tab { get; init; } = Loc.T("setups.tabOther");
    public string TabLabel => ToUpperEs(Tab);
    public System.Collections.ObjectModel.ObservableCollection<SetupCard> Cards { get; } = new();

    /// <summary>
    /// Blank text is returned as it is, with null becoming empty. Text that starts with "lmu." or
    /// "setups." and has a pipe after its first character splits into key and argument, so
    /// "setups.x|3" becomes Loc.T("setups.x", "3"). Any other text is returned untranslated.
    /// </summary>
    internal static string Translate(string text) =>
        string.IsNullOrWhiteSpace(text) ? text ?? string.Empty
        : text.IndexOf('|') is var p && p > 0 && IsCatalogKey(text)
            ? Loc.T(text[..p], text[(p + 1)..])
        : IsCatalogKey(text) ? Loc.T(text)
        : text;

    private static bool IsCatalogKey(string text) =>
        text.StartsWith("lmu.", StringComparison.Ordinal)
        || text.StartsWith("setups.", StringComparison.Ordinal);

    /// <summary>
    /// Uses the current UI culture for casing. Blank text is returned unchanged.
    /// </summary>
    internal static string ToUpperEs(string text) =>
        string.IsNullOrWhiteSpace(text) ? text : text.ToUpper(System.Globalization.CultureInfo.CurrentUICulture);
}

public sealed class SetupCard
{
    public string Title { get; init; } = string.Empty;
    public string Kind { get; init; } = "Single";
    public System.Collections.ObjectModel.ObservableCollection<SetupFieldRow> Fields { get; } = new();

    public bool IsCorners => Kind == "Corners";
    /// <summary>
    /// Only corner cards with exactly three fields are wide. Three fields use three grid columns,
    /// and any other count uses two.
    /// </summary>
    public bool IsWide => IsCorners && Fields.Count == 3;
    public int GridColumns => Fields.Count == 3 ? 3 : 2;
    public bool HasNamedOptions => Fields.Any(f => f.HasNamedOptions);
}

public static class SetupGarageUi
{
    public static IReadOnlyList<SetupFieldGroup> FromDocument(SetupDocument document)
    {
        var groups = new List<SetupFieldGroup>();
        foreach (var tab in document.Tabs)
        {
            var group = new SetupFieldGroup
            {
                Tab = SetupFieldGroup.Translate(tab.Title),
            };

            foreach (var card in tab.Cards)
            {
                var setupCard = new SetupCard
                {
                    Title = SetupFieldGroup.ToUpperEs(SetupFieldGroup.Translate(card.Title)),
                    Kind = card.Kind.ToString(),
                };

                foreach (var field in card.Fields)
                {
                    setupCard.Fields.Add(SetupFieldRow.From(field));
                }

                group.Cards.Add(setupCard);
            }

            groups.Add(group);
        }

        return groups;
    }

    public static void ApplyEdits(SetupDocument document, IEnumerable<SetupFieldGroup> groups)
    {
        // Keys are compared ignoring case. Two rows with the same SectionId:Key make ToDictionary
        // throw.
        var editable = groups
            .SelectMany(g => g.Cards)
            .SelectMany(c => c.Fields)
            .ToDictionary(r => $"{r.SectionId}:{r.Key}", StringComparer.OrdinalIgnoreCase);

        foreach (var field in document.AllFields)
        {
            var id = $"{field.Id}:{field.Key}";
            // Document fields with no matching row keep their current value.
            if (!editable.TryGetValue(id, out var row))
            {
                continue;
            }

            // The text is copied as it is, with no validation or parsing.
            field.DisplayValue = row.DisplayValue;
        }
    }
}
