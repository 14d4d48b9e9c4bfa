/*
 * Holds one challenge card read from JSON, as an immutable record whose properties each map to a
 * fixed camelCase JSON name; the car and track content packages are optional constructor
 * parameters that default to null.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// The three timestamps are DateTimeOffset values that keep their offset, and ParticipantCount is a
/// plain int. Each JSON name is set by its attribute, so renaming a C# property does not change the
/// wire name.
/// </summary>
public sealed record ChallengeCardDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("imageRef")] string ImageRef,
    [property: JsonPropertyName("requirementLinks")] IReadOnlyList<string> RequirementLinks,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("startsAtUtc")] DateTimeOffset StartsAtUtc,
    [property: JsonPropertyName("closesAtUtc")] DateTimeOffset ClosesAtUtc,
    [property: JsonPropertyName("receiveUntilUtc")] DateTimeOffset ReceiveUntilUtc,
    [property: JsonPropertyName("cancelReason")] string CancelReason,
    [property: JsonPropertyName("car")] string Car,
    [property: JsonPropertyName("track")] string Track,
    [property: JsonPropertyName("layout")] string Layout,
    [property: JsonPropertyName("participantCount")] int ParticipantCount,
    [property: JsonPropertyName("carPackage")] ChallengeContentPackageDto? CarPackage = null,
    [property: JsonPropertyName("trackPackage")] ChallengeContentPackageDto? TrackPackage = null);
