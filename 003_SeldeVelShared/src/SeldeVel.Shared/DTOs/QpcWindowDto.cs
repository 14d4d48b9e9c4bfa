/*
 * Carries ticks and frequency as JSON strings rather than numbers, leaving any numeric parse to
 * the reader.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

public sealed record QpcWindowDto
{
    [JsonPropertyName("firstQpcTicks")]
    public required string FirstQpcTicks { get; init; }

    [JsonPropertyName("lastQpcTicks")]
    public required string LastQpcTicks { get; init; }

    [JsonPropertyName("qpcFrequency")]
    public required string QpcFrequency { get; init; }
}
