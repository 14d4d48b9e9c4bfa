/*
 * Maps the email outbox category and state enums to and from fixed JSON string tokens, and defines
 * the record that carries one outbox entry with its delivery, lease and retry details. Both
 * converters accept only string tokens, and they throw JsonException for any other token type, for
 * unknown text, and when writing a value outside the listed members. Category uses lower
 * snake-case words and state uses upper-case words, so each converter only fits its own enum. The
 * record names no converter itself, so these take effect only where they are attached to the enums
 * or registered on the serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;


public sealed class EmailOutboxCategoryJsonConverter : JsonConverter<EmailOutboxCategory>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Transactional" throws just like an unknown word,
    /// and a JSON null token throws through the token-type check.
    /// </summary>
    public override EmailOutboxCategory Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) => reader.TokenType == JsonTokenType.String
        ? reader.GetString() switch
        {
            "transactional" => EmailOutboxCategory.Transactional,
            "challenge_information" => EmailOutboxCategory.ChallengeInformation,
            "newsletter" => EmailOutboxCategory.Newsletter,
            _ => throw new JsonException("Unsupported email outbox category.")
        }
        : throw new JsonException("Email outbox category must be a string.");

    /// <summary>
    /// An integer cast to the enum that matches no member reaches the default arm and throws, so no
    /// numeric value is ever written.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        EmailOutboxCategory value,
        JsonSerializerOptions options) => writer.WriteStringValue(value switch
        {
            EmailOutboxCategory.Transactional => "transactional",
            EmailOutboxCategory.ChallengeInformation => "challenge_information",
            EmailOutboxCategory.Newsletter => "newsletter",
            _ => throw new JsonException("Unsupported email outbox category.")
        });
}

public sealed class EmailOutboxStateJsonConverter : JsonConverter<EmailOutboxState>
{
    /// <summary>
    /// Upper-case spelling is required here, so "pending" throws even though "PENDING" reads as
    /// Pending.
    /// </summary>
    public override EmailOutboxState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) => reader.TokenType == JsonTokenType.String
        ? reader.GetString() switch
        {
            "PENDING" => EmailOutboxState.Pending,
            "LEASED" => EmailOutboxState.Leased,
            "SENT" => EmailOutboxState.Sent,
            "RETRY" => EmailOutboxState.Retry,
            "FAILED" => EmailOutboxState.Failed,
            "SUPPRESSED" => EmailOutboxState.Suppressed,
            _ => throw new JsonException("Unsupported email outbox state.")
        }
        : throw new JsonException("Email outbox state must be a string.");

    /// <summary>
    /// Each arm writes the same text that Read accepts, so every written state reads back as the
    /// same member.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        EmailOutboxState value,
        JsonSerializerOptions options) => writer.WriteStringValue(value switch
        {
            EmailOutboxState.Pending => "PENDING",
            EmailOutboxState.Leased => "LEASED",
            EmailOutboxState.Sent => "SENT",
            EmailOutboxState.Retry => "RETRY",
            EmailOutboxState.Failed => "FAILED",
            EmailOutboxState.Suppressed => "SUPPRESSED",
            _ => throw new JsonException("Unsupported email outbox state.")
        });
}

/// <summary>
/// Every member is a value type or a string, so record equality compares content. Omitting any
/// required property fails deserialization, but the nullable members may be left out.
/// </summary>
public sealed record EmailOutboxDto
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("eventId")]
    public required Guid EventId { get; init; }

    [JsonPropertyName("recipientId")]
    public required Guid RecipientId { get; init; }

    [JsonPropertyName("notificationId")]
    public Guid? NotificationId { get; init; }

    [JsonPropertyName("category")]
    public required EmailOutboxCategory Category { get; init; }

    [JsonPropertyName("preferenceVersion")]
    public long? PreferenceVersion { get; init; }

    [JsonPropertyName("state")]
    public required EmailOutboxState State { get; init; }

    [JsonPropertyName("nextAttemptAtUtc")]
    public required DateTimeOffset NextAttemptAtUtc { get; init; }

    [JsonPropertyName("attemptCount")]
    public required long AttemptCount { get; init; }

    /// <summary>
    /// Nothing here ties the lease fields to State, so any combination deserializes.
    /// </summary>
    [JsonPropertyName("leaseId")]
    public Guid? LeaseId { get; init; }

    [JsonPropertyName("leaseUntilUtc")]
    public DateTimeOffset? LeaseUntilUtc { get; init; }

    [JsonPropertyName("providerId")]
    public string? ProviderId { get; init; }

    [JsonPropertyName("providerAcceptedAtUtc")]
    public DateTimeOffset? ProviderAcceptedAtUtc { get; init; }

    [JsonPropertyName("deliveryUncertain")]
    public required bool DeliveryUncertain { get; init; }

    [JsonPropertyName("failureCode")]
    public string? FailureCode { get; init; }

    [JsonPropertyName("rowVersion")]
    public required long RowVersion { get; init; }
}
