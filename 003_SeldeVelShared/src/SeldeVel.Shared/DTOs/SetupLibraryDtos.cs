/*
 * Provides list-ready views of a stored setup and its versions, plus JSON export of one version as
 * a portable package. SetupSummaryDto derives its display strings from stored fields, falling back
 * to IDs when display names are blank. SetupPortablePackage.FromVersion merges a summary and one
 * of its versions into a payload that Serialize turns into indented JSON with nulls omitted.
 */
namespace SeldeVel.Shared.DTOs;

public sealed class SetupSummaryDto
{
    public Guid Id { get; set; }

    public string SimulatorId { get; set; } = string.Empty;
    public string CarId { get; set; } = string.Empty;
    public string TrackId { get; set; } = string.Empty;

    public string CarDisplayName { get; set; } = string.Empty;
    public string TrackDisplayName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public string OwnerId { get; set; } = string.Empty;
    public string OwnerDisplay { get; set; } = string.Empty;
    public SetupVisibility Visibility { get; set; }

    public Guid ActiveVersionId { get; set; }
    public IReadOnlyList<string> ActiveTags { get; set; } = [];

    public SetupLifecycle Lifecycle { get; set; }

    public DateTime? TrashedAt { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// ToLocalTime assumes UTC when the Kind is Unspecified, so UpdatedAt should be stored in UTC
    /// to show the right local time.
    /// </summary>
    public string UpdatedAtLocal => UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    public string? SourcePathHint { get; set; }

    /// <summary>Cabecera rápida de la versión activa para listados sin necesidad de cargar el snapshot.</summary>
    public string? ActiveVersionName { get; set; }
    public string? ActiveNote { get; set; }
    public string? ActiveAuthor { get; set; }

    /// <summary>
    /// A blank or whitespace-only author shows as an em dash instead of an empty cell.
    /// </summary>
    public string AuthorLabel
        => !string.IsNullOrWhiteSpace(ActiveAuthor) ? ActiveAuthor! : "—";

    /// <summary>
    /// For example, tags "wet" and "qualy" become "wet · qualy"; with no tags the label is empty.
    /// </summary>
    public string TagsLabel
        => ActiveTags.Count > 0 ? string.Join(" · ", ActiveTags) : string.Empty;

    public string CarLabel => FirstNonEmpty(CarDisplayName, CarId);
    public string TrackLabel => FirstNonEmpty(TrackDisplayName, TrackId);

    /// <summary>Cuenta atrás hasta la purga definitiva; 30 días desde el envío a la papelera.</summary>
    public string TrashExpiresLabel
    {
        get
        {
            if (TrashedAt is null) return string.Empty;
            // Elapsed days are truncated before subtracting from 30. Trashed 10.6 days ago gives
            // 20, trashed 29.5 days ago gives 1 ("mañana"), and anything past 30 gives zero or
            // less ("hoy"). TrashedAt is compared against UtcNow, so it must be UTC.
            int daysLeft = 30 - (int)(DateTime.UtcNow - TrashedAt.Value).TotalDays;
            return daysLeft <= 0 ? "Se elimina hoy" : daysLeft == 1 ? "Se elimina mañana" : $"Se elimina en {daysLeft} días";
        }
    }

    public string CarTrackLabel
    {
        get
        {
            string car = CarLabel;
            string track = TrackLabel;
            if (string.IsNullOrWhiteSpace(car) && string.IsNullOrWhiteSpace(track))
                return "Sin coche / circuito";
            // The trim removes the stray separator when one side is empty. For example, car "" and
            // track "Monza" give " · Monza", which trims to "Monza".
            return (car + " · " + track).Trim(' ', '·');
        }
    }

    /// <summary>
    /// Whitespace-only strings count as empty, so a display name of "  " falls back to the ID.
    /// </summary>
    private static string FirstNonEmpty(string preferred, string fallback)
        => string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
}

public sealed class SetupVersionDto
{
    public Guid Id { get; set; }
    public Guid SetupId { get; set; }
    public int Sequence { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;

    public string AuthorId { get; set; } = string.Empty;
    public string AuthorDisplay { get; set; } = string.Empty;

    public string ContentHash { get; set; } = string.Empty;
    public IReadOnlyList<string> Tags { get; set; } = [];

    public DateTime CreatedAt { get; set; }

    public Guid? RestoredFromVersionId { get; set; }
    public bool IsRestoration { get; set; }

    public SetupSnapshot Snapshot { get; set; } = new();

    public string? RawText { get; set; }
    public byte[]? RawBytes { get; set; }

    /// <summary>
    /// For example, Sequence 3 with IsRestoration set gives "Versión 3 · restauración".
    /// </summary>
    public string DisplayLabel => $"Versión {Sequence}{(IsRestoration ? " · restauración" : string.Empty)}";

    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}

public static class SetupPortablePackage
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(SetupPortablePayload payload)
        => System.Text.Json.JsonSerializer.Serialize(payload, Options);

    /// <summary>
    /// Returns null when the JSON text is the literal null and throws JsonException on malformed
    /// input.
    /// </summary>
    public static SetupPortablePayload? Deserialize(string json)
        => System.Text.Json.JsonSerializer.Deserialize<SetupPortablePayload>(json, Options);

    /// <summary>
    /// Identity, name, visibility and owner come from the setup, while note, author, hash and
    /// content come from the version. Visibility is written as its enum name, and Tags is copied
    /// into a new collection. Sections is the snapshot's own dictionary, so it and Summary point at
    /// the same snapshot data.
    /// </summary>
    public static SetupPortablePayload FromVersion(SetupSummaryDto setup, SetupVersionDto version) =>
        new()
        {
            SimulatorId = setup.SimulatorId,
            CarId = setup.CarId,
            TrackId = setup.TrackId,
            Name = setup.Name,
            Visibility = setup.Visibility.ToString(),
            OwnerId = setup.OwnerId,
            OwnerDisplay = setup.OwnerDisplay,
            Note = version.Note,
            Tags = [.. version.Tags],
            AuthorId = version.AuthorId,
            AuthorDisplay = version.AuthorDisplay,
            CreatedAt = version.CreatedAt,
            ContentHash = version.ContentHash,
            Sections = version.Snapshot.Sections,
            RawText = version.RawText,
            Summary = version.Snapshot
        };
}
