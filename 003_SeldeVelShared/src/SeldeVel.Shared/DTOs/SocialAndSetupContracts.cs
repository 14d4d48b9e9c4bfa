/*
 * Declares social, delivery and setup enums plus fixed source names for session setups. Three
 * enums name custom JSON converters; SetupLifecycle and SetupVisibility carry no converter
 * attribute.
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

[JsonConverter(typeof(SocialRelationshipStateJsonConverter))]
public enum SocialRelationshipState
{
    None = 0,
    Pending = 1,
    Friends = 2
}

[JsonConverter(typeof(FriendRequestPreferenceJsonConverter))]
public enum FriendRequestPreference
{
    Everyone = 0,
    Nobody = 1
}

[JsonConverter(typeof(PersonalDeliveryStateJsonConverter))]
public enum PersonalDeliveryState
{
    Pending = 0,
    Saved = 1,
    Expired = 2,
    Revoked = 3
}

public enum SetupLifecycle
{
    Active = 0,
    Trashed = 1
}

public enum SetupVisibility
{
    /// <summary>
    /// Private, value 0, is the sole member, so a default SetupVisibility is Private.
    /// </summary>
    Private = 0
}

public static class SessionSetupSources
{
    /// <summary>
    /// Source names are PascalCase strings whose exact text is the value.
    /// </summary>
    public const string Auto = "Auto";
    public const string Match = "Match";
    public const string File = "File";
    public const string Live = "Live";
    public const string Library = "Library";
    public const string Estimated = "Estimated";
}
