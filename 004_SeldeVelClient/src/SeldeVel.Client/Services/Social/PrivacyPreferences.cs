/*
 * Record mapping a pilot's privacy settings from JSON; all three visibility flags default to true
 * when their keys are omitted.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Client.Services.Social;

public sealed record PrivacyPreferencesModel
{
    [JsonPropertyName("showRealName")]
    public bool ShowRealName { get; init; } = true;

    [JsonPropertyName("showSimRig")]
    public bool ShowSimRig { get; init; } = true;

    [JsonPropertyName("showPc")]
    public bool ShowPc { get; init; } = true;

    /// <summary>
    /// Any string is accepted here; an omitted key gives "everyone".
    /// </summary>
    [JsonPropertyName("friendRequests")]
    public string FriendRequests { get; init; } = "everyone";

    [JsonPropertyName("version")]
    public long Version { get; init; }
}
