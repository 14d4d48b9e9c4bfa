/*
 * Records that map a competitive content catalog to and from JSON with System.Text.Json: a catalog
 * carries one source record and a list of items, and each item may carry a source package and
 * layouts. JsonPropertyName fixes every wire name, so renaming a C# property leaves the JSON
 * unchanged. Members marked required must be set in object initializers, and System.Text.Json
 * treats them as mandatory when reading.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record CompetitiveContentCatalogDto {
    [JsonPropertyName("schema")]
    public required string Schema { get; init; }

    [JsonPropertyName("simulatorId")]
    public required string SimulatorId { get; init; }

    [JsonPropertyName("catalogRevision")]
    public required string CatalogRevision { get; init; }

    [JsonPropertyName("source")]
    public required CompetitiveCatalogSourceDto Source { get; init; }

    [JsonPropertyName("items")]
    public required IReadOnlyList<CompetitiveCatalogItemDto> Items { get; init; }
}

public sealed record CompetitiveCatalogSourceDto {
    [JsonPropertyName("sourceType")]
    public required string SourceType { get; init; }

    [JsonPropertyName("uri")]
    public required string Uri { get; init; }

    /// <summary>
    /// DateTimeOffset keeps whatever offset it is given, so the UTC in the name is not enforced by
    /// the type.
    /// </summary>
    [JsonPropertyName("retrievedAtUtc")]
    public required DateTimeOffset RetrievedAtUtc { get; init; }

    [JsonPropertyName("evidence")]
    public required IReadOnlyList<string> Evidence { get; init; }
}

public sealed record CompetitiveCatalogItemDto {
    [JsonPropertyName("sourceItemKey")]
    public required string SourceItemKey { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("origin")]
    public required string Origin { get; init; }

    [JsonPropertyName("sourceNamespace")]
    public required string SourceNamespace { get; init; }

    [JsonPropertyName("technicalId")]
    public required string TechnicalId { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Author has no JsonIgnore, so a null author is written as an explicit null, unlike
    /// SourcePackage and Layouts.
    /// </summary>
    [JsonPropertyName("author")]
    public string? Author { get; init; }

    [JsonPropertyName("contentVersion")]
    public required string ContentVersion { get; init; }

    [JsonPropertyName("sourcePackage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CompetitiveCatalogSourcePackageDto? SourcePackage { get; init; }

    [JsonPropertyName("layouts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CompetitiveCatalogLayoutDto>? Layouts { get; init; }
}

public sealed record CompetitiveCatalogSourcePackageDto {
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("steamDepotId")]
    public required string SteamDepotId { get; init; }

    [JsonPropertyName("steamManifestId")]
    public required string SteamManifestId { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }
}

public sealed record CompetitiveCatalogLayoutDto {
    [JsonPropertyName("sourceLayoutKey")]
    public required string SourceLayoutKey { get; init; }

    [JsonPropertyName("layoutKind")]
    public required string LayoutKind { get; init; }

    /// <summary>
    /// Nullable and not ignored, so an absent technical layout id is written as null.
    /// </summary>
    [JsonPropertyName("technicalLayoutId")]
    public string? TechnicalLayoutId { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }
}
